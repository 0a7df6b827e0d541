/*
 * Checks, against one shared started world, the plugin loading order seen in its log lines and the
 * behaviour of the art cache. The cache test first reads LarvaAssetFolder, which puts the cached
 * art on disk. It then corrupts a cached file and calls the non-public static PrepareCache through
 * reflection. Finally it passes PrepareCache an entry whose path climbs out of the cache.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using KaijuProject.Unified;
using Xunit;

namespace KaijuProject.Tests
{
    /// <summary>
    /// Tests in this xUnit collection share one WorldFixture and do not run in parallel with each
    /// other.
    /// </summary>
    [Collection("world")]
    public class SharedTests
    {
        readonly WorldFixture fixture;
        public SharedTests(WorldFixture fixture) { this.fixture = fixture; }

        // SLMAcore first, then Godzilla, then the four plugins that wait for it; each registers.
        [Fact]
        public void ChainloaderLoadsGodzillaBeforeTheKaijuThatNeedIt()
        {
            Assert.True(fixture.Started);
            // Keeps log order, so index 0 must be the SLMA core.
            var loading = fixture.World.Lines.Where(l => l.Contains("] Loading [")).ToList();
            Assert.Contains("[SLMA ", loading[0]);
            int godzilla = loading.FindIndex(l => l.Contains("Godzilla 1954"));
            foreach (string kaiju in new[] { "Mothra 1961", "Mothra larva 1961", "Anguirus 1955", "Rodan 1956" })
                Assert.InRange(loading.FindIndex(l => l.Contains(kaiju)), godzilla + 1, loading.Count - 1);
            foreach (string registered in new[] { "SHODAI_REGISTERED", "MOTHRA_REGISTERED", "LARVA_REGISTERED", "ANGUIRUS_REGISTERED", "RODAN_MVP_REGISTERED" })
                Assert.Contains(fixture.World.Lines, l => l.Contains(registered));
        }

        // First use unpacks the art into BepInEx/cache/KaijuProject/<tag>/ and checks size and SHA-256;
        // a damaged cached file is rewritten; a path leaving the cache is refused.
        [Fact]
        public void PackedArtIsUnpackedCheckedAndRepaired()
        {
            string folder = KaijuResources.LarvaAssetFolder;
            Assert.StartsWith(Path.Combine(fixture.Root, "cache", "KaijuProject", KaijuResourceManifest.CacheTag), folder);
            string skin = Path.Combine(folder, "LarvaSkin.png");
            byte[] good = File.ReadAllBytes(skin);
            KaijuAsset entry = KaijuResourceManifest.Assets.Single(a => a.Relative == "Larva/LarvaSkin.png");
            Assert.Equal(entry.Bytes, good.Length);

            File.WriteAllBytes(skin, new byte[] { 1, 2, 3 });
            var prepare = typeof(KaijuResources).GetMethod("PrepareCache", BindingFlags.NonPublic | BindingFlags.Static);
            // Same tag and full manifest as the first run, so only the three-byte file should be
            // rewritten.
            prepare.Invoke(null, new object[] { KaijuResourceManifest.CacheTag, KaijuResourceManifest.Assets });
            Assert.Equal(good, File.ReadAllBytes(skin));

            var escape = new[] { new KaijuAsset(entry.Resource, "../escaped.png", entry.Bytes, entry.Sha256) };
            // Invoke wraps the thrown exception, so the real type is checked on InnerException.
            var error = Assert.Throws<TargetInvocationException>(() => prepare.Invoke(null, new object[] { KaijuResourceManifest.CacheTag, escape }));
            Assert.IsType<InvalidDataException>(error.InnerException);
            // "../escaped.png" resolves one level above the tag folder, into cache/KaijuProject.
            Assert.False(File.Exists(Path.Combine(fixture.Root, "cache", "KaijuProject", "escaped.png")));
        }
    }
}
