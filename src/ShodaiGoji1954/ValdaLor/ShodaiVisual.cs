using System;
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace ShodaiGoji1954.ValdaLor;

/// <summary>
/// Sits on the root of a spawned Godzilla unit. It hides the template's renderers at once and
/// keeps them hidden, waits for the unit's data and main rig, builds the visual as a child of the
/// unit and hands the unit to ShodaiCreature. ShodaiCreature leaves it enabled.
/// </summary>
public sealed class ShodaiVisual : MonoBehaviour
{
    private Renderer[] native;

    private void Awake()
    {
        // Collected before the visual exists, so only the template's renderers are in the list.
        native = GetComponentsInChildren<Renderer>(true);
        Hide();
    }

    /// <summary>
    /// Hidden again every frame in case the game turns them back on.
    /// </summary>
    private void LateUpdate() => Hide();

    private void Hide()
    {
        if (native == null) return;
        foreach (var renderer in native)
            if (renderer) renderer.enabled = false;
    }

    private IEnumerator Start()
    {
        // One frame lets the unit finish its own setup from the spawn frame. Then it waits up to
        // five real seconds for the main rig and goes on either way; a missing rig then throws
        // into the catch.
        yield return null;
        var unit = GetComponent<Unit>();
        float deadline = Time.realtimeSinceStartup + 5f;
        while (unit != null && (unit.data == null || unit.data.mainRig == null) && Time.realtimeSinceStartup < deadline)
            yield return null;
        try
        {
            var visual = ShodaiModel.Create(gameObject);
            visual.transform.SetParent(transform, false);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            // The visual's world scale is VisualScale whatever the root's own scale is.
            visual.transform.localScale = Vector3.one * (ShodaiPlugin.VisualScale / Mathf.Max(.0001f, transform.lossyScale.x));
            foreach (var part in visual.GetComponentsInChildren<Transform>(true)) part.gameObject.layer = gameObject.layer;
            unit.AddRenderersToShowHide(visual.GetComponentsInChildren<Renderer>(true), false);
            gameObject.AddComponent<ShodaiCreature>().Initialize(unit, visual, ShodaiPlugin.VisualScale);
        }
        catch (Exception e)
        {
            // A failure leaves the unit spawned with whatever was already attached.
            ShodaiPlugin.Log.LogError("Godzilla spawn failed: " + e);
        }
    }
}

/// <summary>
/// Destroys the assets made for one visual (its dorsal plate material) together with the object
/// it sits on, since runtime meshes and materials are not freed with the objects that use them.
/// </summary>
public sealed class AssetLifetime : MonoBehaviour
{
    private readonly List<UnityEngine.Object> assets = new();

    internal static void Own(GameObject owner, UnityEngine.Object asset)
    {
        var lifetime = owner.GetComponent<AssetLifetime>();
        if (lifetime == null) lifetime = owner.AddComponent<AssetLifetime>();
        lifetime.assets.Add(asset);
    }

    private void OnDestroy()
    {
        foreach (var asset in assets)
            if (asset) Destroy(asset);
        assets.Clear();
    }
}

/// <summary>
/// Godzilla's model is not in the source, so a blank placeholder is built in code: the named bone
/// chain, one skinned mesh whose blocks each belong wholly to one bone (so FitBoxes fits a box for
/// every bone that carries a block), dorsal plates as a second material, and a legacy Animation
/// with the heavy walk. The model is 6 units tall, feet at y 0, facing +z, mouth near (0, 5.64, 1).
/// Mesh, body material and walk clip are built once and shared; each visual gets its own plate
/// material, owned by an AssetLifetime.
/// </summary>
internal static class ShodaiModel
{
    public const string WalkClip = "Walk_Heavy_5sPerStep_InPlace";
    // One step every 5 s, left foot landing at 0 and right foot at 5, so one cycle is 10 s.
    private const float WalkLength = 10f, StepSeconds = 5f, Stride = 16f;

