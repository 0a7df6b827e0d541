using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace ShodaiGoji1954.ValdaLor;

/// <summary>
/// The dorsal plates glow through the White Heat breath: a faint warmth in the preheat, a pulsing
/// build-up through the charge, a flickering full glow while the beam runs and a fade through the
/// recovery. Added once to the unit root and reused; it tints the visual's own plate material.
/// </summary>
public sealed class ShodaiDorsalCharge : MonoBehaviour
{
    private static readonly Color Glow = new(.72f, .9f, 1f, 1f);
    private Material plates;
    private Color idle;
    private float level;
    private bool charging;

    /// <summary>
    /// The plates are the second material of the visual's skinned mesh. Without one the charge
    /// does nothing visible.
    /// </summary>
    public void Initialize(GameObject visual)
    {
        foreach (var renderer in visual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            var materials = renderer.sharedMaterials;
            if (materials.Length > 1 && materials[1] != null)
            {
                plates = materials[1];
                idle = plates.color;
                break;
            }
        }
    }

    public void StartCharge()
    {
        charging = true;
    }

    /// <summary>
    /// Driven every step with the breath's phase time: 0.12 by the end of the preheat (6), 1 at
    /// ignition (14) with a pulse, 0.9–1 while the beam runs (to 45), then 0 by 51.
    /// </summary>
    public void Drive(float whiteHeatPhaseTime)
    {
        if (!charging) return;
        float t = whiteHeatPhaseTime;
        if (t < ShodaiCreature.WhiteHeatWarmup)
            level = .12f * Ease(t, 0f, ShodaiCreature.WhiteHeatWarmup);
        else if (t < ShodaiCreature.WhiteHeatStart)
            level = Mathf.Lerp(.12f, 1f, Ease(t, ShodaiCreature.WhiteHeatWarmup, ShodaiCreature.WhiteHeatStart)) * (.85f + .15f * Mathf.Sin(t * 9f));
        else if (t < ShodaiCreature.WhiteHeatEnd)
            level = .9f + .1f * Mathf.Sin(t * 23f);
        else
            level = 1f - Ease(t, ShodaiCreature.WhiteHeatEnd, ShodaiCreature.WhiteHeatDuration);
        level = Mathf.Clamp01(level);
        Apply();
    }

    /// <summary>
    /// The glow that is left fades out over 1.5 s.
    /// </summary>
    public void EndCharge()
    {
        charging = false;
    }

    /// <summary>
    /// Goes dark at once.
    /// </summary>
    public void Abort()
    {
        charging = false;
        level = 0f;
        Apply();
    }

    private void Update()
    {
        if (charging || level <= 0f) return;
        level = Mathf.MoveTowards(level, 0f, Time.deltaTime / 1.5f);
        Apply();
    }

    private void Apply()
    {
        if (plates != null) plates.color = Color.Lerp(idle, Glow, level);
    }

    private static float Ease(float time, float start, float end)
        => Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(start, end, time));
}

/// <summary>
/// The air pushed out by the roar: every 0.45 s a ring leaves the object along its forward axis,
/// travelling 1.4 standing heights in 1.4 s while it widens from 0.06 to 0.55 of the height and
/// fades. New rings stop after 7.6 s and the object removes itself after 9 s, when the roar that
/// made it (8.5 s of sound) would have destroyed it anyway.
/// </summary>
public sealed class RoarAirWave : MonoBehaviour
{
    private const float Interval = .45f, RingLife = 1.4f, Lifetime = 9f;
    private const int Points = 40;

    private sealed class Ring
    {
        public LineRenderer Line;
        public float Age;
    }

    private readonly List<Ring> rings = new();
    private Material material;
    private float age, nextRing, height;

    private void Start()
    {
        material = new Material(Shader.Find("Sprites/Default"));
        height = Mathf.Max(1f, ShodaiPlugin.TargetHeight);
    }

