/*
 * Builds an inactive template for a skinned creature from a binary rig file and a texture folder,
 * then lets callers clone it and plays roar clips for it. Load reads bones, then materials and
 * textures, then meshes, and finally the animation bank keyed by bone names. Every Unity object it
 * creates is tracked so that Dispose can destroy it, and a failed Load disposes before rethrowing.
 * A static roar bank holds decoded clips shared by a per-unit battle timer and a Harmony-hooked
 * selection path. The selection path swaps the game's selection sound for a 2-D roar during
 * placement. Roars only play once the bank's Load coroutine has added clips.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI.Components;
using Landfall.TABS.AI.Inputs;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Landfall.TABS.Spawning;
using Landfall.TABS.Things;
using Landfall.TABS.Things.Health;
using Landfall.TABS.UnitPlacement;
using Pathfinding;
using SLMA;
using TFBGames;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace ShowaAnguirus1955
{
    /// <summary>Imports the Anguirus rig, meshes, materials and animation from the asset folder.</summary>
    public sealed class AnguirusAssets : IDisposable
    {
        /// <summary>
        /// Meshes, materials and textures made during loading; Dispose destroys each one still
        /// alive.
        /// </summary>
        private readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
        /// <summary>
        /// Kept inactive and marked DontDestroyOnLoad so it neither renders nor runs, and it
        /// outlives scene loads; Instantiate clones it.
        /// </summary>
        private GameObject template;
        public string[] BoneNames { get; private set; }
        public AnguirusAnimationBank Animation { get; private set; }
        /// <summary>
        /// Combined mesh bounds at rest, captured before the culling bounds are widened.
        /// </summary>
        public Bounds RestBounds { get; private set; }
        /// <summary>
        /// Wall time of the whole Load, including the animation bank and the player built on the
        /// template.
        /// </summary>
        public double PreloadMilliseconds { get; private set; }
        public long TexturePayloadBytes { get; private set; }
        public int TextureCount { get; private set; }
        public int MaterialCount { get; private set; }
        public int VertexCount { get; private set; }
        public int TriangleCount { get; private set; }

        public static AnguirusAssets Load(string folder)
        {
            AnguirusAssets assets=new AnguirusAssets();
            // Timing starts before any file is opened, so PreloadMilliseconds covers rig, textures
            // and animation.
            System.Diagnostics.Stopwatch clock=System.Diagnostics.Stopwatch.StartNew();
            try
            {
                assets.template=new GameObject("Anguirus 1955 asset template");
                assets.template.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(assets.template);
                using(BinaryReader reader=new BinaryReader(File.OpenRead(Path.Combine(folder,"Anguirus1955.arig"))))
                    assets.ReadRig(reader,Path.Combine(folder,"Textures"));
                assets.Animation=AnguirusAnimationBank.Load(Path.Combine(folder,"Anguirus1955.aanim"),assets.BoneNames);
                new AnguirusPlayer(new AnguirusRig(assets.template,assets.BoneNames),assets.Animation);
                assets.PreloadMilliseconds=clock.Elapsed.TotalMilliseconds;
                return assets;
            }
            catch
            {
                // Destroys whatever was created before the failure, since the half-built instance
                // is never returned.
                assets.Dispose();
                throw;
            }
        }

        private void ReadRig(BinaryReader reader,string textures)
        {
            AssetReader.Header(reader,"ANGRIG01");
            // Bone count is bounded to 1–256 by the arguments passed to AssetReader.Count.
            int bones=AssetReader.Count(reader,1,256);
            BoneNames=new string[bones];
            Transform[] transforms=new Transform[bones];
            Matrix4x4[] bind=new Matrix4x4[bones];
            for(int i=0;i<bones;i++)
            {
                string name=BoneNames[i]=AssetReader.Name(reader);
                int parent=reader.ReadInt32();
                // Bone 0 must have parent -1, and every later bone must name an earlier bone (0 ≤
                // parent < i). For example, at i=2 a parent of 1 passes, while 2 or -1 throws, so
                // parents are always created before their children.
                if(parent>=i || (i==0 ? parent!=-1 : parent<0))
                    throw new InvalidDataException("Anguirus bone hierarchy: "+name);
                Transform transform=transforms[i]=new GameObject(name).transform;
                // The root hangs under the template. The false argument keeps the local pose
                // values read next as local.
                transform.SetParent(parent<0 ? template.transform : transforms[parent],false);
                transform.localPosition=AssetReader.Position(reader);
                transform.localRotation=AssetReader.Rotation(reader);
                // Bind pose is read row by row, 16 floats, and stored per bone for every mesh's
                // bindposes.
                Matrix4x4 matrix=new Matrix4x4();
                for(int row=0;row<4;row++)
                    for(int column=0;column<4;column++)
                        matrix[row,column]=reader.ReadSingle();
                bind[i]=matrix;
            }
            Shader shader=Shader.Find("Standard");
            // Materials need the built-in Standard shader, so loading stops here if it is missing
            // or unsupported.
            if(shader==null || !shader.isSupported) throw new InvalidDataException("TABS Standard shader is unavailable");
            MaterialCount=AssetReader.Count(reader,1,32);
            Material[] materials=new Material[MaterialCount];
            for(int i=0;i<materials.Length;i++)
                materials[i]=ReadMaterial(reader,shader,textures);
            int meshCount=AssetReader.Count(reader,1,100);
            SkinnedMeshRenderer[] renderers=new SkinnedMeshRenderer[meshCount];
            Bounds bounds=new Bounds();
            for(int i=0;i<renderers.Length;i++)
            {
                SkinnedMeshRenderer renderer=renderers[i]=ReadMesh(reader,transforms,bind,materials);
                // The first mesh seeds the bounds. A default Bounds sits at the origin, so
                // encapsulating into it would wrongly include the origin.
                if(i==0) bounds=renderer.sharedMesh.bounds; else bounds.Encapsulate(renderer.sharedMesh.bounds);
            }
            RestBounds=bounds;
            // Widen the culling bounds so animated motion away from the rest
            // pose does not cull the mesh while it is still on screen.
            bounds.Expand(bounds.size.y*2f);
            // With updateWhenOffscreen off, these shared local bounds alone decide culling. For a
            // 3-unit-tall creature, Expand(6) grows each axis by 6, that is 3 on each side.
            foreach(SkinnedMeshRenderer renderer in renderers) renderer.localBounds=bounds;
            AssetReader.End(reader);
        }

        private SkinnedMeshRenderer ReadMesh(BinaryReader reader,Transform[] bones,Matrix4x4[] bind,Material[] materials)
        {
            string name=AssetReader.Name(reader);
            // Material index must fall within 0 to materials.Length-1 per the bounds passed.
            int material=AssetReader.Count(reader,0,materials.Length-1);
            int vertexCount=AssetReader.Count(reader,3,200_000);
            int indexCount=AssetReader.Count(reader,3,900_000);
            // Triangles need whole index triples, so 9 indices pass and 10 throw.
            if(indexCount%3!=0) throw new InvalidDataException("Invalid Anguirus triangle data");
            Vector3[] vertices=new Vector3[vertexCount], normals=new Vector3[vertexCount];
            Vector2[] uvs=new Vector2[vertexCount];
            BoneWeight[] weights=new BoneWeight[vertexCount];
            for(int i=0;i<vertexCount;i++)
            {
                vertices[i]=AssetReader.Position(reader);
                normals[i]=AssetReader.Position(reader);
                uvs[i]=new Vector2(reader.ReadSingle(),reader.ReadSingle());
                BoneWeight weight=new BoneWeight
                {
                    boneIndex0=AssetReader.Count(reader,0,bones.Length-1),boneIndex1=AssetReader.Count(reader,0,bones.Length-1),
                    boneIndex2=AssetReader.Count(reader,0,bones.Length-1),boneIndex3=AssetReader.Count(reader,0,bones.Length-1),
                    weight0=reader.ReadSingle(),weight1=reader.ReadSingle(),weight2=reader.ReadSingle(),weight3=reader.ReadSingle()
                };
                float sum=weight.weight0+weight.weight1+weight.weight2+weight.weight3;
                // The explicit NaN test is needed because Mathf.Abs(NaN-1)>0.0001 is false and
                // would let NaN weights through; otherwise the four weights must sum to 1 within
                // 0.0001.
                if(float.IsNaN(sum) || Mathf.Abs(sum-1f)>0.0001f) throw new InvalidDataException("Invalid Anguirus skin weights: "+name);
                weights[i]=weight;
            }
            int[] indices=new int[indexCount];
            // Each index must point at an existing vertex before it is handed to the mesh.
            for(int i=0;i<indices.Length;i++) indices[i]=AssetReader.Count(reader,0,vertexCount-1);
            // 16-bit indices address at most 65,535 vertices, so a 70,000-vertex mesh switches to
            // 32-bit indices.
            Mesh mesh=new Mesh{name=name,indexFormat=vertexCount>65535?IndexFormat.UInt32:IndexFormat.UInt16};
            // Registered before it is filled, so a throw in the blend-shape reads below still
            // leaves it for Dispose.
            owned.Add(mesh);
            mesh.vertices=vertices;
            mesh.normals=normals;
            mesh.uv=uvs;
            mesh.bindposes=bind;
            mesh.boneWeights=weights;
            // Triangles are assigned after vertices so the indices refer to a populated vertex
            // array.
            mesh.triangles=indices;
            mesh.RecalculateBounds();
            // Tangents come from the normals and UVs set above, which the normal-mapped material
            // needs.
            mesh.RecalculateTangents();
            int shapes=AssetReader.Count(reader,0,16);
            for(int i=0;i<shapes;i++)
            {
                string shapeName=AssetReader.Name(reader);
                Vector3[] delta=new Vector3[vertexCount];
                // Each blend shape holds one position delta per vertex, in vertex order.
                for(int v=0;v<vertexCount;v++) delta[v]=AssetReader.Position(reader);
                // A single frame at weight 100 with no normal or tangent deltas.
                mesh.AddBlendShapeFrame(shapeName,100f,delta,null,null);
            }
            GameObject meshObject=new GameObject(name);
            meshObject.transform.SetParent(template.transform,false);
            SkinnedMeshRenderer renderer=meshObject.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh=mesh;
            renderer.sharedMaterial=materials[material];
            renderer.bones=bones;
            // Bone 0 is the hierarchy root, guaranteed by the parent check in ReadRig.
            renderer.rootBone=bones[0];
            renderer.quality=SkinQuality.Bone4;
            // Culling therefore uses localBounds, which ReadRig overwrites after all meshes are
            // read.
            renderer.updateWhenOffscreen=false;
            VertexCount+=vertexCount;
            TriangleCount+=indexCount/3;
            return renderer;
        }

        private Material ReadMaterial(BinaryReader reader,Shader shader,string folder)
        {
            string materialName=AssetReader.Name(reader);
            // Albedo stays in sRGB, while the normal and roughness maps are created linear.
            Texture2D albedo=ReadTexture(folder,AssetReader.Name(reader),false,TextureChannel.Color);
            Texture2D normal=ReadTexture(folder,AssetReader.Name(reader),true,TextureChannel.Normal);
            // The third texture's red channel is treated as roughness and repacked for Standard's
            // metallic/gloss slot.
            Texture2D metallic=ReadTexture(folder,AssetReader.Name(reader),true,TextureChannel.Roughness);
            Material material=new Material(shader)
            {
                name="Anguirus 1955 | "+materialName,
                color=Color.white,
                mainTexture=albedo
            };
            owned.Add(material);
            material.SetFloat("_Metallic",0f);
            material.SetTexture("_BumpMap",normal);
            material.SetFloat("_BumpScale",1f);
            material.EnableKeyword("_NORMALMAP");
            material.SetTexture("_MetallicGlossMap",metallic);
            material.SetFloat("_GlossMapScale",1f);
            material.EnableKeyword("_METALLICGLOSSMAP");
            return material;
        }

        private enum TextureChannel { Color, Normal, Roughness }

        private Texture2D ReadTexture(string folder,string name,bool linear,TextureChannel mode)
        {
            if(Path.GetFileName(name)!=name) throw new InvalidDataException("Unexpected Anguirus texture path");
            // The 2×2 size is only a starting point; LoadImage replaces size and contents from the
            // file.
            Texture2D texture=new Texture2D(2,2,TextureFormat.RGBA32,true,linear);
            owned.Add(texture);
            if(!ImageConversion.LoadImage(texture,File.ReadAllBytes(Path.Combine(folder,name))))
                throw new InvalidDataException("Anguirus texture could not be loaded: "+name);
            texture.name=name;
            texture.wrapMode=TextureWrapMode.Clamp;
            texture.filterMode=FilterMode.Trilinear;
            texture.anisoLevel=4;
            if(mode!=TextureChannel.Color)
            {
                Color32[] pixels=texture.GetPixels32();
                Texture2D packed=new Texture2D(texture.width,texture.height,TextureFormat.RGBA32,true,true);
                packed.name=texture.name;
                packed.wrapMode=texture.wrapMode;
                packed.filterMode=texture.filterMode;
                packed.anisoLevel=4;
                owned.Add(packed);
                for(int i=0;i<pixels.Length;i++)
                {
                    Color32 pixel=pixels[i];
                    // Standard's optional metallic map stores metallic in R and
                    // smoothness in A; roughness is inverted into smoothness.
                    pixels[i]=mode==TextureChannel.Normal
                        ? new Color32(255,pixel.g,255,pixel.r)
                        : new Color32(0,0,0,(byte)(255-pixel.r));
                }
                packed.SetPixels32(pixels);
                // Mipmaps are regenerated and the texture stays readable, since compression and
                // the payload count below still need its data.
                packed.Apply(true,false);
                // Removed from owned before it is destroyed, so Dispose never sees the discarded
                // source.
                owned.Remove(texture);
                UnityEngine.Object.Destroy(texture);
                texture=packed;
            }
            // Block compression needs dimensions that are multiples of four.
            bool safeToCompress=(texture.width&3)==0 && (texture.height&3)==0;
            if(safeToCompress && SystemInfo.SupportsTextureFormat(TextureFormat.DXT5))
                texture.Compress(true);
            // Raw data must be read here, because the following Apply(false,true) makes the
            // texture unreadable.
            TexturePayloadBytes+=texture.GetRawTextureData().Length;
            texture.Apply(false,true);
            TextureCount++;
            return texture;
        }

        /// <summary>
        /// The clone starts inactive, like the template, and shares its meshes and materials rather
        /// than owning copies.
        /// </summary>
        public AnguirusRig Instantiate()
        {
            GameObject value=UnityEngine.Object.Instantiate(template);
            value.name="Anguirus 1955 | original rig";
            return new AnguirusRig(value,BoneNames);
        }

        public void Dispose()
        {
            // Unity's null checks skip objects never created or already destroyed, so Dispose
            // works after a partial Load and on repeat calls.
            if(template) UnityEngine.Object.Destroy(template);
            foreach(UnityEngine.Object value in owned) if(value) UnityEngine.Object.Destroy(value);
            owned.Clear();
        }
    }

    /// <summary>Loads the roar clips and plays a random one on request.</summary>
    internal static class AnguirusRoarBank
    {
        private static readonly string[] Files={
            "Anguirus_Roar_Millennium.ogg",
            "Anguirus_Roar_Showa.ogg",
            "Anguirus_55_new.ogg"
        };
        /// <summary>
        /// Shared by every battle and selection source. Only clips that decoded with a positive
        /// length are added.
        /// </summary>
        private static readonly List<AudioClip> clips=new List<AudioClip>(Files.Length);
        internal static int LoadedCount { get { return clips.Count; } }

        /// <summary>
        /// Coroutine that reads the files in list order. Any missing, undecodable or empty file is
        /// reported through warn and skipped, not thrown.
        /// </summary>
        internal static System.Collections.IEnumerator Load(string directory,Action<string> info,Action<string> warn)
        {
            foreach(string file in Files)
            {
                string path=Path.Combine(directory,file);
                if(!File.Exists(path)) { warn("ANGUIRUS_ROAR_MISSING "+file); continue; }
                // A local path is turned into a file URI so UnityWebRequest can read it as Ogg
                // Vorbis.
                using(UnityWebRequest www=UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri,AudioType.OGGVORBIS))
                {
                    ((DownloadHandlerAudioClip)www.downloadHandler).streamAudio=false;
                    yield return www.SendWebRequest();
                    if(www.isNetworkError || www.isHttpError)
                    {
                        warn("ANGUIRUS_ROAR_DECODE_FAILED "+file+" "+www.error);
                        continue;
                    }
                    AudioClip clip=DownloadHandlerAudioClip.GetContent(www);
                    if(!clip || clip.length<=0f) { warn("ANGUIRUS_ROAR_EMPTY "+file); continue; }
                    clip.name=file;
                    clips.Add(clip);
                    info("ANGUIRUS_ROAR_READY "+file+" duration="+clip.length+" channels="+clip.channels);
                }
            }
        }

        /// <summary>
        /// Returns false, without touching the source, when it is destroyed or no clip has loaded
        /// yet. Otherwise it stops any current roar and plays a uniformly random clip.
        /// </summary>
        internal static bool Play(AudioSource source,System.Random random)
        {
            if(!source || clips.Count==0) return false;
            source.Stop();
            source.clip=clips[random.Next(clips.Count)];
            source.Play();
            return true;
        }

        /// <summary>
        /// Positional sources are fully 3-D with linear falloff from 5 to 120 times MetresPerUnit.
        /// 2-D sources get priority 64, ahead of the positional 80 since lower numbers win. Doppler
        /// is disabled for both.
        /// </summary>
        internal static AudioSource MakeSource(GameObject host,bool positional)
        {
            AudioSource source=host.AddComponent<AudioSource>();
            source.playOnAwake=false;
            source.loop=false;
            source.volume=0.85f;
            source.spatialBlend=positional?1f:0f;
            source.priority=positional?80:64;
            source.dopplerLevel=0f;
            if(positional)
            {
                source.rolloffMode=AudioRolloffMode.Linear;
                source.minDistance=AnguirusPlugin.MetresPerUnit*5f;
                source.maxDistance=AnguirusPlugin.MetresPerUnit*120f;
            }
            return source;
        }
    }

    /// <summary>
    /// Each Anguirus keeps its own 15-second clock and roars from a positional
    /// source on its head while alive in battle; it stops while dead or
    /// outside the battle.
    /// </summary>
    internal sealed class AnguirusBattleRoar
    {
        /// <summary>
        /// Seconds between roars while the owner is alive in battle.
        /// </summary>
        private const double Interval=15d;
        private readonly System.Random random;
        private double elapsed;
        internal AudioSource Source { get; private set; }
        internal int PlayCount { get; private set; }
        internal AnguirusBattleRoar(Unit owner,Transform head)
        {
            // Each instance gets its own seed, so units created together do not draw the same clip
            // sequence.
            random=new System.Random(Guid.NewGuid().GetHashCode());
            Source=AnguirusRoarBank.MakeSource(head.gameObject,true);
            // The first sibling source that has a mixer group lends it, so battle roars follow the
            // game's mix.
            foreach(AudioSource sibling in owner.GetComponentsInChildren<AudioSource>(true))
                if(sibling!=Source && sibling.outputAudioMixerGroup)
                {
                    Source.outputAudioMixerGroup=sibling.outputAudioMixerGroup;
                    break;
                }
        }
        internal void Tick(float delta,bool aliveInBattle)
        {
            // Leaving battle or dying resets the clock through Stop, so the next roar comes a full
            // interval after returning.
            if(!aliveInBattle) { Stop(); return; }
            elapsed+=delta;
            // The tiny tolerance lets an accumulated 14.9999999 count as the full 15 seconds.
            if(elapsed+0.000001d<Interval) return;
            // Carries the overshoot, for example 15.2 leaves 0.2. A single large delta such as 31
            // leaves (31-15)%15 = 1, so at most one roar fires per tick.
            elapsed=Math.Max(0d,elapsed-Interval)%Interval;
            if(AnguirusRoarBank.Play(Source,random)) PlayCount++;
        }
        internal void Stop() { elapsed=0d; if(Source && Source.isPlaying) Source.Stop(); }
    }

    /// <summary>The 2-D TABS unit-selection audio path for Anguirus.</summary>
    internal static class AnguirusSelectionRoar
    {
        /// <summary>
        /// Private members read by reflection. Install requires only Id and Unlocked; the last two
        /// are used just for borrowing a mixer group.
        /// </summary>
        private static readonly FieldInfo Id=AccessTools.Field(typeof(UnitButton),"m_unitID");
        private static readonly FieldInfo Unlocked=AccessTools.Field(typeof(UnitButton),"m_unlocked");
        private static readonly FieldInfo AudioPlayers=AccessTools.Field(typeof(SoundPlayer),"audioPlayers");
        private static readonly FieldInfo NativeSource=AccessTools.Field(typeof(AudioPlayer),"source");
        /// <summary>
        /// Set only between the SelectUnit prefix and finalizer, and kept per thread.
        /// </summary>
        [ThreadStatic] private static bool selecting;
        private static readonly System.Random random=new System.Random(Guid.NewGuid().GetHashCode());
        internal static AudioSource Source { get; private set; }
        internal static int PlayCount { get; private set; }

        internal static void Install(Harmony hooks,GameObject host)
        {
            // Both targets are looked up by exact signature, and Install throws rather than
            // patching partially if either is missing.
            MethodInfo select=AccessTools.Method(typeof(UnitButton),"SelectUnit",new Type[]{typeof(bool)});
            MethodInfo play=AccessTools.Method(typeof(SoundPlayer),"PlaySoundEffectNonAlloc",new Type[]{typeof(AudioPathData),typeof(float),typeof(Vector3),typeof(SoundEffectVariations.MaterialType),typeof(Transform),typeof(float)});
            if(select==null || play==null || Id==null || Unlocked==null)
                throw new InvalidOperationException("Anguirus native selection signatures are unavailable.");
            // The finalizer runs even when SelectUnit throws, so the selecting flag is always
            // restored.
            hooks.Patch(select,prefix:Hook("BeginSelection",0),finalizer:Hook("EndSelection",0));
            hooks.Patch(play,prefix:Hook("ReplaceVocal",0));
            Source=AnguirusRoarBank.MakeSource(host,false);
        }
        private static HarmonyMethod Hook(string name,int priority) { return new HarmonyMethod(typeof(AnguirusSelectionRoar),name){priority=priority}; }
        private static void BeginSelection(UnitButton __instance,bool __0,out bool __state)
        {
            // The previous flag is saved in Harmony's state and restored by EndSelection, which
            // keeps nested selections correct.
            __state=selecting;
            bool unlocked=(bool)Unlocked.GetValue(__instance);
            // Any unlocked selection cuts off a roar that is still playing.
            if(unlocked) Stop();
            // Only a requested selection of the unlocked Anguirus button, after the plugin is
            // ready, turns the vocal swap on.
            selecting=unlocked && __0!=false && AnguirusPlugin.Ready &&
                (DatabaseID)Id.GetValue(__instance)==AnguirusPlugin.Blueprint.Entity.GUID;
        }
        /// <summary>
        /// Returning the exception unchanged makes Harmony rethrow whatever SelectUnit threw.
        /// </summary>
        private static Exception EndSelection(Exception __exception,bool __state) { selecting=__state; return __exception; }
        // Borrow the mixer group of one of the game's own audio players so the
        // 2-D roar routes through the game's mixer.
        private static bool ReplaceVocal(SoundPlayer __instance,ref AudioPlayer __result)
        {
            // Returning true lets the game's own sound play whenever the swap does not apply.
            if(!selecting || !Source || !InPlacement()) return true;
            // The borrowing is attempted only until a mixer group is found.
            if(!Source.outputAudioMixerGroup && AudioPlayers!=null && NativeSource!=null &&
               AudioPlayers.GetValue(__instance) is System.Collections.IEnumerable players)
                foreach(object candidate in players)
                    if(candidate is AudioPlayer player &&
                       NativeSource.GetValue(player) is AudioSource native && native && native.outputAudioMixerGroup)
                    {
                        Source.outputAudioMixerGroup=native.outputAudioMixerGroup;
                        break;
                    }
            // With no clips loaded, the original selection sound still plays.
            if(!AnguirusRoarBank.Play(Source,random)) return true;
            PlayCount++;
            // Skipping the original requires a result, so callers receive a null player.
            __result=null;
            return false;
        }
        // Selection roars only play while units are being placed.
        private static bool InPlacement()
        {
            try
            {
                GameStateManager state=ServiceLocator.GetService<GameStateManager>();
                // A missing service is treated as not placing.
                return state!=null && state.GameState==Landfall.TABS.GameState.GameState.PlacementState;
            }
            catch(System.Collections.Generic.KeyNotFoundException) { return false; }
        }
        /// <summary>
        /// Stops a playing selection roar once placement ends or the placement brush no longer
        /// holds the Anguirus blueprint.
        /// </summary>
        internal static void Tick()
        {
            if(!Source || !Source.isPlaying) return;
            if(!InPlacement()) { Stop(); return; }
            try
            {
                GameModeService mode=ServiceLocator.GetService<GameModeService>();
                UnitPlacementBrush brush=mode==null || mode.CurrentGameMode==null ? null : mode.CurrentGameMode.Brush;
                if(brush==null || brush.UnitToSpawn!=AnguirusPlugin.Blueprint) Stop();
            }
            catch(System.Collections.Generic.KeyNotFoundException) { Stop(); }
        }
        internal static void Stop() { if(Source && Source.isPlaying) Source.Stop(); }
    }
}