    private struct Bone
    {
        public string Name, Parent;
        public Vector3 Position;
        public Bone(string name, string parent, Vector3 position) { Name = name; Parent = parent; Position = position; }
    }

    private struct Block
    {
        public string Bone;
        public Vector3 Center, Size;
        public int Material;
        public Block(string bone, Vector3 center, Vector3 size, int material = 0) { Bone = bone; Center = center; Size = size; Material = material; }
    }

    // Rest positions are in model space and every rest rotation is the identity, so each bone's
    // axes match the model's and the pose code's world-axis rotations read naturally.
    private static readonly Bone[] Bones = BuildBones();
    private static readonly Block[] Blocks = BuildBlocks();
    private static Mesh mesh;
    private static Material skin;
    private static AnimationClip walk;

    private static Bone[] BuildBones()
    {
        var bones = new List<Bone>
        {
            new("Root", null, Vector3.zero),
            new("Pelvis", "Root", new Vector3(0, 2.5f, -.1f)),
            new("Spine", "Pelvis", new Vector3(0, 3.1f, 0)),
            new("Chest", "Spine", new Vector3(0, 3.8f, .15f)),
            new("Neck", "Chest", new Vector3(0, 4.5f, .3f)),
            new("Head", "Neck", new Vector3(0, 5.25f, .35f)),
            new("Jaw", "Head", new Vector3(0, 5.6f, .25f)),
            new("AtomicBreathOrigin", "Head", new Vector3(0, 5.64f, 1.08f)),
        };
        foreach (var (side, sign) in new[] { (".L", -1f), (".R", 1f) })
        {
            // The arms are held forward, the hands at chest height about 1.2 out from the middle.
            bones.Add(new("UpperArm" + side, "Chest", new Vector3(sign * .78f, 4.2f, .3f)));
            bones.Add(new("Forearm" + side, "UpperArm" + side, new Vector3(sign * 1f, 3.9f, .45f)));
            bones.Add(new("Hand" + side, "Forearm" + side, new Vector3(sign * 1.15f, 3.7f, .7f)));
            bones.Add(new("Thigh" + side, "Pelvis", new Vector3(sign * .4f, 2.45f, -.05f)));
            bones.Add(new("Shin" + side, "Thigh" + side, new Vector3(sign * .42f, 1.35f, .12f)));
            bones.Add(new("Foot" + side, "Shin" + side, new Vector3(sign * .42f, .38f, -.02f)));
        }
        // Ten tail segments, each 0.21 lower and 0.5 further back, ending near the ground at z -5.2.
        for (int i = 0; i < 10; i++)
            bones.Add(new("Tail." + i.ToString("00"), i == 0 ? "Pelvis" : "Tail." + (i - 1).ToString("00"), TailJoint(i)));
        return bones.ToArray();
    }

    /// <summary>
    /// Rest position of a bone in model space.
    /// </summary>
    internal static Vector3 RestPosition(string bone) => Bones[Array.FindIndex(Bones, b => b.Name == bone)].Position;

    private static Vector3 TailJoint(int i) => new(0, 2.3f - .21f * i, -.7f - .5f * i);

