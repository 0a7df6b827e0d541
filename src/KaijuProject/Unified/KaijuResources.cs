/*
 * Unpacks gzip-compressed embedded resources into a tagged folder under the BepInEx cache on first
 * use, checking each file's byte length and SHA-256. The main set comes from
 * KaijuResourceManifest; the Rodan and Anguirus sets come from their own manifests into their own
 * folders. Each folder is prepared lazily by a property getter under the Gate lock. PrepareCache
 * keeps files that already match. Otherwise it decompresses to a temporary file, validates it and
 * only then moves it into place. Any failure throws InvalidDataException and leaves the root
 * unset, so the next access tries again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx;

namespace KaijuProject.Unified
{
    internal static class KaijuResourceManifest
    {
        /// <summary>
        /// The tag names the cache subfolder, so a different tag unpacks into a fresh folder
        /// instead of reusing old files.
        /// </summary>
        internal const string CacheTag="0.2.0-66a1f1fd7692f70b";
        /// <summary>
        /// Each entry gives the embedded resource name, a forward-slash path relative to the cache
        /// folder, the expected decompressed length and the expected SHA-256 as uppercase hex.
        /// </summary>
        internal static readonly KaijuAsset[] Assets=new[]{
            new KaijuAsset("Kaiju.Project.Asset.00.gz","Adult/Mothra1961.unitydata",90758L,"B7C1BB710A974386F55F0686D613749C14695BFA04A260061285AC0C1D8389D4"),
            new KaijuAsset("Kaiju.Project.Asset.01.gz","Larva/MothraLarva1961.unitydata",3646655L,"AF306EBE16AABE51BBCCFEF8871A6932E52A7801A8482AF232CD32B524AC4EE9"),
            new KaijuAsset("Kaiju.Project.Asset.02.gz","Larva/LarvaSkin.png",17956L,"7DEA1CE402E5CE42D70B415AD316A19E03C8E12220C42667A77BF931692F9A30"),
            new KaijuAsset("Kaiju.Project.Asset.03.gz","Larva/LarvaIcon.png",562L,"2B0EC2F56A0A9B4C53E39B051C21EC80E209684D83EC240D6C1F62BCD0A6899E"),
            new KaijuAsset("Kaiju.Project.Asset.04.gz","Larva/LarvaBodyImpact.wav",44144L,"CE7C9897B9DFD2E4DCAAB1E85EF68FFF88B919F06C3CA57D1F7667C06E1CAA51"),
            new KaijuAsset("Kaiju.Project.Asset.05.gz","SharedAudio/Mothra_(1961)_Roar_01.ogg",3650L,"18065AE29B1532165EC272BED21109042C0D92CD0990EAE0D4677A6C248341BF"),
            new KaijuAsset("Kaiju.Project.Asset.06.gz","SharedAudio/Mothra_Roars_Showa.ogg",3650L,"3D4162BBCC7E085AE2E6034B2E2FFAFA97D1C4A8A4F05AFD1D9EF68005C767AF"),
            new KaijuAsset("Kaiju.Project.Asset.07.gz","SharedAudio/Showa_Mothra_SFX.ogg",3650L,"B0C52E387B5DE74F95E96C1F92CD19B410CE32561ABC0786D75D818C5ED1BAEC")
        };
    }
    internal sealed class KaijuAsset
    {
        /// <summary>
        /// Sha256 is compared ordinally with uppercase hex that has no separators, so a manifest
        /// entry in lowercase would never match.
        /// </summary>
        internal readonly string Resource,Relative,Sha256;
        internal readonly long Bytes;
        internal KaijuAsset(string resource,string relative,long bytes,string sha){Resource=resource;Relative=relative;Bytes=bytes;Sha256=sha;}
    }
    public static class KaijuResources
    {
        static readonly object Gate=new object();
        static string root;
        static string rodanRoot;
        static string anguirusRoot;
        /// <summary>
        /// The first read unpacks the assets and can throw; the path properties below go through it
        /// too.
        /// </summary>
        public static string CacheRoot{get{Prepare();return root;}}
        public static string AdultAssetPath{get{return Path.Combine(CacheRoot,"Adult","Mothra1961.unitydata");}}
        public static string LarvaAssetFolder{get{return Path.Combine(CacheRoot,"Larva");}}
        public static string SharedAudioFolder{get{return Path.Combine(CacheRoot,"SharedAudio");}}
        public static string RodanAssetFolder{get{
            lock(Gate){if(rodanRoot==null)rodanRoot=PrepareCache(RodanResourceManifest.CacheTag,RodanResourceManifest.Assets);return Path.Combine(rodanRoot,"Rodan");}
        }}
        public static string AnguirusAssetFolder{get{
            // Anguirus assets, like Rodan's, use their own tag and folder and are prepared on
            // first use under the same lock.
            lock(Gate){if(anguirusRoot==null)anguirusRoot=PrepareCache(AnguirusResourceManifest.CacheTag,AnguirusResourceManifest.Assets);return Path.Combine(anguirusRoot,"Anguirus");}
        }}
        static bool Valid(string path,KaijuAsset asset){
            // The length is checked before hashing, so a file of the wrong size is rejected
            // without being read.
            if(!File.Exists(path)||new FileInfo(path).Length!=asset.Bytes)return false;
            using(var source=File.OpenRead(path))using(var hasher=SHA256.Create()){
                // BitConverter produces pairs such as "AB-CD"; removing the dashes leaves plain
                // uppercase hex.
                string actual=BitConverter.ToString(hasher.ComputeHash(source)).Replace("-","");
                return actual.Equals(asset.Sha256,StringComparison.Ordinal);
            }
        }
        static void Prepare(){
            lock(Gate){if(root!=null)return;root=PrepareCache(KaijuResourceManifest.CacheTag,KaijuResourceManifest.Assets);}
        }
        static string PrepareCache(string tag,KaijuAsset[] assets){
            // Resolves to an absolute path of the form BepInEx root/cache/KaijuProject/tag.
            string directory=Path.GetFullPath(Path.Combine(Paths.BepInExRootPath,"cache","KaijuProject",tag));
            Directory.CreateDirectory(directory);
            // The trailing separator ensures that a sibling folder whose name merely starts with
            // the tag does not pass the check below.
            string prefix=directory+Path.DirectorySeparatorChar;
            foreach(var asset in assets){
                string output=Path.GetFullPath(Path.Combine(directory,asset.Relative.Replace('/',Path.DirectorySeparatorChar)));
                // A relative path that resolves outside the folder, for example through "..",
                // throws before anything is written.
                if(!output.StartsWith(prefix,StringComparison.Ordinal))throw new InvalidDataException("Kaiju resource path escapes cache");
                if(Valid(output,asset))continue;
                Directory.CreateDirectory(Path.GetDirectoryName(output));
                // Each attempt writes to a uniquely named temp file, and the real output is
                // replaced only after that file validates.
                string temp=output+".tmp-"+Guid.NewGuid().ToString("N");
                try{
                    using(var source=typeof(KaijuResources).Assembly.GetManifestResourceStream(asset.Resource)){
                        if(source==null)throw new InvalidDataException("Missing Kaiju resource "+asset.Resource);
                        using(var gzip=new System.IO.Compression.GZipStream(source,System.IO.Compression.CompressionMode.Decompress))using(var destination=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None))gzip.CopyTo(destination);
                    }
                    if(!Valid(temp,asset))throw new InvalidDataException("Kaiju asset integrity mismatch: "+asset.Relative);
                    // File.Move throws if the destination exists, so any stale or invalid file is
                    // deleted first.
                    if(File.Exists(output))File.Delete(output);
                    File.Move(temp,output);
                }finally{if(File.Exists(temp))File.Delete(temp);}
            }
            return directory;
        }
    }
}
