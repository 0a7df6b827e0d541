/*
 * Reads one binary rig file and a PNG skin from a folder and checks nearly every value in them.
 * From these it builds one hidden, inactive template GameObject holding a skinned mesh, opaque
 * materials and legacy animation clips, and CreateVisual clones that template. Load runs on the
 * first CreateVisual call while no template exists. It publishes template, BoneBounds, Length,
 * Height and Width only after the whole file has been read and checked. Any failed check throws an
 * InvalidDataException prefixed LARVA001 and destroys every object built so far. The reader
 * helpers are called in file order, so the sequence of calls in Load is the file layout.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace MothraLarva1961
{
    public static class LarvaAssets
    {
        private const string FileName = "MothraLarva1961.unitydata";
        /// <summary>
        /// No byte-order mark, and it throws on invalid bytes, so a malformed name fails decoding
        /// instead of being silently replaced.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// ClipNames and Durations pair up by index, and each clip header in the file must match
        /// them in this order.
        /// </summary>
        private static readonly string[] ClipNames = { "Wriggle", "HeadRaise", "Bend", "Stretch", "Turn", "Impact", "SilkPose" };
        private static readonly float[] Durations = { 6f, 4f, 4f, 4f, 5f, 4f, 5f };
        /// <summary>
        /// The order matches the ten floats stored per animation sample: position xyz, rotation
        /// xyzw, scale xyz. Sample float k is written to Properties[k].
        /// </summary>
        private static readonly string[] Properties = { "localPosition.x", "localPosition.y", "localPosition.z", "localRotation.x", "localRotation.y", "localRotation.z", "localRotation.w", "localScale.x", "localScale.y", "localScale.z" };
        /// <summary>
        /// Maps each deform bone name to the box of vertex positions in that bone's bind space. It
        /// is rebuilt only after a successful Load.
        /// </summary>
        public static readonly Dictionary<string, Bounds> BoneBounds = new Dictionary<string, Bounds>();
        /// <summary>
        /// Sizes of the rest-pose box along z, y and x, set at the end of a successful Load.
        /// </summary>
        public static float Length, Height, Width;
        private static GameObject template;

        /// <summary>
        /// Loads the asset on the first call, or again after an earlier load threw, then returns a
        /// fresh clone. Later calls ignore folder once a template exists.
        /// </summary>
        public static GameObject CreateVisual(string folder)
        {
            if (template == null) Load(folder);
            GameObject visual = Object.Instantiate(template);
            visual.name = "MothraLarva1961 Visual";
            // The template is inactive and hidden, so the clone is given no hide flags and
            // activated to make it visible and running.
            visual.hideFlags = HideFlags.None;
            visual.SetActive(true);
            return visual;
        }

        /// <summary>
        /// Linear search over every transform, inactive ones included. It returns the first match
        /// by exact name, or null for a null visual, an empty name or no match.
        /// </summary>
        public static Transform FindBone(GameObject visual, string name)
        {
            if (visual == null || string.IsNullOrEmpty(name)) return null;
            Transform[] all = visual.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++) if (all[i].name == name) return all[i];
            return null;
        }

        private static void Check(bool condition, string message) { if (!condition) throw new InvalidDataException("LARVA001: " + message); }
        /// <summary>
        /// Called before large allocations and reads. It fails if the requested byte count is
        /// negative or exceeds what remains in the stream.
        /// </summary>
        private static void Available(BinaryReader reader, long bytes)
        {
            Check(bytes >= 0 && bytes <= reader.BaseStream.Length - reader.BaseStream.Position, "truncated asset");
        }
        /// <summary>
        /// Every float in the file passes through here, so no NaN or infinity can reach a mesh,
        /// matrix or curve.
        /// </summary>
        private static float Float(BinaryReader reader)
        {
            float value = reader.ReadSingle();
            Check(!float.IsNaN(value) && !float.IsInfinity(value), "nonfinite number");
            return value;
        }
        private static Vector3 Vector(BinaryReader reader) { return new Vector3(Float(reader), Float(reader), Float(reader)); }
        private static string Str(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            // Names must be 1 to 256 bytes long.
            Check(length > 0 && length <= 256, "invalid string length");
            Available(reader, length);
            string value = Utf8.GetString(reader.ReadBytes(length));
            // Names are joined with '/' into animation binding paths, so a slash, a backslash or a
            // NUL inside a name would corrupt those paths.
            Check(value.IndexOf('/') < 0 && value.IndexOf('\\') < 0 && value.IndexOf('\0') < 0, "invalid hierarchy name");
            return value;
        }
        /// <summary>
        /// Reads 16 floats in row-major order. The bottom row must be (0, 0, 0, 1) within 1e-5,
        /// which rejects projective matrices.
        /// </summary>
        private static Matrix4x4 Mat(BinaryReader reader)
        {
            Matrix4x4 matrix = new Matrix4x4();
            for (int row = 0; row < 4; row++) for (int column = 0; column < 4; column++) matrix[row, column] = Float(reader);
            Check(Mathf.Abs(matrix[3, 0]) < 1e-5f && Mathf.Abs(matrix[3, 1]) < 1e-5f && Mathf.Abs(matrix[3, 2]) < 1e-5f && Mathf.Abs(matrix[3, 3] - 1f) < 1e-5f, "non-affine matrix");
            return matrix;
        }
        private static Bounds Box(BinaryReader reader)
        {
            Vector3 min = Vector(reader), max = Vector(reader);
            // Each axis needs a strictly positive extent, and each corner must lie within 1000
            // units of the origin (squared length under 1e6).
            Check(max.x > min.x && max.y > min.y && max.z > min.z && min.sqrMagnitude < 1000000f && max.sqrMagnitude < 1000000f, "invalid bounds");
            Bounds bounds = new Bounds(); bounds.SetMinMax(min, max); return bounds;
        }
        private static bool Near(Matrix4x4 a, Matrix4x4 b, float tolerance)
        {
            // Returns false as soon as any single element differs by more than tolerance.
            for (int row = 0; row < 4; row++) for (int column = 0; column < 4; column++) if (Mathf.Abs(a[row, column] - b[row, column]) > tolerance) return false;
            return true;
        }
        private static bool Contains(Bounds box, Vector3 point, float padding)
        {
            // Grows the box by padding on every side, and the test is inclusive at both faces.
            Vector3 min = box.min - Vector3.one * padding;
            Vector3 max = box.max + Vector3.one * padding;
            return point.x >= min.x && point.x <= max.x && point.y >= min.y && point.y <= max.y && point.z >= min.z && point.z <= max.z;
        }
        private static void SetRest(Transform transform, Matrix4x4 local)
        {
            // Column 3 holds the translation, and the lengths of columns 0 to 2 give the per-axis
            // scale.
            Vector3 position = local.GetColumn(3);
            Vector3 tx = local.GetColumn(0), ty = local.GetColumn(1), tz = local.GetColumn(2);
            Vector3 scale = new Vector3(tx.magnitude, ty.magnitude, tz.magnitude);
            // A positive triple product rejects mirrored bases. Together with the nonzero scales,
            // this lets LookRotation recover the rotation from the normalised z and y axes.
            Check(scale.x > 1e-5f && scale.y > 1e-5f && scale.z > 1e-5f && Vector3.Dot(Vector3.Cross(tx, ty), tz) > 0f, "invalid rest scale");
            Quaternion rotation = Quaternion.LookRotation(tz / scale.z, ty / scale.y);
            // Rebuilding the matrix from position, rotation and scale must reproduce the original
            // within 1e-4, otherwise the matrix contains shear that a Transform cannot represent.
            Check(Near(local, Matrix4x4.TRS(position, rotation, scale), 1e-4f), "sheared rest transform");
            transform.localPosition = position; transform.localRotation = rotation; transform.localScale = scale;
        }
        private static Texture2D Skin(string folder)
        {
            string path = Path.Combine(folder, "LarvaSkin.png");
            FileInfo file = new FileInfo(path);
            // The file must be larger than 32 bytes and at most 32 MiB.
            Check(file.Exists && file.Length > 32 && file.Length <= 32L * 1024L * 1024L, "missing or invalid LarvaSkin.png");
            // RGB24 with mipmaps, and linear set to false, so the texture is sampled as sRGB.
            // LoadImage replaces the 2x2 placeholder size.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGB24, true, false);
            try
            {
                Check(texture.LoadImage(File.ReadAllBytes(path)), "could not decode LarvaSkin.png");
                Check(texture.width == 1024 && texture.height == 4096, "unexpected skin texture dimensions");
                texture.name = "Larva shared sRGB albedo";
                texture.hideFlags = HideFlags.DontSave | HideFlags.NotEditable | HideFlags.HideInHierarchy;
                texture.wrapModeU = TextureWrapMode.Repeat; texture.wrapModeV = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Trilinear; texture.anisoLevel = 8;
                return texture;
            }
            catch { Object.Destroy(texture); throw; }
        }
        private static void Load(string folder)
        {
            if (string.IsNullOrEmpty(folder)) throw new System.ArgumentException("An asset folder is required", "folder");
            folder = Path.GetFullPath(folder);
            string path = Path.Combine(folder, FileName);
            FileInfo asset = new FileInfo(path);
            // The file must be between 1 KiB and 256 MiB.
            Check(asset.Exists && asset.Length >= 1024 && asset.Length <= 256L * 1024L * 1024L, "missing or invalid MothraLarva1961.unitydata");
            GameObject built = null;
            // Collects every mesh, material, texture and clip made here, so the catch block can
            // destroy them if a later check fails.
            List<Object> created = new List<Object>();
            Dictionary<string, Bounds> deformBounds = new Dictionary<string, Bounds>();
            Bounds rest = new Bounds();
            try
            {
                using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
                {
                    Check(Encoding.ASCII.GetString(reader.ReadBytes(8)) == "LARVA001", "wrong magic (adult assets are unsupported)");
                    // Six header integers in fixed order: bones, vertices, submeshes, attachments,
                    // clips, frame rate.
                    int boneCount = reader.ReadInt32(), vertexCount = reader.ReadInt32(), submeshCount = reader.ReadInt32(), attachmentCount = reader.ReadInt32(), clipCount = reader.ReadInt32(), frameRate = reader.ReadInt32();
                    Check(boneCount == 44 && vertexCount >= 3 && vertexCount <= 1000000 && submeshCount >= 1 && submeshCount <= 32 && attachmentCount >= 1 && attachmentCount <= 2 && clipCount == 7 && frameRate == 24, "invalid counts");
                    rest = Box(reader); Bounds playback = Box(reader);
                    // The rest box must measure 60 along z within 0.02. The playback box must
                    // contain the rest box, with 0.001 of padding.
                    Check(Mathf.Abs(rest.size.z - 60f) < 0.02f && Contains(playback, rest.min, 0.001f) && Contains(playback, rest.max, 0.001f), "invalid metre scale or animation bounds");
                    built = new GameObject("Larva shared asset template"); built.SetActive(false); built.hideFlags = HideFlags.DontSave | HideFlags.NotEditable | HideFlags.HideInHierarchy;
                    Transform[] bones = new Transform[boneCount]; Matrix4x4[] bind = new Matrix4x4[boneCount], model = new Matrix4x4[boneCount];
                    string[] names = new string[boneCount], paths = new string[boneCount + attachmentCount]; HashSet<string> unique = new HashSet<string>();
                    for (int i = 0; i < boneCount; i++)
                    {
                        string name = Str(reader); int parent = reader.ReadInt32();
                        // Bone 0 must be Root with no parent. Every other bone must start with
                        // DEF. and name a parent with a lower index, so model[parent] is already
                        // computed when the child is read.
                        Check(unique.Add(name) && (i == 0 ? name == "Root" && parent == -1 : name.StartsWith("DEF.", System.StringComparison.Ordinal) && parent >= 0 && parent < i), "invalid bone name/parent");
                        Matrix4x4 rest4 = Mat(reader); bind[i] = Mat(reader);
                        // The model-space rest matrix is the parent's model matrix times the local
                        // rest matrix.
                        model[i] = parent < 0 ? rest4 : model[parent] * rest4;
                        // Each bind matrix must invert its model-space rest matrix within 1e-4.
                        Check(Near(model[i] * bind[i], Matrix4x4.identity, 1e-4f), "bind/rest mismatch: " + name);
                        if (i == 0) Check(Near(rest4, Matrix4x4.identity, 0.00001f), "synthetic Root must be identity");
                        Transform transform = new GameObject(name).transform; transform.SetParent(parent < 0 ? built.transform : bones[parent], false);
                        // Paths are slash-joined from Root, for example Root/DEF.X. They are the
                        // binding paths the clips use.
                        SetRest(transform, rest4); bones[i] = transform; names[i] = name; paths[i] = parent < 0 ? name : paths[parent] + "/" + name;
                    }
                    bool hasEmitter = false;
                    for (int i = 0; i < attachmentCount; i++)
                    {
                        string name = Str(reader); int parent = reader.ReadInt32();
                        // Only Silk_Emitter and Impact_Point are accepted, each at most once,
                        // never under Root. Silk_Emitter must hang from DEF.MouthRoot and
                        // Impact_Point from DEF.Head.
                        Check((name == "Silk_Emitter" || name == "Impact_Point") && unique.Add(name) && parent > 0 && parent < boneCount, "invalid attachment");
                        Check(names[parent] == (name == "Silk_Emitter" ? "DEF.MouthRoot" : "DEF.Head"), "invalid attachment parent");
                        Matrix4x4 rest4 = Mat(reader); Transform attachment = new GameObject(name).transform;
                        attachment.SetParent(bones[parent], false); SetRest(attachment, rest4);
                        paths[boneCount + i] = paths[parent] + "/" + name;
                        // The emitter's forward axis must lie within a dot product of 0.999 of +Z.
                        if (name == "Silk_Emitter") { hasEmitter = true; Check(Vector3.Dot(attachment.forward, Vector3.forward) > 0.999f, "incorrect emitter forward axis"); }
                    }
                    Check(hasEmitter, "missing Silk_Emitter");
                    // Each vertex takes 64 bytes: position 12, normal 12, uv 8, four bone indices
                    // 16 and four weights 16.
                    Available(reader, (long)vertexCount * 64);
                    Vector3[] vertices = new Vector3[vertexCount], normals = new Vector3[vertexCount]; Vector2[] uvs = new Vector2[vertexCount]; BoneWeight[] weights = new BoneWeight[vertexCount];
                    Bounds verticesBox = new Bounds();
                    for (int v = 0; v < vertexCount; v++)
                    {
                        Vector3 position = Vector(reader), normal = Vector(reader); vertices[v] = position; normals[v] = normal; uvs[v] = new Vector2(Float(reader), Float(reader));
                        // Each vertex must lie inside the rest box, with 0.0001 of padding, and
                        // its normal must have unit length within 0.0002 on the squared length.
                        Check(Contains(rest, position, 0.0001f) && Mathf.Abs(normal.sqrMagnitude - 1f) < 0.0002f, "invalid vertex or normal");
                        if (v == 0) verticesBox = new Bounds(position, Vector3.zero); else verticesBox.Encapsulate(position);
                        int[] index = new int[4]; float[] item = new float[4];
                        for (int k = 0; k < 4; k++) index[k] = reader.ReadInt32();
                        for (int k = 0; k < 4; k++) item[k] = Float(reader);
                        float sum = 0f; Vector3 skinned = Vector3.zero;
                        // Weights must lie in 0 to 1, and any nonzero weight must point at a
                        // deform bone, never Root. Because model times bind is near identity, the
                        // weighted sum rebuilds the rest position.
                        for (int k = 0; k < 4; k++) { Check(index[k] >= 0 && index[k] < boneCount && item[k] >= 0f && item[k] <= 1f && (item[k] == 0f || index[k] > 0), "invalid deform weight/index"); sum += item[k]; skinned += model[index[k]].MultiplyPoint3x4(bind[index[k]].MultiplyPoint3x4(position)) * item[k];
                            // For each bone with a meaningful weight, its box grows to include the
                            // vertex in that bone's bind space. A new box starts 0.002 wide around
                            // the first point.
                            if (item[k] > 0.000001f)
                            {
                                Vector3 point = bind[index[k]].MultiplyPoint3x4(position);
                                if (deformBounds.TryGetValue(names[index[k]], out Bounds itemBox)) itemBox.Encapsulate(point);
                                else itemBox = new Bounds(point, Vector3.one * 0.002f);
                                deformBounds[names[index[k]]] = itemBox;
                            }
                        }
                        // Weights must sum to 1 within 2e-5, and the skinned rest position must
                        // land within 1e-4 of the stored one.
                        Check(Mathf.Abs(sum - 1f) < 0.00002f && (skinned - position).sqrMagnitude < 0.00000001f, "rest skin mismatch");
                        weights[v] = new BoneWeight { boneIndex0 = index[0], boneIndex1 = index[1], boneIndex2 = index[2], boneIndex3 = index[3], weight0 = item[0], weight1 = item[1], weight2 = item[2], weight3 = item[3] };
                    }
                    // The stored rest box must exactly wrap the vertices, within 1e-4 per corner.
                    Check((verticesBox.min - rest.min).sqrMagnitude < 0.00000001f && (verticesBox.max - rest.max).sqrMagnitude < 0.00000001f, "rest bounds mismatch");
                    // Only non-Root bones can gain boxes, so 43 means each of the 43 deform bones
                    // has at least one weighted vertex.
                    Check(deformBounds.Count == 43, "missing deform bone collider bounds");
                    Mesh mesh = new Mesh(); created.Add(mesh); mesh.name = "Larva shared indexed skinned mesh"; mesh.hideFlags = HideFlags.DontSave | HideFlags.NotEditable | HideFlags.HideInHierarchy;
                    // 16-bit indices cover vertex indices up to 65535, and larger meshes switch to
                    // 32-bit.
                    mesh.indexFormat = vertexCount > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
                    mesh.vertices = vertices; mesh.normals = normals; mesh.uv = uvs; mesh.boneWeights = weights; mesh.bindposes = bind; mesh.subMeshCount = submeshCount;
                    Material[] materials = new Material[submeshCount]; Shader standard = Shader.Find("Standard");
                    Check(standard != null, "Standard shader is unavailable"); Texture2D skin = null; int skins = 0;
                    for (int s = 0; s < submeshCount; s++)
                    {
                        string materialName = Str(reader);
                        Color colour = new Color(Float(reader), Float(reader), Float(reader), Float(reader));
                        int textured = reader.ReadInt32();
                        Check(colour.r >= 0f && colour.r <= 1f && colour.g >= 0f && colour.g <= 1f && colour.b >= 0f && colour.b <= 1f && colour.a == 1f && (textured == 0 || textured == 1), "invalid opaque material");
                        int indexCount = reader.ReadInt32();
                        // Each submesh needs a whole number of triangles, at most 12 million
                        // indices, and 4 bytes per index must remain in the stream.
                        Check(indexCount >= 3 && indexCount <= 12000000 && indexCount % 3 == 0, "invalid index count"); Available(reader, (long)indexCount * 4);
                        int[] indices = new int[indexCount];
                        for (int i = 0; i < indexCount; i++) { int index = reader.ReadInt32(); Check(index >= 0 && index < vertexCount, "triangle index out of range"); indices[i] = index; }
                        mesh.SetTriangles(indices, s);
                        Material material = new Material(standard); created.Add(material); material.name = "Larva shared " + materialName; material.hideFlags = HideFlags.DontSave | HideFlags.NotEditable | HideFlags.HideInHierarchy;
                        // Configures the Standard shader for opaque rendering: blend One/Zero,
                        // depth writes on, geometry queue 2000, and every alpha keyword off.
                        material.color = colour; material.SetFloat("_Mode", 0); material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One); material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero); material.SetInt("_ZWrite", 1); material.renderQueue = 2000; material.DisableKeyword("_ALPHATEST_ON"); material.DisableKeyword("_ALPHABLEND_ON"); material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                        material.SetFloat("_Metallic", 0f); material.SetFloat("_Glossiness", 0.08f); material.SetFloat("_GlossyReflections", 0f); material.EnableKeyword("_GLOSSYREFLECTIONS_OFF");
                        if (textured == 1)
                        {
                            // Only a white LarvaSkin material may be textured. The skin texture is
                            // loaded at most once and shared.
                            skins++; Check(materialName == "LarvaSkin" && colour == Color.white, "invalid textured skin material");
                            if (skin == null) { skin = Skin(folder); created.Add(skin); }
                            material.mainTexture = skin;
                        }
                        materials[s] = material;
                    }
                    // Exactly one submesh must be textured.
                    Check(skins == 1, "exactly one textured skin submesh is required"); mesh.RecalculateBounds();
                    SkinnedMeshRenderer renderer = built.AddComponent<SkinnedMeshRenderer>();
                    renderer.sharedMesh = mesh;
                    renderer.sharedMaterials = materials;
                    renderer.bones = bones;
                    renderer.rootBone = bones[0];
                    renderer.quality = SkinQuality.Bone4;
                    // Uses the validated playback box instead of the recalculated mesh bounds, so
                    // culling covers the animated extent.
                    renderer.localBounds = playback;
                    renderer.updateWhenOffscreen = true;
                    // The Animation component starts disabled and never plays on its own, and
                    // clips are added disabled.
                    Animation anim = built.AddComponent<Animation>(); anim.playAutomatically = false; anim.enabled = false; anim.cullingType = AnimationCullingType.AlwaysAnimate;
                    for (int clip = 0; clip < clipCount; clip++)
                    {
                        string name = Str(reader); float duration = Float(reader); int wrap = reader.ReadInt32(), frames = reader.ReadInt32();
                        // Frame count is duration times rate plus one. For example, Wriggle: 6 ×
                        // 24 + 1 = 145 frames. Only the first clip loops (wrap 1).
                        Check(name == ClipNames[clip] && duration == Durations[clip] && wrap == (clip == 0 ? 1 : 0) && frames == (int)(duration * frameRate) + 1, "invalid animation header");
                        // Each frame takes a 4-byte time, then per bone a 64-byte matrix plus 40
                        // bytes of TRS, then per attachment 40 bytes of TRS.
                        Available(reader, (long)frames * (4 + boneCount * 104 + attachmentCount * 40));
                        // One key array per animated property, indexed item * 10 + k.
                        Keyframe[][] samples = new Keyframe[(boneCount + attachmentCount) * 10][]; for (int s = 0; s < samples.Length; s++) samples[s] = new Keyframe[frames];
                        Quaternion[] previous = new Quaternion[boneCount + attachmentCount];
                        for (int frame = 0; frame < frames; frame++)
                        {
                            // Sample times must equal frame / frameRate within 1e-5.
                            float time = Float(reader); Check(Mathf.Abs(time - (float)frame / frameRate) < 0.00001f, "invalid sample time");
                            for (int item = 0; item < boneCount + attachmentCount; item++)
                            {
                                // Attachments store TRS only, and the identity placeholder is
                                // skipped by the Near check below.
                                Matrix4x4 evaluated = item < boneCount ? Mat(reader) : Matrix4x4.identity;
                                float[] value = new float[10]; for (int k = 0; k < 10; k++) value[k] = Float(reader);
                                Vector3 position = new Vector3(value[0], value[1], value[2]), scale = new Vector3(value[7], value[8], value[9]); Quaternion rotation = new Quaternion(value[3], value[4], value[5], value[6]);
                                // The rotation must be unit length and each scale must lie between
                                // 1e-5 and 100. For bones, the stored matrix must match the TRS
                                // within 0.025.
                                Check(Mathf.Abs(Quaternion.Dot(rotation, rotation) - 1f) < 0.0001f && scale.x > 0.00001f && scale.y > 0.00001f && scale.z > 0.00001f && scale.x < 100f && scale.y < 100f && scale.z < 100f && (item >= boneCount || Near(evaluated, Matrix4x4.TRS(position, rotation, scale), 0.025f)), "invalid evaluated matrix/TRS pair");
                                // q and -q are the same rotation. Flipping the sign when the dot
                                // with the previous frame is negative keeps each component curve
                                // from jumping between frames.
                                if (frame > 0 && Quaternion.Dot(previous[item], rotation) < 0f) for (int k = 3; k < 7; k++) value[k] = -value[k];
                                previous[item] = new Quaternion(value[3], value[4], value[5], value[6]);
                                for (int k = 0; k < 10; k++) samples[item * 10 + k][frame] = new Keyframe(time, value[k]);
                            }
                        }
                        AnimationClip animation = new AnimationClip(); created.Add(animation); animation.name = name; animation.hideFlags = HideFlags.DontSave | HideFlags.NotEditable | HideFlags.HideInHierarchy;
                        animation.legacy = true; animation.frameRate = frameRate; animation.wrapMode = wrap == 1 ? WrapMode.Loop : WrapMode.ClampForever;
                        for (int item = 0; item < boneCount + attachmentCount; item++) for (int k = 0; k < 10; k++)
                        {
                            Keyframe[] keys = samples[item * 10 + k];
                            for (int frame = 0; frame < frames; frame++)
                            {
                                Keyframe key = keys[frame];
                                // Tangents are one-sided slopes toward the neighbouring keys and
                                // zero at the ends, so each curve follows the straight lines
                                // between samples.
                                key.inTangent = frame == 0 ? 0f : (key.value - keys[frame - 1].value) / (key.time - keys[frame - 1].time);
                                key.outTangent = frame + 1 == frames ? 0f : (keys[frame + 1].value - key.value) / (keys[frame + 1].time - key.time);
                                keys[frame] = key;
                            }
                            animation.SetCurve(paths[item], typeof(Transform), Properties[k], new AnimationCurve(keys));
                        }
                        // The clip is registered under its own name, and its state is disabled
                        // until something enables it.
                        animation.EnsureQuaternionContinuity(); anim.AddClip(animation, name); anim[name].enabled = false;
                    }
                    // Every byte must be consumed, so extra data after the last clip is rejected.
                    Check(reader.BaseStream.Position == reader.BaseStream.Length, "trailing asset data");
                }
                // Publishing happens only here, after all checks pass. Until then a failed load
                // leaves template null and keeps the previous BoneBounds.
                Object.DontDestroyOnLoad(built);
                BoneBounds.Clear();
                foreach (KeyValuePair<string, Bounds> item in deformBounds) BoneBounds.Add(item.Key, item.Value);
                Length = rest.size.z; Height = rest.size.y; Width = rest.size.x;
                template = built;
            }
            catch
            {
                // Destroys the partial hierarchy and then the created assets, in reverse order of
                // creation, before rethrowing.
                if (built != null) Object.Destroy(built);
                for (int i = created.Count - 1; i >= 0; i--) Object.Destroy(created[i]);
                throw;
            }
        }
    }
}