    private static Block[] BuildBlocks()
    {
        var blocks = new List<Block>
        {
            new("Pelvis", new Vector3(0, 2.35f, -.1f), new Vector3(1.6f, .7f, 1.3f)),
            new("Spine", new Vector3(0, 3.05f, 0), new Vector3(1.5f, .8f, 1.2f)),
            new("Chest", new Vector3(0, 3.9f, .15f), new Vector3(1.4f, 1f, 1.1f)),
            new("Neck", new Vector3(0, 4.8f, .32f), new Vector3(.9f, 1f, .8f)),
            // The mouth opens between the skull and the jaw at y 5.64.
            new("Head", new Vector3(0, 5.83f, .5f), new Vector3(.76f, .34f, 1.1f)),
            new("Head", new Vector3(0, 5.6f, .15f), new Vector3(.7f, .5f, .45f)),
            new("Jaw", new Vector3(0, 5.52f, .62f), new Vector3(.6f, .2f, .86f)),
            // Dorsal plates stand out of the back (-z) and along the top of the tail.
            new("Spine", new Vector3(0, 3.3f, -.8f), new Vector3(.1f, .45f, .4f), 1),
            new("Chest", new Vector3(0, 4.1f, -.6f), new Vector3(.1f, .55f, .45f), 1),
            new("Neck", new Vector3(0, 4.85f, -.25f), new Vector3(.08f, .4f, .35f), 1),
        };
        foreach (var (side, sign) in new[] { (".L", -1f), (".R", 1f) })
        {
            blocks.Add(new("UpperArm" + side, new Vector3(sign * .9f, 4.05f, .38f), new Vector3(.3f, .45f, .3f)));
            blocks.Add(new("Forearm" + side, new Vector3(sign * 1.08f, 3.82f, .58f), new Vector3(.26f, .3f, .4f)));
            // Palm near (1.18, 3.78, 0.73), claw tips near (1.18, 3.48, 1.18).
            blocks.Add(new("Hand" + side, new Vector3(sign * 1.18f, 3.62f, .92f), new Vector3(.24f, .34f, .42f)));
            // The legs stand close together: the feet leave a gap of 0.3 between them.
            blocks.Add(new("Thigh" + side, new Vector3(sign * .42f, 1.95f, .05f), new Vector3(.6f, 1.1f, .72f)));
            blocks.Add(new("Shin" + side, new Vector3(sign * .42f, .9f, .08f), new Vector3(.46f, 1f, .5f)));
            // The sole lies at y 0.
            blocks.Add(new("Foot" + side, new Vector3(sign * .42f, .2f, .15f), new Vector3(.54f, .4f, .95f)));
        }
        for (int i = 0; i < 10; i++)
        {
            // Each segment runs from its joint to the next, overlapping it a little, and tapers from
            // 0.85 to 0.24.
            float thickness = Mathf.Lerp(.85f, .24f, i / 9f);
            var center = TailJoint(i) + new Vector3(0, -.105f, -.25f);
            blocks.Add(new("Tail." + i.ToString("00"), center, new Vector3(thickness, thickness, .62f)));
            if (i < 6)
                blocks.Add(new("Tail." + i.ToString("00"), center + Vector3.up * (thickness * .5f + .12f),
                    new Vector3(.08f, .3f * (1f - i / 8f), .35f), 1));
        }
        return blocks.ToArray();
    }

    /// <summary>
    /// Builds one visual. The plate material is new for each visual and is destroyed with owner
    /// (the visual itself when owner is null).
    /// </summary>
    public static GameObject Create(GameObject owner)
    {
        var visual = new GameObject("Godzilla1954_Visual");
        var transforms = new Dictionary<string, Transform>();
        var paths = new Dictionary<string, string>();
        var bones = new Transform[Bones.Length];
        for (int i = 0; i < Bones.Length; i++)
        {
            var spec = Bones[i];
            var bone = new GameObject(spec.Name).transform;
            var parent = spec.Parent == null ? visual.transform : transforms[spec.Parent];
            bone.SetParent(parent, false);
            // Rest rotations are identity, so a local position is the offset from the parent.
            bone.localPosition = spec.Position - (spec.Parent == null ? Vector3.zero : RestPosition(spec.Parent));
            transforms.Add(spec.Name, bone);
            // Animation curves bind to the path below the visual root, such as "Root/Pelvis".
            paths.Add(spec.Name, spec.Parent == null ? spec.Name : paths[spec.Parent] + "/" + spec.Name);
            bones[i] = bone;
        }
        var body = new GameObject("Body");
        body.transform.SetParent(visual.transform, false);
        if (mesh == null) mesh = BuildMesh(bones, body.transform);
        if (skin == null) skin = NewMaterial("Godzilla1954 placeholder skin", new Color(.2f, .23f, .2f, 1f));
        var plates = NewMaterial("Godzilla1954 dorsal plates", new Color(.72f, .72f, .66f, 1f));
        AssetLifetime.Own(owner != null ? owner : visual, plates);
        var renderer = body.AddComponent<SkinnedMeshRenderer>();
        renderer.sharedMesh = mesh;
        renderer.bones = bones;
        renderer.rootBone = transforms["Root"];
        renderer.sharedMaterials = new[] { skin, plates };
        renderer.localBounds = new Bounds(new Vector3(0, 3f, -2f), new Vector3(8f, 8f, 12f));
        renderer.updateWhenOffscreen = true;
        var animation = visual.AddComponent<Animation>();
        animation.playAutomatically = false;
        animation.cullingType = AnimationCullingType.AlwaysAnimate;
        if (walk == null) walk = BuildWalk(paths);
        animation.AddClip(walk, WalkClip);
        return visual;
    }