    private void Update()
    {
        age += Time.deltaTime;
        if (age < Lifetime - RingLife && age >= nextRing)
        {
            nextRing += Interval;
            var ring = new GameObject("Kaiju_RoarAirWave_Ring");
            ring.transform.SetParent(transform, false);
            var line = ring.AddComponent<LineRenderer>();
            line.sharedMaterial = material;
            line.useWorldSpace = false;
            line.loop = true;
            line.positionCount = Points;
            rings.Add(new Ring { Line = line });
        }
        for (int i = rings.Count - 1; i >= 0; i--)
        {
            var ring = rings[i];
            ring.Age += Time.deltaTime;
            float t = ring.Age / RingLife;
            if (t >= 1f)
            {
                Destroy(ring.Line.gameObject);
                rings.RemoveAt(i);
                continue;
            }
            float radius = Mathf.Lerp(.06f, .55f, t) * height;
            ring.Line.transform.localPosition = Vector3.forward * (Mathf.Lerp(.02f, 1.4f, t) * height);
            // The ring lies across the forward axis.
            for (int p = 0; p < Points; p++)
            {
                float angle = p * Mathf.PI * 2f / Points;
                ring.Line.SetPosition(p, new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, 0f));
            }
            ring.Line.widthMultiplier = .012f * height * (1f - .5f * t);
            ring.Line.startColor = ring.Line.endColor = new Color(.85f, .88f, .9f, .3f * (1f - t));
        }
        if (age >= Lifetime) Destroy(gameObject);
    }

    private void OnDestroy()
    {
        if (material != null) Destroy(material);
    }
}

/// <summary>
/// What the White Heat breath shows, on its own unparented object: steam wisps from the mouth
/// through the preheat, a glow growing out of the mouth through the charge, then a white core
/// inside a pale blue halo that reaches out at 350 units a second (as the damage does) up to the
/// first obstacle, a pulsing ring and steam where it strikes, and residual steam through the
/// recovery. Finish fades it and removes the object.
/// </summary>
public sealed class WhiteHeatVfx : MonoBehaviour
{
    private const float FinishSeconds = .6f, SteamSeconds = 3.2f;
    private const int ImpactPoints = 32;
    private Transform head;
    private LineRenderer core, halo, impact;
    private ParticleSystem steam;
    private Material beamMaterial, steamMaterial;
    private float scale = 1f, emitClock, finishAge = -1f, coreWidth, haloWidth;
    private readonly Dictionary<Unit, float> feedbackAt = new();

    public void Initialize(Transform head)
    {
        this.head = head;
        transform.position = head.position;
        beamMaterial = new Material(Shader.Find("Sprites/Default")) { name = "Kaiju_WhiteHeat_Beam" };
        steamMaterial = new Material(Shader.Find("Sprites/Default")) { name = "Kaiju_WhiteHeat_Steam" };
        core = Line("Kaiju_WhiteHeat_Core", 2, false);
        halo = Line("Kaiju_WhiteHeat_Halo", 2, false);
        impact = Line("Kaiju_WhiteHeat_Impact", ImpactPoints, true);
        steam = Steam(transform, steamMaterial, 512, -.03f);
    }

    private LineRenderer Line(string name, int points, bool loop)
    {
        var line = new GameObject(name).AddComponent<LineRenderer>();
        line.transform.SetParent(transform, false);
        line.sharedMaterial = beamMaterial;
        line.useWorldSpace = true;
        line.loop = loop;
        line.positionCount = points;
        line.enabled = false;
        return line;
    }

