using System.Linq;
using Mothra1961.Flight;
using MothraLarva1961;
using ShodaiGoji1954.ValdaLor;
using ShowaAnguirus1955;
using ShowaRodan1956.Mvp;
using Xunit;

namespace KaijuProject.Tests
{
    // Issue 5: from a clean build, each plugin's loaders read the packed placeholder art at start without error.
    [Collection("world")]
    public class ArtTests
    {
        readonly WorldFixture fixture;
        public ArtTests(WorldFixture fixture) { this.fixture = fixture; }

        [Fact]
        public void EveryLoaderReadTheArtAtStart()
        {
            Assert.True(fixture.Started);
            Assert.DoesNotContain(fixture.World.Lines, l => l.Contains(":kaiju project") &&
                (l.StartsWith("[Error") || l.Contains("_MISSING") || l.Contains("_DECODE_FAILED") || l.Contains("_EMPTY")));
            // MOTHRA02 model and the three shared calls.
            Assert.Contains("Thorax", MothraAssets.BoneBounds.Keys);
            Assert.Equal(3, MothraCallBank.ReadyCount);
            // LARVA001 model (60 m long), skin, impact WAV and calls.
            Assert.Equal(60f, LarvaAssets.Length, 2);
            Assert.True(LarvaRushEffects.AudioSamples > 0);
            Assert.Equal(3, LarvaCallBank.ReadyCount);
            // RODANR01 rig, RDNANM01 clips, attack WAVs and roar.
            Assert.Equal(16, RodanAssets.Bank.Clips.Count);
            Assert.NotEmpty(RodanAssets.HitBounds);
            Assert.All(RodanAttackSoundBank.Clips, c => Assert.True(c != null && c.length > 0f));
            Assert.True(RodanRoarBank.Clip != null && RodanRoarBank.Clip.length > 0f);
            // ANGRIG01 rig, ANGANM01 clips, ANGGAIT1 gait, ANGATK06 attacks and roars.
            Assert.True(AnguirusPlugin.Assets.TriangleCount > 0 && AnguirusPlugin.Gait != null);
            Assert.Equal(3, AnguirusPlugin.Attacks.Length);
            Assert.Equal(new[] { "RollAttack", "ShellRam" }, AnguirusPlugin.SpecialAttacks.Select(a => a.Clip.Name).OrderBy(n => n));
            Assert.Equal(3, AnguirusRoarBank.LoadedCount);
            // Godzilla's embedded sounds.
            Assert.All(new[] { ShodaiRoarAudio.Clip, ShodaiRoarAudio.BlockedClip, ShodaiStepAudio.Clip, WhiteHeatAudio.Breath, WhiteHeatAudio.Jet },
                c => Assert.True(c != null && c.length > 0f));
        }
    }
}