    private static Material NewMaterial(string name, Color color)
    {
        var shader = Shader.Find("Standard");
        if (shader == null) shader = Shader.Find("Sprites/Default");
        return new Material(shader) { name = name, color = color, hideFlags = HideFlags.DontSave };
    }

    /// <summary>
    /// Every block is a box of 8 corners weighted wholly to its bone; the corners are in the
    /// renderer's space, which is the model space at build time.
    /// </summary>
    private static Mesh BuildMesh(Transform[] bones, Transform body)
    {
        var index = new Dictionary<string, int>();
        for (int i = 0; i < Bones.Length; i++) index.Add(Bones[i].Name, i);
        var vertices = new List<Vector3>();
        var weights = new List<BoneWeight>();
        var triangles = new[] { new List<int>(), new List<int>() };
        // Clockwise when seen from outside: -z, +z, -x, +x, -y, +y faces. Corner bits are x, y, z.
        int[] faces = { 0, 2, 3, 0, 3, 1, 5, 7, 6, 5, 6, 4, 4, 6, 2, 4, 2, 0, 1, 3, 7, 1, 7, 5, 1, 5, 4, 1, 4, 0, 2, 6, 7, 2, 7, 3 };
        foreach (var block in Blocks)
        {
            int first = vertices.Count;
            for (int corner = 0; corner < 8; corner++)
            {
                var offset = new Vector3((corner & 1) == 0 ? -.5f : .5f, (corner & 2) == 0 ? -.5f : .5f, (corner & 4) == 0 ? -.5f : .5f);
                vertices.Add(block.Center + Vector3.Scale(offset, block.Size));
                weights.Add(new BoneWeight { boneIndex0 = index[block.Bone], weight0 = 1f });
            }
            foreach (var corner in faces) triangles[block.Material].Add(first + corner);
        }
        var bindposes = new Matrix4x4[bones.Length];
        for (int i = 0; i < bones.Length; i++) bindposes[i] = bones[i].worldToLocalMatrix * body.localToWorldMatrix;
        var result = new Mesh
        {
            name = "Godzilla1954 placeholder body",
            vertices = vertices.ToArray(),
            boneWeights = weights.ToArray(),
            bindposes = bindposes,
            subMeshCount = 2,
            hideFlags = HideFlags.DontSave
        };
        result.SetTriangles(triangles[0].ToArray(), 0);
        result.SetTriangles(triangles[1].ToArray(), 1);
        result.RecalculateNormals();
        result.RecalculateBounds();
        return result;
    }