    /// <summary>
    /// A world-space particle system that only emits when told to; particles fade in, then out,
    /// and grow to 1.8 times their start size.
    /// </summary>
    internal static ParticleSystem Steam(Transform parent, Material material, int capacity, float gravity)
    {
        var go = new GameObject("Kaiju_WhiteHeat_SteamParticles");
        go.transform.SetParent(parent, false);
        var system = go.AddComponent<ParticleSystem>();
        system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = system.main;
        main.playOnAwake = false;
        main.loop = true;
        main.maxParticles = capacity;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startSpeed = 0f;
        main.startLifetime = SteamSeconds;
        main.gravityModifier = gravity;
        var emission = system.emission;
        emission.enabled = false;
        var shape = system.shape;
        shape.enabled = false;
        var fade = system.colorOverLifetime;
        fade.enabled = true;
        var gradient = new Gradient();
        gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, .15f), new GradientAlphaKey(.45f, .6f), new GradientAlphaKey(0f, 1f) });
        fade.color = gradient;
        var size = system.sizeOverLifetime;
        size.enabled = true;
        size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, .5f), new Keyframe(1f, 1.8f)));
        var renderer = go.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = material;
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        system.Play();
        return system;
    }

    internal static void Puff(ParticleSystem system, Vector3 position, Vector3 velocity, float size, float life, Color color)
    {
        var puff = new ParticleSystem.EmitParams
        {
            position = position,
            velocity = velocity,
            startSize = size,
            startLifetime = life,
            startColor = color
        };
        system.Emit(puff, 1);
    }

    /// <summary>
    /// Called every step of the breath with the phase time, the beam's mouth, direction and free
    /// length, where it strikes, and the visual's scale.
    /// </summary>
    public void Drive(float phaseTime, Vector3 mouth, Vector3 dir, float distance, bool hasHit, Vector3 hit, float scale)
    {
        if (finishAge >= 0f) return;
        this.scale = scale;
        transform.position = mouth;
        float t = phaseTime, delta = Time.deltaTime;
        bool beaming = t >= ShodaiCreature.WhiteHeatStart && t < ShodaiCreature.WhiteHeatEmissionEnd;
        float steamRate;
        if (beaming)
        {
            float strength = Ease(t, ShodaiCreature.WhiteHeatStart, ShodaiCreature.WhiteHeatStart + 1f) *
                (1f - Ease(t, ShodaiCreature.WhiteHeatEnd, ShodaiCreature.WhiteHeatEmissionEnd));
            float length = Mathf.Min(distance, (t - ShodaiCreature.WhiteHeatStart) * 350f);
            var tip = mouth + dir * length;
            float flicker = .9f + .1f * Mathf.Sin(t * 37f);
            core.enabled = halo.enabled = strength > 0f;
            core.SetPosition(0, mouth); core.SetPosition(1, tip);
            halo.SetPosition(0, mouth); halo.SetPosition(1, tip);
            coreWidth = .32f * scale * strength * flicker;
            haloWidth = 1.05f * scale * strength * (.85f + .15f * Mathf.Sin(t * 13f));
            core.startColor = new Color(.92f, .97f, 1f, .95f * strength);
            core.endColor = new Color(.85f, .93f, 1f, .8f * strength);
            halo.startColor = new Color(.55f, .8f, 1f, .35f * strength);
            halo.endColor = new Color(.5f, .75f, 1f, .15f * strength);
            bool striking = hasHit && length >= distance - .01f;
            impact.enabled = striking;
            if (striking)
            {
                // The ring faces back along the beam and pulses around 0.9 of the scale.
                float radius = scale * (.9f + .25f * Mathf.Sin(t * 11f)) * strength;
                var rotation = Quaternion.LookRotation(-dir);
                for (int p = 0; p < ImpactPoints; p++)
                {
                    float angle = p * Mathf.PI * 2f / ImpactPoints;
                    impact.SetPosition(p, hit + rotation * new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, 0f));
                }
                impact.widthMultiplier = .08f * scale;
                impact.startColor = impact.endColor = new Color(1f, .95f, .85f, .6f * strength);
                if (Random.value < 14f * delta)
                    Puff(steam, hit - dir * (.3f * scale), Vector3.up * (1.5f * scale) + Random.insideUnitSphere * scale,
                        Random.Range(.8f, 1.6f) * scale, Random.Range(1.6f, SteamSeconds), new Color(.9f, .93f, .95f, .5f));
            }
            steamRate = 4f;
        }
        else
        {
            core.enabled = impact.enabled = false;
            // Before ignition a short glow grows out of the mouth through the charge.
            float charge = Ease(t, ShodaiCreature.WhiteHeatWarmup, ShodaiCreature.WhiteHeatStart);
            halo.enabled = t < ShodaiCreature.WhiteHeatStart && charge > 0f;
            if (halo.enabled)
            {
                halo.SetPosition(0, mouth);
                halo.SetPosition(1, mouth + dir * (.6f * scale * charge));
                haloWidth = .25f * scale * charge;
                halo.startColor = new Color(.6f, .85f, 1f, .5f * charge);
                halo.endColor = new Color(.6f, .85f, 1f, 0f);
            }
            steamRate = t < ShodaiCreature.WhiteHeatStart
                ? 3f + 9f * Ease(t, 0f, ShodaiCreature.WhiteHeatStart)
                : 8f * (1f - Ease(t, ShodaiCreature.WhiteHeatEmissionEnd, ShodaiCreature.WhiteHeatDuration));
        }
        core.widthMultiplier = coreWidth;
        halo.widthMultiplier = haloWidth;
        // Wisps leave the mouth slowly, drifting up and along the aim.
        emitClock += steamRate * delta;
        for (; emitClock >= 1f; emitClock -= 1f)
            Puff(steam, mouth + Random.insideUnitSphere * (.1f * scale), dir * (.4f * scale) + Vector3.up * (.3f * scale),
                Random.Range(.15f, .35f) * scale, Random.Range(1.2f, 2.4f), new Color(.88f, .9f, .92f, .35f));
    }

    /// <summary>
    /// A glowing puff where the beam heats a unit, at most one per unit every 0.3 s although the
    /// beam hits every 0.1 s.
    /// </summary>
    public void TargetHeatFeedback(Unit unit, Vector3 point)
    {
        if (unit == null || finishAge >= 0f || steam == null) return;
        if (feedbackAt.TryGetValue(unit, out var next) && Time.time < next) return;
        // Entries of units that are gone or long past are dropped before the table grows large.
        if (feedbackAt.Count >= 64)
        {
            var stale = new List<Unit>();
            foreach (var entry in feedbackAt) if (entry.Key == null || Time.time >= entry.Value) stale.Add(entry.Key);
            foreach (var key in stale) feedbackAt.Remove(key);
        }
        feedbackAt[unit] = Time.time + .3f;
        for (int i = 0; i < 3; i++)
            Puff(steam, point + Random.insideUnitSphere * (.1f * scale), Vector3.up * (.8f * scale) + Random.insideUnitSphere * (.3f * scale),
                Random.Range(.2f, .45f) * scale, Random.Range(.6f, 1.2f), new Color(1f, .85f, .6f, .7f));
    }

    /// <summary>
    /// The beam fades over 0.6 s and the steam already out drifts on; then the object removes
    /// itself.
    /// </summary>
    public void Finish()
    {
        if (finishAge < 0f) finishAge = 0f;
    }

    private void Update()
    {
        if (finishAge < 0f) return;
        finishAge += Time.deltaTime;
        float fade = 1f - Mathf.Clamp01(finishAge / FinishSeconds);
        if (core != null) core.widthMultiplier = coreWidth * fade;
        if (halo != null) halo.widthMultiplier = haloWidth * fade;
        if (fade <= 0f)
        {
            if (core != null) core.enabled = false;
            if (halo != null) halo.enabled = false;
            if (impact != null) impact.enabled = false;
        }
        if (finishAge >= FinishSeconds + SteamSeconds) Destroy(gameObject);
    }

    private void OnDestroy()
    {
        if (beamMaterial != null) Destroy(beamMaterial);
        if (steamMaterial != null) Destroy(steamMaterial);
    }

    private static float Ease(float time, float start, float end)
        => Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(start, end, time));
}

