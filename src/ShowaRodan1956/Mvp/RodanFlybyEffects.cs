/*
 * Drives the flight visual effects for a single unit and works as two systems. The first is pooled
 * particle systems that only emit through Emit. The second is a fixed ring of reusable mesh arcs
 * that Update ages and redraws every frame. Initialize must run first: until it does, Update
 * returns at once, and it also builds the static materials that the later Begin methods reuse.
 * External calls such as Impact, SupersonicPressure, GaleDownstroke, HeatwavePulse and LavaImpact
 * start one-shot bursts. Update runs the continuous wakes, awakening heat and lava flight. Every
 * emission draws down a per-unit and a global per-frame particle allowance shared through the
 * static instance list.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Audio;
using Landfall.TABS;
using ShowaRodan1956.Motion;

namespace ShowaRodan1956.Mvp
{
    // Wing airflow, pressure arcs, dust, embers and heat effects share a
    // particle budget per unit and a global budget across all units.
    public sealed class RodanFlybyEffects : MonoBehaviour
    {
        /// <summary>
        /// Ceiling on live particles summed over this unit's vapor, dust, ember, ash and heatwave
        /// systems, as reported by LiveParticles.
        /// </summary>
        public const int PerUnitBudget = 128;
        /// <summary>
        /// Ceiling on live particles across every registered instance. Budget subtracts the sum of
        /// each instance's LiveParticles from it once per frame.
        /// </summary>
        public const int GlobalBudget = 512;
        private static readonly int EmissionMap = Shader.PropertyToID("_EmissionMap");
        private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// Wing membrane renderers whose shared material was swapped for a warm copy. EndAwakening
        /// uses it to restore the originals and destroy the copies.
        /// </summary>
        private readonly List<HeatedWing> heatedWings = new List<HeatedWing>(2);
        private ParticleSystem embers;
        private ParticleSystem ash;
        private Transform hotChest, hotLeftWing, hotRightWing;
        private RodanHeatHaze heat;
        /// <summary>
        /// sparkCredit builds up fractional ember emission between frames. nextAsh and nextScuff
        /// are Time.time deadlines that pace the ash trail and the ground scuffs.
        /// </summary>
        private float sparkCredit, nextAsh, nextScuff;
        private int emberSequence;
        /// <summary>
        /// Pairs a renderer with the material it had before warming and the copy that replaced it,
        /// so the swap can be undone only if nothing else changed it meanwhile.
        /// </summary>
        private sealed class HeatedWing { public SkinnedMeshRenderer Renderer; public Material Original, Warm; }
        /// <summary>
        /// Every initialized instance, read by Budget to total live particles for the global cap.
        /// OnDestroy removes entries.
        /// </summary>
        private static readonly List<RodanFlybyEffects> instances = new List<RodanFlybyEffects>();
        /// <summary>
        /// The shared materials and texture are static and built once by Materials. A null soft
        /// material means they have not been created yet.
        /// </summary>
        private static Material soft;
        private static Material pressure;
        private static Material wakeMaterial;
        private static Material galeCloud;
        private static Material sonicMaterial;
        private static Texture2D texture;
        /// <summary>
        /// budgetFrame records the frame in which globalRemaining was last recomputed. Starting at
        /// -1 forces a recompute on the first call.
        /// </summary>
        private static int budgetFrame = -1, globalRemaining;
        /// <summary>
        /// Unscaled time until which the cached ScreenShake array is reused instead of searched for
        /// again.
        /// </summary>
        private static float camerasUntil;
        /// <summary>
        /// Reflects the ScreenShake field dropOffCurve, whatever its access level. Shake skips any
        /// camera where this field or its value is null.
        /// </summary>
        private static readonly FieldInfo shakeCurve =
            typeof(ScreenShake).GetField("dropOffCurve",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        private static ScreenShake[] cameras = new ScreenShake[0];
        /// <summary>
        /// One reusable ribbon mesh: 49 segments, each with an inner and an outer vertex, drawn in
        /// object space around the arc's transform. The flags choose which animation and lifetime
        /// Update applies.
        /// </summary>
        private sealed class Pulse
        {
            public GameObject Object;
            public Mesh Mesh;
            public MeshRenderer Renderer;
            public bool Hit, Supersonic, Outer, Gale, Lava, HotWind;
            public int ShockLayer;
            public float Width, Angle, Slope, Floor;
            /// <summary>
            /// The 98 vertices are 49 segments times 2 edges. Vertex index segment*2+edge matches
            /// the UVs and triangles built in Initialize.
            /// </summary>
            public Vector3[] Vertices = new Vector3[98];
            public Color[] Colors = new Color[98];
            /// <summary>
            /// A negative Age marks the arc as free or hidden. Arc sets it to 0 and Update advances
            /// it until it reaches the kind's lifetime.
            /// </summary>
            public float Age = -1f;
        }
        /// <summary>
        /// Frame stamp and remaining allowance for this unit's own cap, recomputed once per frame
        /// by Budget.
        /// </summary>
        private int localRemaining, localBudgetFrame = -1;
        private RodanCombat combat;
        private ParticleSystem vapor, dust;
        /// <summary>
        /// credit builds up fractional flyby wake emission. lastImpact and lastPulse start at -10
        /// so the first impact and the first flyby arc are never throttled.
        /// </summary>
        private float credit, lastImpact = -10f, lastPulse = -10f;
        private int nextPulse, sequence;
        private ParticleSystemRenderer vaporRenderer, dustRenderer;
        /// <summary>
        /// Seven arcs reused in rotation by Arc. When more are requested, the oldest is overwritten
        /// even if it is still animating.
        /// </summary>
        private readonly Pulse[] pulses = new Pulse[7];
        private bool stretched, galeCloudEnabled;
        private float sonicCredit, nextDust, nextGaleFog;
        private AudioSource downstrokeAudio;
        private readonly TrailRenderer[] trails = new TrailRenderer[2];
        private readonly Transform[] tips = new Transform[2];
        private int wakeIndex;
        private ParticleSystem heatwaveSmoke;
        private RodanHeatHaze heatwaveHaze;
        private float lavaCredit;
        private int lavaSequence;
        private Vector3 plumeOrigin, plumeHeading;
        private float nextPlume;
        private int plumeSteps;
        /// <summary>
        /// Counts only the awakening ember and ash systems. Both stay null until BeginAwakening
        /// first runs.
        /// </summary>
        public int AwakeningParticles => (embers != null ? embers.particleCount : 0)
            + (ash != null ? ash.particleCount : 0);
        public int AwakeningEmbers { get; private set; }
        public int AwakeningAsh { get; private set; }
        public int AwakeningHeatDraws { get { return heat == null ? 0 : heat.Draws; } }
        public float WingHeat { get; private set; }

        /// <summary>
        /// Warms the wing membranes, creates the ember and ash systems on first use, and attaches a
        /// heat haze to the chest. combat must already be set by Initialize, because the rig is
        /// reached through it.
        /// </summary>
        internal void BeginAwakening()
        {
            var rig = combat.Motor.Player.Rig;
            hotChest = rig.Bone("Chest"); hotLeftWing = rig.Bone("WingForearm.L"); hotRightWing = rig.Bone("WingForearm.R");
            foreach (var renderer in rig.Renderers)
            {
                // Only renderers whose names start with the membrane prefix and whose material
                // supports an emission colour are swapped. Other renderers keep their materials.
                if (!renderer.name.StartsWith("Wing membrane", StringComparison.Ordinal)) continue;
                var original = renderer.sharedMaterial;
                if (original == null || !original.HasProperty(EmissionColor)) continue;
                // A per-renderer copy is made so tinting does not change the original shared
                // material, which other units may also use.
                var warm = new Material(original) { name = "Rodan temporary wing reflection" };
                warm.SetTexture(EmissionMap, original.mainTexture != null
                    ? original.mainTexture : Texture2D.whiteTexture);
                warm.EnableKeyword("_EMISSION");
                renderer.sharedMaterial = warm;
                heatedWings.Add(new HeatedWing { Renderer = renderer, Original = original, Warm = warm });
            }
            // The ember and ash systems outlive each awakening. EndAwakening stops and clears them
            // but keeps them, so later awakenings and lava flights reuse them.
            if (embers == null)
            {
                embers = Particles("Rodan drifting volcanic embers", 64, .30f);
                var particles = embers.GetComponent<ParticleSystemRenderer>();
                particles.renderMode = ParticleSystemRenderMode.Stretch;
                particles.lengthScale = 1.5f; particles.velocityScale = .035f;
                ash = Particles("Rodan volcanic ash and dust", 25, 0f);
                ash.GetComponent<ParticleSystemRenderer>().sharedMaterial = galeCloud;
            }
            embers.Play(); ash.Play();
            // An opening credit of 18 lets the first Update emit up to its 12-per-frame cap at
            // once, and the ash and scuff timers fire immediately.
            sparkCredit = 18f; nextAsh = nextScuff = Time.time;
            SetWingHeat(.23f);
            // Attached after SetWingHeat, so the haze strength is set only by later SetWingHeat
            // calls from UpdateAwakening.
            heat = RodanHeatHaze.Attach(hotChest, transform, soft.shader);
        }
        /// <summary>
        /// Tops up the pending ember credit to at least 14 without lowering a larger balance.
        /// </summary>
        internal void RefreshAwakening() { sparkCredit = Mathf.Max(sparkCredit, 14f); }
        /// <summary>
        /// Tints each warm wing copy from its original colour toward a red-orange, and sets
        /// emission proportional to strength. At strength 0 the colour equals the original and
        /// emission is black.
        /// </summary>
        private void SetWingHeat(float strength)
        {
            WingHeat = strength;
            foreach (var wing in heatedWings)
            {
                // Lerp factors above 1 extrapolate. If strength goes past 1, the tint moves beyond
                // the target colour.
                wing.Warm.color = wing.Original.color * Color.Lerp(Color.white,
                    new Color(1.08f, .73f, .66f), strength);
                wing.Warm.SetColor(EmissionColor, new Color(.76f, .042f, .02f) * strength);
            }
            if (heat != null) heat.Strength = strength;
        }
        /// <summary>
        /// Runs each frame while the awakening is active. It computes a heat envelope, sets wing
        /// heat, then emits embers near the wings, a swaying ash trail, and ground scuffs when
        /// flying low.
        /// </summary>
        private void UpdateAwakening(float dt)
        {
            if (embers == null || ash == null) return;
            var awakening = combat.Awakening; float time = Time.time; float age = time - awakening.StartedAt;
            // Fades from 1 to 0 over the last four seconds before EndsAt. Before that, the clamp
            // holds it at 1.
            float outro = Mathf.SmoothStep(0, 1, Mathf.Clamp01((awakening.EndsAt - time) / 4f));
            // Ramps in over 0.55 s, then decays exponentially. At age 0.55 it is exp(-0.264),
            // about 0.77, so heat reaches about (0.29+0.62)=0.91 times breath.
            float origin = Mathf.Clamp01(age / .55f) * Mathf.Exp(-age * .48f);
            // A slight two-frequency flicker that stays between 0.86 and 1.0.
            float breath = .93f + .05f * Mathf.Sin(age * 3.1f) + .02f * Mathf.Sin(age * 6.7f);
            SetWingHeat((.29f + .81f * origin) * breath * outro);
            // During a lava dive that suppresses ambient heat, ember credit is dropped and nothing
            // more is emitted. Wing heat has already been updated.
            if (combat.LavaDive != null && combat.LavaDive.SuppressAmbientHeat)
            {
                sparkCredit = 0; return;
            }
            var motor = combat.Motor; Vector3 tailwind = motor.Body.velocity;
            // The emission rate is 43 to 79 particles per second scaled by outro. Only the whole
            // part is spent, with at most 12 per frame, and the remainder carries over.
            sparkCredit += dt * (43 + 36 * origin) * outro;
            int count = Mathf.Min(12, (int)sparkCredit); sparkCredit -= count;
            for (int i = 0; i < count; i++)
            {
                // Multiplying the running index by the golden angle in radians spreads successive
                // drift directions evenly around the circle without repeating soon.
                int order = emberSequence++; float angle = order * 2.399963f;
                // Indices 0 and 1 of every five go to the left wing and 2 to 4 to the right. Index
                // 4 attaches near the chest (0.16), the rest far out along the wing. For example,
                // order 7 gives side 2, the right wing, at 0.66.
                int side = order % 5;
                var wingRoot = side < 2 ? hotLeftWing : hotRightWing;
                // The modulo terms on the order index vary offset, speed, size, lifetime and
                // colour without random numbers, so the pattern repeats only after long cycles.
                float attach = side < 4 ? .66f + (order % 7) * .045f : .16f;
                Vector3 position = Vector3.Lerp(hotChest.position, wingRoot.position, attach);
                Vector3 drift = transform.right * Mathf.Sin(angle) + Vector3.up * Mathf.Cos(angle);
                position += drift * (5 + order % 12) + transform.forward * (6 + ((order % 9) - 4) * 2);
                Vector3 velocity = tailwind * (.63f + (order % 6) * .035f) + drift * (3 + order % 6)
                    + Vector3.up * 5 - transform.forward * (5 + order % 8);
                Color heated = Color.Lerp(new Color(.94f, .23f, .055f, 1), new Color(1, .82f, .42f, .97f),
                    (order % 11) / 10f);
                if (Emit(embers, position, velocity, .8f + (order % 8) * .145f,
                    .49f + (order % 9) * .095f, heated))
                    AwakeningEmbers++;
            }
            // Ash emission stops once the outro envelope falls to 0.22 or below. The emission
            // interval is 0.25 s and the trail sways sideways up to 19 units.
            if (outro > .22f && time >= nextAsh)
            {
                nextAsh = time + .25f; float phase = time * 3.7f;
                var position = hotChest.position - transform.forward * 10
                    + transform.right * (Mathf.Sin(phase) * 19);
                var velocity = tailwind * .55f + Vector3.up * 4 - transform.forward * 9;
                if (Emit(ash, position, velocity, 9 + 5 * origin, 1.75f,
                    new Color(.46f, .4f, .36f, .34f * outro))) AwakeningAsh++;
            }
            // Ground scuffs need a known ground height and the body within 40 units of it. Each
            // side probes the ground itself and is skipped if that probe fails.
            if (outro > .22f && time >= nextScuff && motor.GroundAvailable
                && motor.Body.position.y - motor.GroundHeight < 40)
            {
                nextScuff = time + .29f;
                for (int side = -1; side <= 1; side += 2)
                {
                    var origin2 = motor.Body.position + transform.right
                        * (side * (12 + Mathf.Sin(age * 4) * 5)) - transform.forward * 7;
                    if (!motor.TryGroundHeight(origin2, out float ground)) continue;
                    origin2.y = ground + 1;
                    var velocity2 = transform.right * (side * 7) - transform.forward * 6
                        + Vector3.up * 3;
                    if (Emit(ash, origin2, velocity2, 12 + 4 * origin, 1.85f,
                        new Color(.49f, .4f, .31f, .48f * outro))) AwakeningAsh++;
                }
            }
        }
        /// <summary>
        /// Disposes the chest haze, restores each original wing material only where the warm copy
        /// is still assigned, destroys the copies, and stops the ember and ash systems while
        /// keeping them alive.
        /// </summary>
        internal void EndAwakening()
        {
            if (heat != null) heat.Dispose(); heat = null;
            foreach (var wing in heatedWings)
            {
                // The check avoids overwriting a material that something else assigned while the
                // awakening ran. The warm copy is destroyed either way.
                if (wing.Renderer != null && wing.Renderer.sharedMaterial == wing.Warm)
                    wing.Renderer.sharedMaterial = wing.Original;
                if (wing.Warm != null) Destroy(wing.Warm);
            }
            heatedWings.Clear();
            if (embers != null) embers.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (ash != null) ash.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            WingHeat = 0;
        }
        public int ImpactBursts { get; private set; }
        public int WakeParticles { get; private set; }
        public int ShakeCalls { get; private set; }
        public int SonicBursts { get; private set; }
        public int SonicDustParticles { get; private set; }
        public int SonicWakeParticles { get; private set; }
        public int GaleBursts { get; private set; }
        public int GaleDustParticles { get; private set; }
        public int GaleFogParticles { get; private set; }
        public int GaleAudioPlays { get; private set; }
        public AudioSource GaleAudioSource => downstrokeAudio;
        public int ActiveArcs
        {
            get { int result = 0; foreach (var pulse in pulses) if (pulse != null && pulse.Age >= 0) result++; return result; }
        }
        /// <summary>
        /// The total used by Budget for both caps. It includes awakening and heatwave particles, so
        /// those effects compete with the flyby and burst systems.
        /// </summary>
        public int LiveParticles => (vapor != null ? vapor.particleCount : 0)
            + (dust != null ? dust.particleCount : 0) + AwakeningParticles + HeatwaveParticles;

        /// <summary>
        /// Builds, once per process, the shared textures and the materials that use
        /// Sprites/Default: soft and pressure share a radial falloff, and the ribbon,
        /// compression-front and turbulent-dust textures feed their own materials.
        /// </summary>
        private static void Materials()
        {
            if (soft != null) return;
            texture = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            { name = "Rodan shared soft air and dust" };
            var pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                float nx = (x - 31.5f) / 31.5f, ny = (y - 31.5f) / 31.5f;
                // The radial falloff reaches 1 at the centre and 0 at the inscribed circle.
                // Squaring it and scaling by 0.72 gives the centre alpha of 0.72 and a soft edge.
                float falloff = Mathf.Clamp01(1 - nx * nx - ny * ny);
                pixels[y * 64 + x] = new Color(1, 1, 1, falloff * falloff * .72f);
            }
            texture.SetPixels(pixels); texture.Apply(false, true);
            // Throws if the shader cannot be found. Because soft is then still null, the next call
            // tries again.
            var shader = Shader.Find("Sprites/Default") ?? throw new InvalidOperationException(
                "Native soft particle shader unavailable");
            soft = new Material(shader) { name = "Rodan shared vapor", mainTexture = texture };
            pressure = new Material(shader) { name = "Rodan shared air pressure", mainTexture = texture };
            var trail = new Texture2D(16, 32, TextureFormat.RGBA32, false)
            { name = "Rodan shared lateral wake falloff", wrapMode = TextureWrapMode.Clamp };
            var trailPixels = new Color[16 * 32];
            for (int y = 0; y < 32; y++) for (int x = 0; x < 16; x++)
            {
                // The alpha is sin² along the length, so the ribbon fades to zero at both ends. A
                // small diagonal ripple across the width breaks up banding.
                float longitudinal = Mathf.Sin(Mathf.PI * y / 31f);
                trailPixels[y * 16 + x] = new Color(1, 1, 1, longitudinal * longitudinal
                    * (.58f + .13f * Mathf.Sin(x * 2.2f + y * .5f)));
            }
            trail.SetPixels(trailPixels); trail.Apply(false, true);
            wakeMaterial = new Material(shader) { name = "Rodan shared airflow ribbon",
                mainTexture = trail };
            var front = new Texture2D(4, 48, TextureFormat.RGBA32, false)
            { name = "Rodan compression-front density", wrapMode = TextureWrapMode.Clamp };
            var frontPixels = new Color[4 * 48];
            for (int y = 0; y < 48; y++)
            {
                float longitudinal = y / 47f;
                float taper = Mathf.Sin(Mathf.PI * longitudinal);
                // A Gaussian crest centred 71% along the texture, width 0.13, gives a bright
                // high-pressure band. The sine taper fades both ends.
                float highPressureCrest = Mathf.Exp(-Mathf.Pow((longitudinal - .71f) / .13f, 2));
                for (int x = 0; x < 4; x++)
                    frontPixels[y * 4 + x] = new Color(1, 1, 1, taper * (.35f + .65f * highPressureCrest));
            }
            front.SetPixels(frontPixels); front.Apply(false, true);
            sonicMaterial = new Material(shader) { name = "Rodan Mach pressure fronts",
                mainTexture = front };
            var turbulence = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            { name = "Rodan turbulent gale dust", wrapMode = TextureWrapMode.Clamp };
            var grain = new Color[4096];
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                float nx = (x - 31.5f) / 31.5f, ny = (y - 31.5f) / 31.5f;
                float falloff = Mathf.Clamp01(1 - nx * nx - ny * ny);
                // The swirl term is roughly 0.54 to 1.0. It tints each pixel's brightness between
                // about 0.92 and 1 and scales its alpha, which also falls off with radial distance
                // to the power 1.5.
                float swirl = .77f + .13f * Mathf.Sin(nx * 12 + Mathf.Sin(ny * 9))
                    + .10f * Mathf.Cos(ny * 17 + nx * 11);
                grain[y * 64 + x] = new Color(swirl * .18f + .82f, swirl * .18f + .82f,
                    swirl * .18f + .82f, Mathf.Pow(falloff, 1.5f) * swirl);
            }
            turbulence.SetPixels(grain); turbulence.Apply(false, true);
            galeCloud = new Material(shader) { name = "Rodan shared wind and dust billows",
                mainTexture = turbulence };
        }
        /// <summary>
        /// Stores the owning combat, makes sure shared materials exist, registers this instance for
        /// the global budget, creates the vapor and dust systems, looks up the wingtip bones, and
        /// pre-builds the seven hidden arc meshes.
        /// </summary>
        public void Initialize(RodanCombat owner)
        {
            combat = owner; Materials(); instances.Add(this);
            vapor = Particles("Rodan wingtip slipstream", 80, 0);
            dust = Particles("Rodan near-ground flyby dust", 48, .25f);
            vaporRenderer = vapor.GetComponent<ParticleSystemRenderer>();
            dustRenderer = dust.GetComponent<ParticleSystemRenderer>();
            tips[0] = combat.Motor.Player.Rig.Bone("WingTip.L");
            tips[1] = combat.Motor.Player.Rig.Bone("WingTip.R");
            // Each arc gets its own GameObject and mesh. Only the vertex and colour arrays change
            // later, so UVs and triangles are set just once here.
            for (int index = 0; index < pulses.Length; index++)
            {
                var pulse = new Pulse
                {
                    Object = new GameObject($"Rodan reusable pressure arc {index}"),
                    Mesh = new Mesh(),
                };
                pulse.Mesh.MarkDynamic();
                pulse.Object.AddComponent<MeshFilter>().sharedMesh = pulse.Mesh;
                pulse.Renderer = pulse.Object.AddComponent<MeshRenderer>();
                pulse.Renderer.sharedMaterial = pressure;
                pulse.Renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                pulse.Renderer.receiveShadows = false;
                var uvs = new Vector2[98];
                var triangles = new int[288];
                // U runs 0 to 1 along the 49 segments, and V is 0 on the inner edge and 1 on the
                // outer.
                for (int segment = 0; segment <= 48; segment++)
                    for (int edge = 0; edge < 2; edge++)
                    {
                        int i = segment * 2 + edge;
                        uvs[i] = new Vector2(segment / 48f, edge);
                        // Each of the 48 segment gaps gets two triangles joining vertices i, i+1,
                        // i+2 and i+3, filling 48*6=288 indices.
                        if (segment < 48 && edge == 0)
                        {
                            int t = segment * 6;
                            triangles[t] = i; triangles[t + 1] = i + 2; triangles[t + 2] = i + 1;
                            triangles[t + 3] = i + 1; triangles[t + 4] = i + 2; triangles[t + 5] = i + 3;
                        }
                    }
                pulse.Mesh.vertices = pulse.Vertices; pulse.Mesh.uv = uvs;
                pulse.Mesh.colors = pulse.Colors; pulse.Mesh.triangles = triangles;
                pulse.Object.SetActive(false); pulses[index] = pulse;
            }
        }
        /// <summary>
        /// Creates a child particle system that never emits on its own: emission and shape are off
        /// and startSpeed is 0. Particles appear only through Emit, in world space, capped at the
        /// given count.
        /// </summary>
        private ParticleSystem Particles(string name, int budget, float gravity)
        {
            var shell = new GameObject(name); shell.transform.SetParent(transform, false);
            var ps = shell.AddComponent<ParticleSystem>(); ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main; main.playOnAwake = false; main.loop = true;
            main.simulationSpace = ParticleSystemSimulationSpace.World; main.maxParticles = budget;
            // Gravity modifier 0 makes particles drift only by their launch velocity. Dust and
            // embers use small positive values so they sink.
            main.startSpeed = 0; main.gravityModifier = gravity;
            var emission = ps.emission; emission.enabled = false;
            var shape = ps.shape; shape.enabled = false;
            var fade = ps.colorOverLifetime; fade.enabled = true;
            var gradient = new Gradient();
            // Alpha fades in to 0.7 by 12% of a particle's life, then out to 0. This is multiplied
            // with each particle's own start colour.
            gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(.7f, .12f), new GradientAlphaKey(0, 1) });
            fade.color = gradient;
            var render = shell.GetComponent<ParticleSystemRenderer>();
            render.sharedMaterial = soft;
            render.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Caps each particle on screen at 12% of the viewport, however large its start size.
            render.receiveShadows = false; render.maxParticleSize = .12f;
            ps.Play(); return ps;
        }
        /// <summary>
        /// Returns how many more particles may be emitted this frame, as the smaller of the global
        /// and per-unit remainders. Each remainder is recomputed from live counts on the first call
        /// of a new frame and then only decreased by Emit.
        /// </summary>
        private int Budget()
        {
            int frame = Time.frameCount;
            if (frame != budgetFrame)
            {
                int live = 0;
                foreach (var item in instances) if (item != null) live += item.LiveParticles;
                globalRemaining = Mathf.Max(0, GlobalBudget - live);
                budgetFrame = frame;
            }
            // The per-unit remainder has its own frame stamp, because the global stamp is shared
            // and may already be current when this instance first calls.
            if (frame != localBudgetFrame)
            {
                localRemaining = Mathf.Max(0, PerUnitBudget - LiveParticles);
                localBudgetFrame = frame;
            }
            // Both values are clamped at 0 when recomputed. With 500 live globally and 100 live
            // here, this returns min(28, 12)=12.
            return Mathf.Min(localRemaining, globalRemaining);
        }
        /// <summary>
        /// Emits one particle with the given position, velocity, size, lifetime and colour. It
        /// returns false, emitting nothing, when the frame budget is used up or the system is at
        /// its own maxParticles.
        /// </summary>
        private bool Emit(ParticleSystem ps, Vector3 p, Vector3 v,
            float size, float life, Color color)
        {
            if (Budget() < 1 || ps.particleCount >= ps.main.maxParticles) return false;
            var particle = new ParticleSystem.EmitParams
            { position = p, velocity = v, startSize = size, startLifetime = life, startColor = color };
            ps.Emit(particle, 1); localRemaining--; globalRemaining--; return true;
        }
        /// <summary>
        /// Takes the next pooled arc in rotation, resets it to a plain arc with the pressure
        /// material, places it at point facing forward, and shows it. Callers then set the kind
        /// flags and dimensions.
        /// </summary>
        private Pulse Arc(Vector3 point, Vector3 forward, bool hit)
        {
            var pulse = pulses[nextPulse++ % pulses.Length]; pulse.Age = 0; pulse.Hit = hit;
            pulse.Supersonic = false; pulse.Gale = false; pulse.Lava = false; pulse.HotWind = false;
            pulse.Renderer.sharedMaterial = pressure;
            pulse.Object.transform.SetPositionAndRotation(point,
                Quaternion.LookRotation(forward.normalized, Vector3.up));
            pulse.Object.SetActive(true); return pulse;
        }
        /// <summary>
        /// Ignored until Initialize has run, and at most once per 0.18 s. It adds a hit arc, a dust
        /// ring when near the ground, and camera shake.
        /// </summary>
        public void Impact(Vector3 position)
        {
            if (combat == null || Time.time - lastImpact < .18f) return;
            lastImpact = Time.time; ImpactBursts++;
            var motor = combat.Motor; var forward = transform.forward;
            Arc(position, forward, true);
            // Dust is raised only if the impact point is less than 30 units above the motor's
            // ground height. The 24 puffs fan out by the golden angle and are placed just above
            // the ground.
            if (position.y - motor.GroundHeight < 30)
                for (int i = 0; i < 24; i++)
                {
                    float bearing = i * 2.399963f; var radial = new Vector3(Mathf.Cos(bearing), 0, Mathf.Sin(bearing));
                    Emit(dust, new Vector3(position.x, motor.GroundHeight + .5f, position.z) + radial * 2,
                        radial * (6 + i % 9) + forward * 14 + Vector3.up * (3 + i % 5), 4 + i % 6,
                        1 + (i % 5) * .1f, new Color(.48f, .43f, .35f, .45f));
                }
            // Shake reaches cameras within 420 units. A camera 210 units away gets half of 0.55.
            Shake(position, forward, 420, .55f);
        }
        /// <summary>
        /// Pushes each usable ScreenShake camera opposite the travel direction, with linear falloff
        /// from strength at the origin to 0 at range.
        /// </summary>
        private void Shake(Vector3 position, Vector3 forward, float range, float strength)
        {
            // FindObjectsOfType is costly, so the camera list is refreshed at most every 0.65 s of
            // unscaled time and shared by all instances.
            if (Time.unscaledTime >= camerasUntil) { cameras = FindObjectsOfType<ScreenShake>(); camerasUntil = Time.unscaledTime + .65f; }
            foreach (var camera in cameras)
            {
                // Cameras without a parent, or whose drop-off curve is missing, are skipped.
                if (camera == null || !camera.enabled || camera.transform.parent == null
                    || shakeCurve == null || shakeCurve.GetValue(camera) == null) continue;
                float amount = Mathf.Clamp01(
                    1 - Vector3.Distance(camera.transform.position, position) / range) * strength;
                if (amount <= 0) continue;
                camera.AddForce(-forward * amount, position); ShakeCalls++;
            }
        }
        /// <summary>
        /// Plays the supersonic sound and fires a burst: three layered shock arcs, a ring of 26
        /// vapor jets, ground dust in three lanes, and strong camera shake.
        /// </summary>
        public void SupersonicPressure(Vector3 position, Vector3 forward, float radius, float speed)
        {
            SonicBursts++;
            combat.AttackAudio.Play(RodanSound.Supersonic);
            for (int layer = 0; layer < 3; layer++)
            {
                // Each layer starts 15 units further behind the origin. Layers 0, 1 and 2 also
                // differ in width, thickness and lifetime in the arc animation.
                var pulse = Arc(position - forward * (layer * 15), forward, true);
                pulse.Supersonic = true; pulse.ShockLayer = layer;
                pulse.Renderer.sharedMaterial = sonicMaterial;
                pulse.Width = radius; AnimateSupersonicArc(pulse, 0);
            }
            var right = Vector3.Cross(Vector3.up, forward);
            for (int i = 0; i < 26; i++)
            {
                float bearing = i * 2.399963f;
                var radial = right * Mathf.Cos(bearing) + Vector3.up * Mathf.Sin(bearing);
                // Jets start between 22% and 53% of radius from the centre on a ring across the
                // travel direction. They blow outward and backward faster as speed rises.
                float along = radius * (.22f + .052f * (i % 7));
                var point = position + radial * along - forward * ((i % 5) * 5);
                var velocity = radial * (24 + i % 9 * 4) - forward * (18 + speed * .14f);
                if (Emit(vapor, point, velocity, 8 + i % 6 * 2.6f, .5f + i % 4 * .13f,
                    new Color(.89f, .91f, .9f, .72f))) SonicWakeParticles++;
            }
            // The burst uses 48 dust particles, split 16 per lane. Setting nextDust delays the
            // continuous pressure-pass dust by 0.095 s so it does not stack on this burst.
            RaiseDust(position, forward, radius, speed, 48); nextDust = Time.time + .095f;
            Shake(position, forward, 480, 1.02f);
        }
        /// <summary>
        /// Starts a gale downstroke: an inner and an outer fan arc, dust clouds where the wind
        /// meets the ground, and optionally the downstroke sound, attached to chest on first use.
        /// </summary>
        public void GaleDownstroke(Vector3 origin, Vector3 heading,
            float halfAngle, float slope, Transform chest, bool sound)
        {
            GaleBursts++;
            for (int layer = 0; layer < 2; layer++)
            {
                var pulse = Arc(origin, heading, false); pulse.Gale = true;
                pulse.Outer = layer == 1; pulse.Angle = halfAngle * Mathf.Deg2Rad;
                // Floor is the ground height relative to the arc origin. AnimateGaleArc keeps the
                // ribbon's lower edge above it.
                pulse.Slope = slope; pulse.Floor = combat.Motor.GroundHeight - origin.y;
                AnimateGaleArc(pulse, 0);
            }
            RaiseGaleDust(origin, heading, halfAngle, slope);
            if (!sound || !RodanAttackSoundBank.Enabled) return;
            // The audio source is created lazily once and reused. It takes the roar source's mixer
            // group when one exists, otherwise it uses no group.
            if (downstrokeAudio == null)
            {
                var roar = combat.GetComponent<RodanRoarAudio>();
                AudioMixerGroup mixer = roar != null && roar.Source != null
                    ? roar.Source.outputAudioMixerGroup : null;
                downstrokeAudio = RodanGaleAudio.Attach(chest, mixer);
            }
            // Pitch cycles through five steps from 0.92 to 1.02 with the burst count, so repeated
            // downstrokes do not sound identical.
            downstrokeAudio.pitch = .92f + .025f * (GaleBursts % 5); downstrokeAudio.Play();
            GaleAudioPlays++;
        }
        /// <summary>
        /// Sends five beams fanned at -0.72 to +0.72 of halfAngle and probes two distances along
        /// each. Where the sloped wind line meets reachable ground, it puffs a row of five dust
        /// clouds.
        /// </summary>
        private void RaiseGaleDust(Vector3 origin, Vector3 heading, float halfAngle, float slope)
        {
            for (int beam = -2; beam <= 2; beam++)
            {
                // The beam angle is in degrees, since halfAngle reaches here still in degrees.
                var direction = Quaternion.AngleAxis(beam * halfAngle * .36f, Vector3.up) * heading;
                var lateral = Vector3.Cross(Vector3.up, direction);
                for (int row = 0; row < 2; row++)
                {
                    // Probe distances are 34 and 143 units, pushed 18 units further for each step
                    // away from the centre beam.
                    float along = 34 + row * 109 + Mathf.Abs(beam) * 18;
                    var mouth = origin + direction * along + Vector3.up * (slope * along);
                    // Skipped when no ground is found or the wind line is over 68 units from it.
                    if (!combat.Motor.TryGroundHeight(mouth, out float ground)
                        || Mathf.Abs(mouth.y - ground) > 68f) continue;
                    mouth.y = ground + .65f;
                    // Terrain between the wind origin and the probe point blocks the dust there.
                    if (combat.Motor.TerrainBetween(origin, mouth + Vector3.up)) continue;
                    for (int cloud = 0; cloud < 5; cloud++)
                    {
                        var center = mouth + lateral * ((cloud - 2) * 3.2f)
                            + direction * ((cloud % 3 - 1) * 3.5f);
                        var velocity = direction * (18 + row * 5 + cloud * 2.4f)
                            + lateral * ((cloud - 2) * 2.3f) + Vector3.up * (3.2f + cloud * .85f);
                        if (Emit(dust, center, velocity, 11 + cloud * 1.7f + row * 5,
                            1.18f + cloud * .09f, new Color(.49f, .44f, .37f, .83f)))
                            GaleDustParticles++;
                    }
                }
            }
        }
        /// <summary>
        /// During the gale's wind phase, turns off wingtip trails, stretches vapor, and every 0.155
        /// s blows up to nine vapor streaks along the gale fan.
        /// </summary>
        private void GaleFog(RodanGale gale)
        {
            SetTrails(false); SetStretched(true);
            // The trail and stretch switches above run every frame. Only the emission is
            // throttled.
            if (Time.time < nextGaleFog) return;
            nextGaleFog = Time.time + .155f;
            var origin = gale.WindOrigin;
            var heading = gale.WindHeading;
            // Time is quantised to 1/27 s steps, so the sine jitter on beams and distances shifts
            // in discrete hops, not smoothly.
            int drift = Mathf.FloorToInt(Time.time * 27);
            for (int i = 0; i < 9; i++)
            {
                float beam = (i - 4) * .195f + .085f * Mathf.Sin(drift * .58f + i * 2.37f);
                var direction = Quaternion.AngleAxis(beam * gale.HalfAngle, Vector3.up) * heading;
                float along = 19 + (i % 3) * 28 + (i / 3) * 44
                    + 8 * Mathf.Sin(drift + i);
                var mouth = origin + direction * along
                    + Vector3.up * (gale.WindSlope * along + Mathf.Sin(i * 3 + drift) * 7);
                // Streaks never start lower than 2 units above ground, and any blocked by terrain
                // from the wind origin are skipped.
                mouth.y = Mathf.Max(mouth.y, combat.Motor.GroundHeight + 2);
                if (combat.Motor.TerrainBetween(origin, mouth)) continue;
                var velocity = direction * (39 + i * 3)
                    + Vector3.up * (Mathf.Cos(drift * .4f + i) * 4 + 1);
                if (Emit(vapor, mouth, velocity, 8.2f + (i % 4) * 2.3f,
                    .71f + (i % 3) * .12f, new Color(.78f, .82f, .8f, .6f)))
                    GaleFogParticles++;
            }
        }
        /// <summary>
        /// Switches the vapor and dust renderers between the soft and turbulent materials. It acts
        /// only when the state actually changes.
        /// </summary>
        private void SetGaleCloud(bool active)
        {
            if (galeCloudEnabled == active) return;
            galeCloudEnabled = active;
            if (vaporRenderer != null) vaporRenderer.sharedMaterial = active ? galeCloud : soft;
            if (dustRenderer != null) dustRenderer.sharedMaterial = active ? galeCloud : soft;
        }
        /// <summary>
        /// Rebuilds a gale arc as a horizontal fan of the arc's half-angle: a ribbon that sweeps
        /// outward from the origin, rises with the slope, wobbles with gusts and fades in and out
        /// over its life.
        /// </summary>
        private void AnimateGaleArc(Pulse pulse, float t)
        {
            const float End = 500f;
            // Travels from 16 units (27 for the outer layer) to 489 units. The 0.86 exponent
            // front-loads the motion slightly.
            float distance = Mathf.Lerp(pulse.Outer ? 27 : 16, End - 11,
                Mathf.Pow(t, .86f));
            // Reaches full opacity by t=1/6, then fades out smoothly between t=0.18 and t=1.
            float fade = Mathf.SmoothStep(0, 1, t * 6f)
                * (1 - Mathf.SmoothStep(0, 1, (t - .18f) / .82f));
            float alpha = fade * (pulse.Outer ? .24f : .53f);
            float thickness = Mathf.Lerp(4.4f, pulse.Outer ? 18 : 13, t);
            float inset = pulse.Outer ? 12 : 0;
            for (int segment = 0; segment <= 48; segment++)
            {
                float p = segment / 48f;
                // p from 0 to 1 maps to a beam angle from -Angle to +Angle around the arc's
                // forward axis.
                float beam = (p * 2 - 1) * pulse.Angle;
                float gust = Mathf.Sin(p * 18 - t * 12) * 2.1f
                    + Mathf.Sin(p * 31 + t * 7) * 1.25f;
                // Fades the fan's two sides, reaching full strength only 1/9 of the way in from
                // each end.
                float feather = Mathf.SmoothStep(0, 1, Mathf.Min(p, 1 - p) * 9);
                // The ribbon centre sits at least thickness+0.4 above Floor, so the lower edge
                // (lift minus thickness) never dips under the ground.
                float lift = Mathf.Max(pulse.Floor + thickness + .4f,
                    pulse.Slope * distance + gust + (pulse.Outer ? 8 : 0));
                for (int edge = 0; edge < 2; edge++)
                {
                    int i = segment * 2 + edge;
                    float radius = Mathf.Max(2f, distance + gust - inset
                        + (edge == 0 ? -4 : 4));
                    pulse.Vertices[i] = new Vector3(Mathf.Sin(beam) * radius,
                        lift + (edge == 0 ? -thickness : thickness),
                        Mathf.Cos(beam) * radius);
                    pulse.Colors[i] = new Color(.91f, .92f, .89f,
                        alpha * feather * (.75f + .22f * Mathf.Sin(p * 23 - t * 4)));
                }
            }
            pulse.Mesh.vertices = pulse.Vertices; pulse.Mesh.colors = pulse.Colors;
            pulse.Mesh.RecalculateBounds();
        }

        /// <summary>
        /// Lays ground dust in three lanes spread 0.36 radius apart across the travel path. Each
        /// lane gets count/3 puffs, using integer division, where ground is found no more than
        /// radius+12 below the path.
        /// </summary>
        private void RaiseDust(Vector3 path, Vector3 forward, float radius,
            float speed, int count)
        {
            var lateral = Vector3.Cross(Vector3.up, forward);
            for (int lane = -1; lane <= 1; lane++)
            {
                var point = path + lateral * (lane * radius * .36f);
                if (!combat.Motor.TryGroundHeight(point, out float ground)
                    || path.y - ground > radius + 12) continue;
                point.y = ground + .35f;
                // count/3 drops any remainder. For example, 48 gives 16 per lane and 15 gives 5.
                int width = count / 3;
                for (int i = 0; i < width; i++)
                {
                    float bearing = i * 2.399963f + lane;
                    var direction = lateral * Mathf.Cos(bearing)
                        + forward * Mathf.Sin(bearing);
                    var spawn = point + direction * (2f + i * .34f)
                        + forward * ((i % 4) - 1.5f) * 5;
                    var velocity = forward * (10 + speed * .05f) + direction * (8 + i % 6)
                        + lateral * (lane * 6) + Vector3.up * (4 + i % 5);
                    if (Emit(dust, spawn, velocity, 13 + i % 6 * 2.3f,
                        1.45f + .11f * (i % 6), new Color(.57f, .49f, .39f, .78f)))
                        SonicDustParticles++;
                }
            }
        }
        /// <summary>
        /// Turns both wingtip trails on or off. A trail is created, parented to its tip bone, the
        /// first time emission is requested. Requests to turn off never create one.
        /// </summary>
        private void SetTrails(bool emitting)
        {
            for (int i = 0; i < trails.Length; i++)
            {
                if (trails[i] == null && emitting)
                {
                    var shell = new GameObject("Rodan condensed air wake"); shell.transform.SetParent(tips[i], false);
                    var trail = shell.AddComponent<TrailRenderer>();
                    trail.sharedMaterial = wakeMaterial;
                    trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    trail.receiveShadows = false;
                    trail.time = .34f; trail.minVertexDistance = 4;
                    trail.widthCurve = AnimationCurve.EaseInOut(0, 5.2f, 1, .18f);
                    trail.startColor = new Color(.9f, .92f, .91f, .48f);
                    trail.endColor = new Color(.87f, .92f, .93f, 0);
                    trails[i] = trail;
                }
                if (trails[i] != null) trails[i].emitting = emitting;
            }
        }
        /// <summary>
        /// Switches vapor particles between stretched and billboard rendering, acting only on a
        /// change. The length and velocity scales apply only while stretched.
        /// </summary>
        private void SetStretched(bool useStretch)
        {
            if (useStretch == stretched || vaporRenderer == null) return;
            stretched = useStretch;
            vaporRenderer.renderMode = useStretch
                ? ParticleSystemRenderMode.Stretch : ParticleSystemRenderMode.Billboard;
            vaporRenderer.lengthScale = 2.4f; vaporRenderer.velocityScale = .22f;
        }
        /// <summary>
        /// Each frame outside the gale wind phase, runs the supersonic wake: trails and stretched
        /// vapor while forming, vapor streaks from alternating wingtips, and throttled dust during
        /// the pressure pass.
        /// </summary>
        private void SupersonicWake(float dt)
        {
            var supersonic = combat.Supersonic; float speed = combat.Motor.Speed;
            var phase = supersonic == null ? RodanSupersonicPhase.Ready : supersonic.Phase;
            // Forming requires the ability past its Ready and LineUp phases and motor speed above
            // 112. Trails need more than 134.
            bool forming = phase != RodanSupersonicPhase.Ready
                && phase != RodanSupersonicPhase.LineUp && speed > 112;
            SetTrails(forming && speed > 134); SetStretched(forming);
            if (!forming) { sonicCredit = 0; return; }
            // Coherence goes from 0 at speed 105 to 1 at 340. At speed 222.5 it is 0.5, giving 60
            // vapor particles per second, with at most 7 per frame.
            float coherence = Mathf.InverseLerp(105, 340, speed);
            sonicCredit += dt * (30 + coherence * 60);
            int count = Mathf.Min(7, (int)sonicCredit); sonicCredit -= count;
            var travel = supersonic.TravelDirection;
            for (int i = 0; i < count; i++)
            {
                // wakeIndex & 1 alternates between the left and right tips.
                var tip = tips[wakeIndex++ & 1];
                var outward = (tip.position - supersonic.PressureOrigin).normalized * 7;
                if (Emit(vapor, tip.position, outward - travel * (16 + coherence * 19),
                    2.8f + coherence * 3 + i * .36f, .4f + coherence * .16f,
                    new Color(.86f, .9f, .91f, .35f))) SonicWakeParticles++;
            }
            // Dust during the pressure pass comes every 0.17 s, 15 particles at the configured
            // radius, following the moving pressure origin.
            if (phase == RodanSupersonicPhase.PressurePass && Time.time >= nextDust)
            {
                nextDust = Time.time + .17f;
                RaiseDust(supersonic.PressureOrigin, travel,
                    RodanPlugin.SpecialSettings.Radius, speed, 15);
            }
        }
        /// <summary>
        /// Rebuilds one supersonic shock layer as an elliptical ring, 0.76 as tall as wide, that
        /// widens and moves forward along the arc's local z while fading.
        /// </summary>
        private void AnimateSupersonicArc(Pulse pulse, float t)
        {
            int layer = pulse.ShockLayer;
            // Easing of 1-(1-t)^2.45 makes the ring expand fast at first and settle near full
            // size.
            float distance = 1f - Mathf.Pow(1 - t, 2.45f);
            float width = pulse.Width * Mathf.Lerp(.19f + layer * .105f, 1.48f + layer * .25f, distance);
            float attack = .88f + .12f * Mathf.Clamp01(t * 10);
            float fade = attack * Mathf.Pow(1 - t, 1.25f);
            float layerGain = layer == 0 ? .87f : layer == 1 ? .63f : .36f;
            float alpha = fade * layerGain;
            float halfThickness = pulse.Width * (layer == 0 ? .43f : layer == 1 ? .16f : .23f)
                * (1 + t * .28f);
            for (int s = 0; s <= 48; s++)
            {
                float bearing = s * Mathf.PI * 2 / 48;
                float irregularity = Mathf.Sin(bearing * 3 + t * 8) * (1.2f + layer * 1.4f)
                    + Mathf.Sin(bearing * 7 - t * 8) * 1.4f;
                float crest = .67f + .33f * Mathf.Sin(bearing * 4 + layer * .6f + t * 5);
                for (int edge = 0; edge < 2; edge++)
                {
                    int i = s * 2 + edge;
                    // The band is lopsided: the inner edge sits a full halfThickness inside the
                    // width and the outer edge only 0.22 of it outside. The inner edge is also
                    // drawn at 53% alpha.
                    float radius = Mathf.Max(1, width + irregularity
                        + (edge == 0 ? -halfThickness : halfThickness * .22f));
                    float leadingBow = layer == 0 ? -.57f * radius : -.22f * radius;
                    pulse.Vertices[i] = new Vector3(Mathf.Cos(bearing) * radius,
                        Mathf.Sin(bearing) * radius * .76f,
                        leadingBow + irregularity + t * 42);
                    pulse.Colors[i] = new Color(.94f, .96f, .95f, alpha * crest
                        * (edge == 0 ? .53f : 1));
                }
            }
            pulse.Mesh.vertices = pulse.Vertices; pulse.Mesh.colors = pulse.Colors;
            pulse.Mesh.RecalculateBounds();
        }
        /// <summary>
        /// Per frame: clears everything if the owner died, emits the flyby wingtip wake and
        /// periodic flyby arcs, picks the gale fog or the supersonic wake, runs awakening and lava
        /// flight, then ages and redraws each active arc.
        /// </summary>
        private void Update()
        {
            if (combat == null) return;
            // Clear is called every frame while the owner is dead. Its steps only hide, stop or
            // clear, so repeating them does no harm.
            if (!RodanTabsBridge.Alive(combat.Bridge.Owner)) { Clear(); return; }
            float dt = Time.deltaTime; if (dt <= 0) return;
            bool flyby = combat.State == RodanCombatState.Execute
                && combat.Motor.AttackKind == RodanAttackKind.Flyby;
            if (flyby)
            {
                // Maps motor speed 65 to 120 onto 0 to 1. It sets the emission rate (18 to 48 per
                // second, at most 6 per frame), particle size and lifetime.
                float speed = Mathf.InverseLerp(65, 120, combat.Motor.Speed);
                credit += dt * (18 + 30 * speed); int count = Mathf.Min(6, (int)credit); credit -= count;
                for (int i = 0; i < count; i++)
                {
                    var tip = combat.Motor.Player.Rig.Bone(i % 2 == 0 ? "WingTip.L" : "WingTip.R");
                    Emit(vapor, tip.position, -combat.Motor.Body.velocity * .04f + Vector3.up * .6f, .9f + speed * 1.6f, .7f + speed * .35f, new Color(.88f, .89f, .87f, .34f));
                    WakeParticles++;
                    // Even-indexed wake particles also kick up ground dust when the body is under
                    // 16 units above ground, at a point 60% of the way from body to wingtip.
                    if (combat.Motor.Body.position.y - combat.Motor.GroundHeight < 16 && i % 2 == 0)
                    {
                        var p = Vector3.Lerp(combat.Motor.Body.position, tip.position, .6f); p.y = combat.Motor.GroundHeight + .4f;
                        Emit(dust, p, transform.forward * (10 + 10 * speed) + Vector3.up * 2, 3 + speed * 4, .8f, new Color(.48f, .44f, .36f, .3f));
                    }
                }
                // A new attack sequence resets the arc timer, so the next flyby gets an arc as
                // soon as its speed allows.
                if (sequence != combat.Motor.AttackSequence) { sequence = combat.Motor.AttackSequence; lastPulse = -10; }
                // An arc from the mouth every 0.8 s while speed is over 0.25 on the normalised
                // scale, that is motor speed above 78.75.
                if (Time.time - lastPulse > .8f && speed > .25f) { lastPulse = Time.time; Arc(combat.Geometry.Mouth, transform.forward, false); }
            }
            else credit = 0;
            bool galeActive = combat.Gale != null && combat.Gale.Active;
            SetGaleCloud(galeActive);
            // The gale fog and the supersonic wake exclude each other within a frame. Outside the
            // wind phase the supersonic path runs and turns its own trails off when not forming.
            if (galeActive && combat.Gale.Phase == RodanGalePhase.Wind) GaleFog(combat.Gale);
            else SupersonicWake(dt);
            if (combat.Awakening != null && combat.Awakening.Active) UpdateAwakening(dt);
            UpdateLavaFlight(dt);
            // Every active arc ages by dt. It is hidden at the end of its life, otherwise redrawn
            // by the animator for its kind, checked in the order hot wind, lava, gale, supersonic,
            // then plain.
            foreach (var pulse in pulses)
            {
                if (pulse.Age < 0) continue;
                pulse.Age += dt;
                // Lifetimes in seconds: hot wind 1.1; lava outer 1.06, hit 0.58, other 0.83; gale
                // outer 1.32, inner 1.18; supersonic 0.74 plus 0.16 per layer; plain hit 0.72,
                // otherwise 0.62.
                float life = pulse.HotWind ? 1.1f : pulse.Lava
                    ? (pulse.Outer ? 1.06f : pulse.Hit ? .58f : .83f) : pulse.Gale ? (pulse.Outer ? 1.32f : 1.18f)
                    : pulse.Supersonic ? .74f + pulse.ShockLayer * .16f
                    : pulse.Hit ? .72f : .62f;
                if (pulse.Age >= life) { pulse.Age = -1; pulse.Object.SetActive(false); continue; }
                float t = pulse.Age / life;
                if (pulse.HotWind) { AnimateHotWind(pulse, t); continue; }
                if (pulse.Lava) { AnimateLavaArc(pulse, t); continue; }
                if (pulse.Gale) { AnimateGaleArc(pulse, t); continue; }
                if (pulse.Supersonic) { AnimateSupersonicArc(pulse, t); continue; }
                // Plain arcs are elliptical rings, 0.6 as tall as wide. A hit ring grows from
                // radius 8 to 58 and a flyby ring from 12 to 37, drifting 18 units forward.
                // Opacity peaks mid-life at 0.22 or 0.1.
                float thickness = pulse.Hit ? Mathf.Lerp(8, 58, t) : Mathf.Lerp(12, 37, t);
                float fade = Mathf.Sin(t * Mathf.PI) * (pulse.Hit ? .22f : .1f);
                for (int s = 0; s <= 48; s++)
                {
                    float bearing = s * Mathf.PI * 2 / 48, shimmer = .35f + .65f * Mathf.Pow(Mathf.Sin(bearing * 2.5f + .3f), 2);
                    for (int edge = 0; edge < 2; edge++)
                    {
                        int i = s * 2 + edge; float radius = thickness + (edge == 0 ? -1 : 1) * (pulse.Hit ? 3 : 2.2f);
                        pulse.Vertices[i] = new Vector3(Mathf.Cos(bearing) * radius, Mathf.Sin(bearing) * radius * .6f, Mathf.Sin(bearing * 3 + t * 7) * 1.3f + t * 18);
                        pulse.Colors[i] = new Color(.87f, .9f, .89f, fade * shimmer);
                    }
                }
                pulse.Mesh.vertices = pulse.Vertices; pulse.Mesh.colors = pulse.Colors; pulse.Mesh.RecalculateBounds();
            }
        }
        /// <summary>
        /// Turns off the trails and vapor stretch and resets the wake credit and dust timer,
        /// leaving live particles and arcs as they are.
        /// </summary>
        public void StopSupersonicWake()
        {
            SetTrails(false); SetStretched(false);
            sonicCredit = 0; nextDust = 0;
        }
        public void EndGale()
        {
            nextGaleFog = 0;
            if (downstrokeAudio != null) downstrokeAudio.Stop();
        }
        /// <summary>
        /// Ends the gale, restores the soft materials, wipes all vapor and dust particles,
        /// including those from other effects, and hides gale arcs at once.
        /// </summary>
        public void ClearGaleEffects()
        {
            EndGale(); SetGaleCloud(false); SetStretched(false);
            if (vapor != null) vapor.Clear(true);
            if (dust != null) dust.Clear(true);
            foreach (var pulse in pulses) if (pulse != null && pulse.Gale)
            { pulse.Age = -1; if (pulse.Object != null) pulse.Object.SetActive(false); }
        }
        public void ClearSupersonicEffects()
        {
            StopSupersonicWake();
            foreach (var trail in trails) if (trail != null) trail.Clear();
            if (vapor != null) vapor.Clear(true);
            if (dust != null) dust.Clear(true);
            foreach (var pulse in pulses) if (pulse != null && pulse.Supersonic)
            { pulse.Age = -1; if (pulse.Object != null) pulse.Object.SetActive(false); }
        }
        /// <summary>
        /// Full reset used on death and on disable: lava, heatwave, awakening, gale and supersonic
        /// effects, then stops both base particle systems and hides every arc. The systems stay
        /// stopped until Play is called again.
        /// </summary>
        private void Clear()
        {
            ClearLavaEffects();
            EndHeatwave(true);
            EndAwakening();
            EndGale();
            ClearSupersonicEffects();
            if (vapor != null) vapor.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (dust != null) dust.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            foreach (var pulse in pulses)
                if (pulse != null) { pulse.Age = -1; if (pulse.Object != null) pulse.Object.SetActive(false); }
        }
        private void OnDisable() => Clear();
        /// <summary>
        /// Unlike Clear, this destroys the arc meshes and objects and removes the instance from the
        /// global budget list. The static shared materials are left intact.
        /// </summary>
        private void OnDestroy()
        {
            EndHeatwave(true);
            EndAwakening(); instances.Remove(this);
            foreach (var pulse in pulses) if (pulse != null)
            {
                if (pulse.Mesh != null) Destroy(pulse.Mesh);
                if (pulse.Object != null) Destroy(pulse.Object);
            }
        }

        public int HeatwaveBursts { get; private set; }
        public int HeatwaveParticles => heatwaveSmoke == null ? 0 : heatwaveSmoke.particleCount;
        /// <summary>
        /// Creates the heatwave smoke system on first use, with the turbulent material, starts it,
        /// attaches a heat haze to head at strength 0.61 when one is returned, and plays the
        /// heatwave sound.
        /// </summary>
        internal void BeginHeatwave(Transform head)
        {
            if (heatwaveSmoke == null)
            {
                heatwaveSmoke = Particles("Rodan heatwave smoke and cinders", 48, 0);
                heatwaveSmoke.GetComponent<ParticleSystemRenderer>().sharedMaterial = galeCloud;
            }
            heatwaveSmoke.Play();
            heatwaveHaze = RodanHeatHaze.Attach(head, transform, soft.shader);
            if (heatwaveHaze != null) heatwaveHaze.Strength = .61f;
            combat.AttackAudio.Play(RodanSound.Heatwave);
        }
        /// <summary>
        /// One heatwave gust: a hot-wind cone arc plus up to 15 smoke and cinder particles blown
        /// along axis, and up to three ground puffs. Each loop stops early once the frame budget is
        /// exhausted.
        /// </summary>
        internal void HeatwavePulse(Vector3 origin, Vector3 axis,
            float range, float halfAngle)
        {
            HeatwaveBursts++;
            var wave = Arc(origin, axis, false);
            wave.HotWind = true; wave.Width = range;
            wave.Angle = halfAngle * Mathf.Deg2Rad;
            AnimateHotWind(wave, 0);
            // right and up span the plane perpendicular to the axis.
            var right = Vector3.Cross(Vector3.up, axis).normalized;
            var up = Vector3.Cross(axis, right);
            // The burst count rotates each gust's starting bearing by 0.7 rad, so successive gusts
            // do not repeat the same spray pattern.
            for (int i = 0; i < 15 && Budget() > 0; i++)
            {
                float bearing = i * 2.399963f + HeatwaveBursts * .7f;
                var radial = right * Mathf.Cos(bearing) + up * Mathf.Sin(bearing);
                float crossSection = .16f + (i % 5) * .066f;
                var velocity = (axis + radial * crossSection) * range * (.48f + .065f * (i % 7));
                // Every fourth particle is a small, fast-fading orange cinder. The rest are large
                // brown smoke puffs.
                bool hot = i % 4 == 0;
                var color = hot ? new Color(1, .54f, .19f, .94f) : new Color(.66f, .49f, .35f, .67f);
                var mouth = origin + axis * (6 + (i % 5) * 1.7f) + radial * (i % 6 + 1);
                Emit(heatwaveSmoke, mouth, velocity + Vector3.up * (hot ? 6 : 3),
                    hot ? 1.1f + (i % 3) * .5f : 9 + (i % 7) * 2.4f,
                    hot ? .56f + (i % 5) * .1f : .7f + (i % 5) * .15f, color);
            }
            // Ground puffs are probed at 24%, 47% and 70% of range. Each is used only if ground is
            // within 20 units and no terrain lies between it and the origin.
            for (int i = 0; i < 3 && Budget() > 0; i++)
            {
                var mouth = origin + axis * (range * (.24f + .23f * i));
                if (!combat.Motor.TryGroundHeight(mouth, out float ground)
                    || Mathf.Abs(ground - mouth.y) > 20) continue;
                mouth.y = ground + 1;
                if (combat.Motor.TerrainBetween(origin, mouth)) continue;
                Emit(heatwaveSmoke, mouth, axis * 22 + Vector3.up * 8,
                    19 + i * 2, .95f, new Color(.57f, .43f, .35f, .78f));
            }
        }
        /// <summary>
        /// Rebuilds the hot-wind arc as a crumpled circular ring that moves from 5% to 90% of range
        /// along local z. Its radius follows the cone's half-angle, and opacity peaks at 0.27
        /// mid-life.
        /// </summary>
        private void AnimateHotWind(Pulse wave, float t)
        {
            float distance = wave.Width * Mathf.Lerp(.05f, .9f, t);
            // The cone radius at that distance. For a 30° half-angle, range 100 and t=0.5:
            // distance 47.5 and radius about 27.4.
            float mouthWidth = Mathf.Tan(wave.Angle) * distance;
            float alpha = Mathf.Sin(t * Mathf.PI) * .27f;
            for (int segment = 0; segment <= 48; segment++)
            {
                float bearing = segment * Mathf.PI * 2 / 48;
                float crumple = Mathf.Sin(bearing * 5 - t * 7) * 2.6f
                    + Mathf.Cos(bearing * 3 + t * 6) * 3.8f;
                float seam = .55f + .45f * Mathf.Pow(Mathf.Sin(bearing * 2 - t * 3), 2);
                for (int edge = 0; edge < 2; edge++)
                {
                    int i = segment * 2 + edge;
                    float radius = Mathf.Max(1, mouthWidth + crumple + (edge == 0 ? -1 : 1)
                        * Mathf.Lerp(3f, 12f, t));
                    wave.Vertices[i] = new Vector3(Mathf.Cos(bearing) * radius,
                        Mathf.Sin(bearing) * radius, distance + crumple);
                    wave.Colors[i] = new Color(.89f, .58f, .33f, alpha * seam);
                }
            }
            wave.Mesh.vertices = wave.Vertices; wave.Mesh.colors = wave.Colors;
            wave.Mesh.RecalculateBounds();
        }
        /// <summary>
        /// Always disposes the heatwave haze. Only with clear does it also stop the sound, drop the
        /// smoke particles and hide hot-wind arcs, so clear=false lets existing smoke play out.
        /// </summary>
        internal void EndHeatwave(bool clear)
        {
            if (heatwaveHaze != null) heatwaveHaze.Dispose(); heatwaveHaze = null;
            if (!clear) return;
            if (combat != null && combat.AttackAudio != null) combat.AttackAudio.Stop(RodanSound.Heatwave);
            if (heatwaveSmoke != null) heatwaveSmoke.Clear();
            foreach (var wave in pulses) if (wave != null && wave.HotWind)
            { wave.Age = -1; wave.Object.SetActive(false); }
        }

        public int LavaBursts { get; private set; }
        public int LavaSparks { get; private set; }
        public int LavaSmoke { get; private set; }
        public int LavaEdgeFrames { get; private set; }
        /// <summary>
        /// True only while the left edge line exists and is enabled. UpdateLavaFlight enables both
        /// sides together.
        /// </summary>
        public bool LavaEdgesVisible => lavaEdges[0] != null && lavaEdges[0].enabled;
        private readonly LineRenderer[] lavaEdges = new LineRenderer[2];
        private readonly Transform[,] lavaWingBones = new Transform[2, 4];
        /// <summary>
        /// Bone name stems from wing root to tip. A side suffix is appended to form the rig bone
        /// names.
        /// </summary>
        private static readonly string[] edgeBones =
        { "WingForearm", "WingMain", "WingFinger", "WingTip" };
        /// <summary>
        /// Creates, per side and only once, a four-point world-space line along the wing's leading
        /// bones, hidden until the dive enables it.
        /// </summary>
        private void PrepareLavaEdges()
        {
            var rig = combat.Motor.Player.Rig;
            for (int side = 0; side < 2; side++)
            {
                if (lavaEdges[side] != null) continue;
                string sideName = side == 0 ? ".L" : ".R";
                for (int bone = 0; bone < edgeBones.Length; bone++)
                    lavaWingBones[side, bone] = rig.Bone(edgeBones[bone] + sideName);
                // If the finger bone is missing, the main bone stands in. UpdateLavaFlight spots
                // this and moves that point toward the tip.
                if (lavaWingBones[side, 2] == null) lavaWingBones[side, 2] = lavaWingBones[side, 1];
                var shell = new GameObject("Rodan temporary hot wing edge " + sideName);
                shell.transform.SetParent(transform, false);
                var line = shell.AddComponent<LineRenderer>();
                line.positionCount = 4; line.useWorldSpace = true;
                line.sharedMaterial = wakeMaterial;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                line.widthCurve = new AnimationCurve(
                    new Keyframe(0, .08f), new Keyframe(.36f, 1), new Keyframe(.76f, .7f), new Keyframe(1, .025f));
                line.textureMode = LineTextureMode.Stretch;
                line.enabled = false;
                lavaEdges[side] = line;
            }
        }
        /// <summary>
        /// Each frame, advances any pending lava plume, then during the dive phase shows glowing
        /// wing edges scaled by speed and dive age, and sheds embers and smoke from the wings.
        /// Outside the dive it turns the edges off.
        /// </summary>
        private void UpdateLavaFlight(float dt)
        {
            UpdateLavaPlume();
            if (combat.LavaDive == null || combat.LavaDive.Phase != RodanLavaPhase.Dive)
            { EndLavaFlight(); return; }
            PrepareLavaEdges();
            var motor = combat.Motor;
            float speed = Mathf.InverseLerp(52, 185, motor.Speed);
            // Ramps in over the first 0.42 s of motor age, capped at 0.28 at speed 52 or below and
            // at 1 at speed 185. The edges stay hidden while this is 0.06 or less.
            float layer = Mathf.SmoothStep(0, 1, Mathf.Clamp01(motor.Age / 0.42f))
                * Mathf.Lerp(0.28f, 1, speed);
            // Only raises an existing awakening haze, to at least 0.85 times the layer. It never
            // creates or lowers one.
            if (heat != null) heat.Strength = Mathf.Max(heat.Strength, 0.85f * layer);
            for (int side = 0; side < 2; side++)
            {
                var line = lavaEdges[side];
                line.enabled = layer > .06f;
                line.widthMultiplier = 1.3f + 2.35f * layer;
                line.startColor = new Color(1f, .65f, .255f, layer);
                line.endColor = new Color(.91f, .27f, .085f, .35f * layer);
                for (int bone = 0; bone < 4; bone++)
                {
                    var wing = lavaWingBones[side, bone];
                    var point = wing != null ? wing.position : tips[side].position;
                    // When the finger fell back to the main bone, its point is placed 52% of the
                    // way to the tip, so the line does not double back on itself.
                    if (bone == 2 && wing == lavaWingBones[side, 1])
                        point = Vector3.Lerp(point, tips[side].position, 0.52f);
                    // Points lead the bones forward by 3.8, 3.03, 2.26 and 1.49 units from root to
                    // tip, and sit 1.6 units up.
                    line.SetPosition(bone, point + transform.forward * (3.8f - bone * .77f)
                        + Vector3.up * 1.6f);
                }
            }
            if (LavaEdgesVisible) LavaEdgeFrames++;
            // Sparks and smoke need the ember and ash systems, which only BeginAwakening creates.
            // Without them, only the edges show.
            if (embers == null || ash == null) return;
            // Up to 35 sparks per second at full layer, at most 4 per frame. Every third spark
            // also emits a smoke puff.
            lavaCredit += dt * layer * 35f;
            int count = Mathf.Min(4, (int)lavaCredit);
            lavaCredit -= count;
            for (int i = 0; i < count; i++)
            {
                int order = lavaSequence++;
                var tip = tips[order & 1];
                var origin = Vector3.Lerp(lavaWingBones[order & 1, 1].position, tip.position,
                    .32f + (order % 8) * .082f) + Vector3.up * (order % 4);
                var drift = motor.Body.velocity * .30f - transform.forward * (8 + order % 7)
                    + Vector3.up * 2;
                if (Emit(embers, origin, drift, 1f + order % 4 * .32f, .39f + order % 6 * .075f,
                    HotColor(order, .9f))) LavaSparks++;
                if (order % 3 == 0 && Emit(ash, origin, drift * .64f + Vector3.up, 4.7f + order % 5 * 1.1f,
                    .61f + order % 4 * .15f, new Color(.61f, .43f, .32f, .48f))) LavaSmoke++;
            }
        }
        /// <summary>
        /// Maps order modulo 13 onto a red-to-yellow ramp. For example, order 6 gives heat 0.5 and
        /// colour (1, 0.52, 0.18).
        /// </summary>
        private static Color HotColor(int order, float alpha)
        {
            float heat = (order % 13) / 12f;
            return new Color(1, .22f + .6f * heat, .035f + .29f * heat, alpha);
        }
        /// <summary>
        /// Plays the lava impact sound and fires three lava arcs, a ring of dust and sparks, a
        /// double row of ash, a delayed three-step plume, and strong camera shake.
        /// </summary>
        internal void LavaImpact(Vector3 at, Vector3 forward, float width, float speed)
        {
            LavaBursts++;
            combat.AttackAudio.Play(RodanSound.LavaImpact);
            var motor = combat.Motor;
            // Counts as grounded only if ground is found and the impact is less than 5 units above
            // it. This lifts the arcs and switches them to flat rings.
            bool ground = motor.TryGroundHeight(at, out float level) && at.y - level < 5;
            for (int i = 0; i < 3; i++)
            {
                // The first arc is the bright hit ring, the third the wide outer ring. On the
                // ground each sits 0.6 units higher than the one before.
                var pulse = Arc(at + Vector3.up * (ground ? .75f + i * .6f : 0),
                    forward, i == 0);
                pulse.Lava = true; pulse.Outer = i == 2; pulse.Width = width;
                pulse.Floor = ground ? 1 : 0; AnimateLavaArc(pulse, 0);
            }
            SetStretched(false);
            var sideways = Vector3.Cross(Vector3.up, forward);
            // Schedules three later ash bursts for UpdateLavaPlume: the first 0.18 s after impact,
            // then every 0.17 s.
            plumeOrigin = at; plumeHeading = forward; plumeSteps = 3;
            nextPlume = Time.time + .18f;
            // Scales spray speed from 0.8 at speed 125 to 1.15 at 255, clamped outside that range.
            float outwardGain = Mathf.Lerp(.8f, 1.15f, Mathf.InverseLerp(125, 255, speed));
            for (int i = 0; i < 39 && Budget() > 0; i++)
            {
                float bearing = i * 2.399963f;
                var radial = sideways * Mathf.Cos(bearing) + forward * Mathf.Sin(bearing);
                float along = 2 + (i % 8) * 2.2f;
                var origin = at + radial * along + forward * ((i % 4) - 2) * 2;
                float lift = (ground ? 5 : 0) + (i % 7) * 2.3f;
                var velocity = forward * ((ground ? 14 : 10) + speed * .061f)
                    + radial * (15 + (i % 11) * 1.7f) + Vector3.up * lift;
                // Two of every three iterations add dust. Every iteration tries an ember launched
                // 1.51 times faster, as long as the ember system exists.
                if (i % 3 != 1 && Emit(dust, origin, velocity * outwardGain, 11 + i % 7 * 2.4f,
                    1.35f + i % 9 * .13f, new Color(.52f, .41f, .325f, .82f))) LavaSmoke++;
                if (embers != null && Emit(embers, origin + Vector3.up * (1 + i % 3),
                    velocity * outwardGain * 1.51f + Vector3.up * (2 + i % 9),
                    1.15f + i % 6 * .31f, .55f + i % 8 * .10f, HotColor(i, 1f)))
                    LavaSparks++;
            }
            // Two rows of six ash puffs across the path, 9 units apart, spread sideways in 7-unit
            // steps.
            for (int i = 0; i < 12 && ash != null && Budget() > 0; i++)
            {
                var origin = at + sideways * ((i % 6) - 2.5f) * 7
                    + forward * ((i / 6 - 1) * 9) + Vector3.up * (2.5f + i % 4);
                var velocity = forward * (10 + i * .9f) + sideways * ((i % 6) - 2.5f) * 3
                    + Vector3.up * (5 + i % 5);
                if (Emit(ash, origin, velocity, 16 + i % 5 * 2.4f, 1.55f + i % 4 * .21f,
                    new Color(.49f, .4f, .32f, .69f))) LavaSmoke++;
            }
            Shake(at, forward, 485, 1.37f);
        }
        /// <summary>
        /// Emits one scheduled plume step of up to six ash puffs. Each later step sits further
        /// ahead, wider and higher.
        /// </summary>
        private void UpdateLavaPlume()
        {
            if (ash == null || plumeSteps == 0 || Time.time < nextPlume) return;
            // The step index is 0, 1, 2 as plumeSteps counts down from 3 to 1.
            int step = 3 - plumeSteps--; nextPlume = Time.time + .17f;
            var side = Vector3.Cross(Vector3.up, plumeHeading);
            for (int i = 0; i < 6 && Budget() > 0; i++)
            {
                var origin = plumeOrigin + plumeHeading * (7 + step * 11)
                    + side * ((i - 2.5f) * (5 + step * 3)) + Vector3.up * (4 + step * 5 + i % 3 * 5);
                var velocity = plumeHeading * (11f + i * 2.3f)
                    + side * ((i - 2.5f) * (4f + step * .6f)) + Vector3.up * (5 + i * 1.08f);
                if (Emit(ash, origin, velocity, 18 + i % 4 * 3 + step * 2, 1.43f + i * .12f,
                    new Color(.51f, .42f, .35f, .65f))) LavaSmoke++;
            }
        }
        /// <summary>
        /// Rebuilds a lava arc. A grounded arc (Floor&gt;0) is a flattened ring lying in local x-z.
        /// An airborne one is an elliptical ring, 0.62 as tall as wide, that moves forward along z.
        /// Opacity falls with the square of remaining life.
        /// </summary>
        private void AnimateLavaArc(Pulse p, float t)
        {
            // The radius eases out, and depends on the role: the hit ring reaches 1.06 times
            // Width, the middle 1.37, the outer 1.63.
            float travel = 1 - Mathf.Pow(1 - t, 1.62f);
            float distance = p.Width * Mathf.Lerp(p.Hit ? .2f : .3f,
                p.Outer ? 1.63f : p.Hit ? 1.06f : 1.37f, travel);
            float appear = Mathf.Clamp01(.27f + t * 10);
            float alpha = (p.Hit ? .73f : p.Outer ? .24f : .42f) * appear * (1 - t) * (1 - t);
            for (int s = 0; s <= 48; s++)
            {
                float b = s * Mathf.PI * 2 / 48;
                float shear = Mathf.Sin(b * 4 + t * 8) * 3 + Mathf.Cos(b * 7 - t * 8) * 1.4f;
                float grain = .67f + .33f * Mathf.Cos(b * 3 + t * 4) * Mathf.Cos(b * 3 + t * 4);
                for (int edge = 0; edge < 2; edge++)
                {
                    float radius = distance + shear + (edge == 0 ? -1 : 1) * Mathf.Lerp(1.6f, p.Outer ? 9 : 5, t);
                    int i = s * 2 + edge;
                    // The outer edge is raised 3 to 8 units above the inner one. The shear term
                    // stays non-negative, because shear is never below -4.4.
                    float grounding = (edge == 0 ? 0 : 3 + 5 * t) + (shear + 4.5f) * .52f;
                    p.Vertices[i] = p.Floor > 0
                        ? new Vector3(Mathf.Sin(b) * radius, grounding, Mathf.Cos(b) * radius * .9f)
                        : new Vector3(Mathf.Sin(b) * radius, Mathf.Cos(b) * radius * .62f + grounding,
                            shear + t * 23);
                    p.Colors[i] = p.Hit ? new Color(1, .61f, .3f, alpha * grain) : new Color(.7f, .58f, .47f, alpha * grain);
                }
            }
            p.Mesh.vertices = p.Vertices; p.Mesh.colors = p.Colors; p.Mesh.RecalculateBounds();
        }
        /// <summary>
        /// Puffs one ember above a burning victim, sized from its bounds and clamped to 0.32 to
        /// 2.1. It does nothing unless the owner is alive and at least three particles of budget
        /// remain.
        /// </summary>
        internal void LavaBurnFlicker(Unit victim)
        {
            if (combat == null || embers == null || !RodanTabsAlive() || Budget() < 3) return;
            var info = RodanTargets.Info(victim); var b = info.Bounds; var ext = b.extents;
            float size = Mathf.Clamp(ext.y * .12f, .32f, 2.1f);
            if (Emit(embers, b.center + Vector3.up * ext.y * .4f, Vector3.up * (1 + size), size, .56f, HotColor(lavaSequence++, .61f)))
                LavaSparks++;
        }
        private bool RodanTabsAlive() => RodanTabsBridge.Alive(combat.Bridge.Owner);
        /// <summary>
        /// Drops the spark credit and hides the wing edge lines. Lines are left untouched if they
        /// were never created.
        /// </summary>
        internal void EndLavaFlight()
        {
            lavaCredit = 0;
            for (int side = 0; side < lavaEdges.Length; side++)
                if (lavaEdges[side] != null && lavaEdges[side].enabled) lavaEdges[side].enabled = false;
        }
        /// <summary>
        /// Cancels any pending plume steps, ends lava flight, and hides only lava arcs that are
        /// still animating. Lava particles already emitted keep playing out.
        /// </summary>
        internal void ClearLavaEffects()
        {
            plumeSteps = 0; EndLavaFlight();
            foreach (var pulse in pulses)
                if (pulse != null && pulse.Lava && pulse.Age >= 0)
                { pulse.Age = -1; if (pulse.Object != null) pulse.Object.SetActive(false); }
        }
    }
}