    /// <summary>
    /// A heavy two-step walk in place. The right leg swings from 0 to 5 and lands at 5, the left
    /// swings from 5 to 10 and lands at 10 (= 0), matching ShodaiCreature's footfalls (left on even
    /// steps). The stance leg slides back from -16° to +16°, the pelvis dips at each landing and
    /// sways over the stance foot, and the tail swings a little. Keys every 0.25 s, linear between.
    /// </summary>
    private static AnimationClip BuildWalk(Dictionary<string, string> paths)
    {
        var clip = new AnimationClip { name = WalkClip, legacy = true, frameRate = 30f, wrapMode = WrapMode.Loop, hideFlags = HideFlags.DontSave };
        const int keys = 41;
        // Root sits at the model origin, so the pelvis's local rest position is its model position.
        var rest = RestPosition("Pelvis");
        var position = new Keyframe[3][];
        for (int axis = 0; axis < 3; axis++) position[axis] = new Keyframe[keys];
        var rotations = new Dictionary<string, Quaternion[]>();
        foreach (var side in new[] { ".L", ".R" })
            foreach (var part in new[] { "Thigh", "Shin", "Foot" })
                rotations.Add(part + side, new Quaternion[keys]);
        for (int i = 0; i < 10; i++) rotations.Add("Tail." + i.ToString("00"), new Quaternion[keys]);
        for (int k = 0; k < keys; k++)
        {
            float time = k * WalkLength / (keys - 1);
            float strike = Mathf.Cos(Mathf.PI * time / StepSeconds);
            var pelvis = rest + new Vector3(-.08f * Mathf.Sin(2f * Mathf.PI * time / WalkLength), -.07f * strike * strike, 0);
            for (int axis = 0; axis < 3; axis++) position[axis][k] = new Keyframe(time, pelvis[axis]);
            foreach (var (side, offset) in new[] { (".R", 0f), (".L", StepSeconds) })
            {
                float local = Mathf.Repeat(time - offset, WalkLength);
                float thigh, shin = 0f;
                if (local < StepSeconds)
                {
                    // Swing: the foot leaves the ground at 10% of the step and lands at 90%.
                    float swing = Mathf.InverseLerp(.1f, .9f, local / StepSeconds);
                    float lift = Mathf.Sin(Mathf.PI * swing);
                    thigh = Mathf.Lerp(Stride, -Stride, Mathf.SmoothStep(0f, 1f, swing)) - 16f * lift;
                    shin = 32f * lift;
                }
                else thigh = Mathf.Lerp(-Stride, Stride, (local - StepSeconds) / StepSeconds);
                rotations["Thigh" + side][k] = Quaternion.AngleAxis(thigh, Vector3.right);
                rotations["Shin" + side][k] = Quaternion.AngleAxis(shin, Vector3.right);
                // The foot stays level with the ground.
                rotations["Foot" + side][k] = Quaternion.AngleAxis(-(thigh + shin), Vector3.right);
            }
            for (int i = 0; i < 10; i++)
                rotations["Tail." + i.ToString("00")][k] = Quaternion.AngleAxis(
                    2.5f * (1f + .15f * i) * Mathf.Sin(2f * Mathf.PI * time / WalkLength - .35f * i), Vector3.up);
        }
        string[] positionNames = { "localPosition.x", "localPosition.y", "localPosition.z" };
        for (int axis = 0; axis < 3; axis++) clip.SetCurve(paths["Pelvis"], typeof(Transform), positionNames[axis], Linear(position[axis]));
        string[] rotationNames = { "localRotation.x", "localRotation.y", "localRotation.z", "localRotation.w" };
        foreach (var entry in rotations)
            for (int component = 0; component < 4; component++)
            {
                var curve = new Keyframe[keys];
                for (int k = 0; k < keys; k++) curve[k] = new Keyframe(k * WalkLength / (keys - 1), entry.Value[k][component]);
                clip.SetCurve(paths[entry.Key], typeof(Transform), rotationNames[component], Linear(curve));
            }
        clip.EnsureQuaternionContinuity();
        return clip;
    }

    /// <summary>
    /// Tangents are the slopes to the neighbouring keys, so the curve runs straight between keys.
    /// </summary>
    private static AnimationCurve Linear(Keyframe[] keys)
    {
        for (int k = 0; k < keys.Length; k++)
        {
            var key = keys[k];
            key.inTangent = k > 0 ? (key.value - keys[k - 1].value) / (key.time - keys[k - 1].time) : 0f;
            key.outTangent = k + 1 < keys.Length ? (keys[k + 1].value - key.value) / (keys[k + 1].time - key.time) : 0f;
            keys[k] = key;
        }
        return new AnimationCurve(keys);
    }
}
