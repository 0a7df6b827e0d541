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
        /// The tag names the cache folder, so a new tag extracts into a fresh folder and never
        /// reuses old files.
        /// </summary>
        internal const string CacheTag="0.2.0-66a1f1fd7692f70b";
        /// <summary>
        /// Each entry gives the embedded gzip resource, the path under the cache, the unpacked byte
        /// count, and an uppercase hex SHA-256.
        /// </summary>
        internal static readonly KaijuAsset[] Assets=new[]{
            new KaijuAsset("Kaiju.Project.Asset.00.gz","Adult/Mothra1961.unitydata",147938860L,"3A43DA486C543E1587E2D7D4847E49080FDE99C48DCCDB73660200416C9B6476"),
            new KaijuAsset("Kaiju.Project.Asset.01.gz","Larva/MothraLarva1961.unitydata",11492238L,"4518751794FD4A4500D673361AA5C70999E7764AA7DCFC1B1FD086A8083491EE"),
            new KaijuAsset("Kaiju.Project.Asset.02.gz","Larva/LarvaSkin.png",1189030L,"2C862A68611CA01FF21538BC8BDC957B6B15D5B616833A3E06F31A72B5B81A5B"),
            new KaijuAsset("Kaiju.Project.Asset.03.gz","Larva/LarvaIcon.png",233024L,"2D64A101029407C7B4DED6177BC210088B26B8A527C6052B32F31C3E5C078D31"),
            new KaijuAsset("Kaiju.Project.Asset.04.gz","Larva/LarvaBodyImpact.wav",211724L,"5A5217ABF25AA5C9C01B95BD881CCF49823B0440A863BD1EAD1032C30B0DCD5D"),
            new KaijuAsset("Kaiju.Project.Asset.05.gz","SharedAudio/Mothra_(1961)_Roar_01.ogg",56315L,"B310E8599A3EE0914096F7BB1A3744F70746D7F21C2BE051A811A86758036992"),
            new KaijuAsset("Kaiju.Project.Asset.06.gz","SharedAudio/Mothra_Roars_Showa.ogg",21276L,"6A7005350C16B10AE39DFA73192B53FD495D492AF24A5B553AB5275D834C7399"),
            new KaijuAsset("Kaiju.Project.Asset.07.gz","SharedAudio/Showa_Mothra_SFX.ogg",31436L,"613BF951F145F79539F82CF6F5CB5B35598A825089FBAA6392C1645670151732")
        };
    }
    internal sealed class KaijuAsset
    {
        internal readonly string Resource,Relative,Sha256;
        internal readonly long Bytes;
        internal KaijuAsset(string resource,string relative,long bytes,string sha){Resource=resource;Relative=relative;Bytes=bytes;Sha256=sha;}
    }
    public static class KaijuResources
    {
        static readonly object Gate=new object();
        static string root;
        static string rodanRoot;
        /// <summary>
        /// The first access verifies or extracts every asset and can throw. If it throws, root
        /// stays null and the next access tries again.
        /// </summary>
        public static string CacheRoot{get{Prepare();return root;}}
        public static string AdultAssetPath{get{return Path.Combine(CacheRoot,"Adult","Mothra1961.unitydata");}}
        public static string LarvaAssetFolder{get{return Path.Combine(CacheRoot,"Larva");}}
        public static string SharedAudioFolder{get{return Path.Combine(CacheRoot,"SharedAudio");}}
        public static string RodanAssetFolder{get{
            // Rodan assets use their own tag and folder and are prepared on first use under the
            // same lock.
            lock(Gate){if(rodanRoot==null)rodanRoot=PrepareCache("0.3.0-rodan-d94e441745a38806",RodanResourceManifest.Assets);return Path.Combine(rodanRoot,"Rodan");}
        }}
        static bool Valid(string path,KaijuAsset asset){
            // Checking the size first avoids hashing a file whose length is already wrong.
            if(!File.Exists(path)||new FileInfo(path).Length!=asset.Bytes)return false;
            using(var source=File.OpenRead(path))using(var hasher=SHA256.Create()){
                // BitConverter gives uppercase pairs joined by dashes. With the dashes removed,
                // the string matches the manifest under an ordinal comparison.
                string actual=BitConverter.ToString(hasher.ComputeHash(source)).Replace("-","");
                return actual.Equals(asset.Sha256,StringComparison.Ordinal);
            }
        }
        static void Prepare(){
            lock(Gate){if(root!=null)return;root=PrepareCache(KaijuResourceManifest.CacheTag,KaijuResourceManifest.Assets);}
        }
        static string PrepareCache(string tag,KaijuAsset[] assets){
            string directory=Path.GetFullPath(Path.Combine(Paths.BepInExRootPath,"cache","KaijuProject",tag));
            Directory.CreateDirectory(directory);
            // The trailing separator stops a sibling folder whose name starts with the tag from
            // passing the prefix check.
            string prefix=directory+Path.DirectorySeparatorChar;
            foreach(var asset in assets){
                string output=Path.GetFullPath(Path.Combine(directory,asset.Relative.Replace('/',Path.DirectorySeparatorChar)));
                // Rejects manifest paths that use ".." to leave the cache folder.
                if(!output.StartsWith(prefix,StringComparison.Ordinal))throw new InvalidDataException("Kaiju resource path escapes cache");
                // Valid files are kept, so only missing or damaged files are rewritten.
                if(Valid(output,asset))continue;
                Directory.CreateDirectory(Path.GetDirectoryName(output));
                // Data is written and checked in a uniquely named temp file first, so a failure
                // never leaves a partial file under the final name.
                string temp=output+".tmp-"+Guid.NewGuid().ToString("N");
                try{
                    using(var source=typeof(KaijuResources).Assembly.GetManifestResourceStream(asset.Resource)){
                        if(source==null)throw new InvalidDataException("Missing Kaiju resource "+asset.Resource);
                        using(var gzip=new System.IO.Compression.GZipStream(source,System.IO.Compression.CompressionMode.Decompress))using(var destination=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None))gzip.CopyTo(destination);
                    }
                    if(!Valid(temp,asset))throw new InvalidDataException("Kaiju asset integrity mismatch: "+asset.Relative);
                    // File.Move fails when the target exists, so the old file is deleted first.
                    if(File.Exists(output))File.Delete(output);
                    File.Move(temp,output);
                }finally{if(File.Exists(temp))File.Delete(temp);}
            }
            return directory;
        }
    }
}