/// <summary>
/// A burst of steam where the White Heat core killed a unit.
/// </summary>
public static class WhiteHeatSteamDeath
{
    private static Material material;

    /// <summary>
    /// size is the dead unit's body size (0.8–6): it sets the number of puffs (10 + 4 × size),
    /// their size and how far they spread.
    /// </summary>
    public static void Spawn(Vector3 center, float size)
    {
        if (material == null) material = new Material(Shader.Find("Sprites/Default")) { name = "Kaiju_WhiteHeat_SteamDeath", hideFlags = HideFlags.DontSave };
        var burst = new GameObject("Kaiju_WhiteHeat_SteamDeath");
        burst.transform.position = center;
        burst.AddComponent<WhiteHeatSteamBurst>().Emit(material, size);
    }
}

/// <summary>
/// Emits one steam burst and removes its object once the last puff has faded.
/// </summary>
internal sealed class WhiteHeatSteamBurst : MonoBehaviour
{
    private const float Life = 3.2f;
    private float age;

    internal void Emit(Material material, float size)
    {
        var steam = WhiteHeatVfx.Steam(transform, material, 64, -.05f);
        int count = 10 + Mathf.RoundToInt(size * 4f);
        for (int i = 0; i < count; i++)
        {
            var outward = Random.insideUnitSphere;
            outward.y = Mathf.Abs(outward.y);
            WhiteHeatVfx.Puff(steam, transform.position + outward * (size * .3f), outward * (size * 1.2f) + Vector3.up * (size * .8f),
                Random.Range(.5f, 1f) * size, Random.Range(1.8f, Life), new Color(.92f, .93f, .94f, .6f));
        }
    }

    private void Update()
    {
        age += Time.deltaTime;
        if (age >= Life) Destroy(gameObject);
    }
}
