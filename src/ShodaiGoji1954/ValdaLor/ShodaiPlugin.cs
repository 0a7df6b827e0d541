using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using DM;
using HarmonyLib;
using KaijuProject;
using Landfall.TABS;
using UnityEngine;

namespace ShodaiGoji1954.ValdaLor;

/// <summary>
/// Godzilla 1954 and the kaiju faction. The other four kaiju depend on this plugin: they wait for
/// the faction and for Blueprint, and read IceMass, TargetHeight and RoarSilence by reflection, so
/// those are public static fields and Blueprint is set last.
/// </summary>
[BepInPlugin("codex.shodaigoji1954.valdalor", "kaiju project - Shodai Godzilla 1954", "0.4.5")]
[BepInDependency("org.bepinex.plugins.SLMAcore", BepInDependency.DependencyFlags.HardDependency)]
public sealed class ShodaiPlugin : BaseUnityPlugin
{
    private const int FactionId = 54195410;
    private const int UnitId = 54195411;
    /// <summary>
    /// Godzilla 1954 stands 50 m; the visual is scaled from the model's measured height to this.
    /// </summary>
    private const float StandingHeight = 50f;
    private const float Health = 2500000f;
    private static readonly BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    public static ManualLogSource Log;
    public static UnitBlueprint Blueprint;
    /// <summary>
    /// Mass of the ice giant; Godzilla weighs ten of them and the other kaiju are sized from that.
    /// </summary>
    public static float IceMass;
    /// <summary>
    /// Height of the ice giant; Godzilla's feet only crush units shorter than it.
    /// </summary>
    public static float IceHeight;
    /// <summary>
    /// Height of a wobbler, the unit of the seismic wave's speed and reach.
    /// </summary>
    public static float WobblerHeight;
    public static float TargetHeight;
    public static float VisualScale;
    public static Dictionary<string, Bounds> RagdollBounds;
    public static Dictionary<string, Bounds> CollisionBounds;

    private ShodaiBattleMusic music;

    /// <summary>
    /// Registers once and returns early on any failure, so no half-built unit is added. Audio
    /// loads alongside the wait for the unit database.
    /// </summary>
    private IEnumerator Start()
    {
        Log = Logger;
        uint cost = Config.Bind("Stats", "DeploymentCost", 1000000u,
            "Deployment cost; combat stats are fixed to the requested design.").Value;
        // The menu row and music switch are shared by all kaiju; a failure here costs only the row.
        try
        {
            KaijuBgmSettings.Initialize(Config);
        }
        catch (Exception e)
        {
            Logger.LogError("Kaiju BGM setting could not be installed: " + e);
        }
        music = gameObject.AddComponent<ShodaiBattleMusic>();
        StartCoroutine(ShodaiRoarAudio.LoadEmbedded("Godzilla_Roar.mp3", AudioType.MPEG, clip => ShodaiRoarAudio.Clip = clip));
        StartCoroutine(ShodaiRoarAudio.LoadEmbedded("Godzilla_RoarBlocked.mp3", AudioType.MPEG, clip => ShodaiRoarAudio.BlockedClip = clip));
        StartCoroutine(ShodaiRoarAudio.LoadEmbedded("Godzilla_Step.mp3", AudioType.MPEG, clip => ShodaiStepAudio.Clip = clip));
        StartCoroutine(ShodaiRoarAudio.LoadEmbedded("Godzilla_WhiteHeat_Breath.mp3", AudioType.MPEG, clip => WhiteHeatAudio.Breath = clip));
        StartCoroutine(ShodaiRoarAudio.LoadEmbedded("Godzilla_WhiteHeat_Jet.mp3", AudioType.MPEG, clip => WhiteHeatAudio.Jet = clip));

        // Waits for a filled unit database holding the template and both reference units. Real
        // time, so the 180 s limit ignores the game's time scale.
        List<UnitBlueprint> units = null;
        UnitBlueprint club = null, ice = null, wobbler = null;
        float deadline = Time.realtimeSinceStartup + 180f;
        while (Time.realtimeSinceStartup < deadline)
        {
            var database = LandfallUnitDatabase.GetDatabase();
            units = database == null ? null : database.GetType().GetField("Units", Flags).GetValue(database) as List<UnitBlueprint>;
            if (units != null && units.Count > 50)
            {
                club = units.FirstOrDefault(u => u != null && u.Name == "UNIT_TRIBAL_CLUB");
                ice = units.FirstOrDefault(u => u != null && Named(u, "ICE") && Named(u, "GIANT"));
                wobbler = units.FirstOrDefault(u => u != null && Named(u, "WOBBLER"));
                if (club != null && ice != null && wobbler != null) break;
            }
            yield return null;
        }
        if (club == null || ice == null || wobbler == null)
        {
            Logger.LogError("Godzilla registration timed out waiting for the unit database (club, ice giant and wobbler); nothing was registered.");
            yield break;
        }
        try
        {
            Register(units, club, ice, wobbler, cost);
        }
        catch (Exception e)
        {
            Logger.LogError("Godzilla registration failed: " + e);
        }
    }

    private static bool Named(UnitBlueprint blueprint, string part)
        => blueprint.Name != null && blueprint.Name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;

    private void Register(List<UnitBlueprint> units, UnitBlueprint club, UnitBlueprint ice, UnitBlueprint wobbler, uint cost)
    {
        var content = ContentDatabase.Instance().LandfallContentDatabase;
        var factions = (Dictionary<DatabaseID, Faction>)content.GetType().GetFields(Flags)
            .Single(f => f.FieldType == typeof(Dictionary<DatabaseID, Faction>)).GetValue(content);
        var blueprints = (Dictionary<DatabaseID, UnitBlueprint>)content.GetType().GetField("m_unitBlueprints", Flags).GetValue(content);
        var unitId = new DatabaseID(UnitId);
        // Refuses to replace an existing unit rather than overwriting it.
        if (blueprints.ContainsKey(unitId)) throw new InvalidOperationException("Godzilla unit ID is already occupied; no existing blueprint was modified.");

        // Reference measures, read by the other kaiju as soon as Blueprint is set.
        IceMass = Mass(ice);
        IceHeight = Height(ice);
        WobblerHeight = Height(wobbler);
        if (!(IceMass > 0f) || !(IceHeight > 0f) || !(WobblerHeight > 0f))
            throw new InvalidOperationException("Reference units measured empty: IceMass=" + IceMass + " IceHeight=" + IceHeight + " WobblerHeight=" + WobblerHeight);

        // Builds one visual at model scale to fit the collision boxes over every pose, to measure
        // the model and to draw the icon, then destroys it. The time taken is logged.
        var prewarm = Stopwatch.StartNew();
        var visual = ShodaiModel.Create(null);
        Sprite icon;
        try
        {
            float modelHeight = Geometry.Measure(visual).size.y;
            VisualScale = StandingHeight / modelHeight;
            TargetHeight = modelHeight * VisualScale;
            // FitBoxes fills RagdollBounds itself.
            CollisionBounds = ShodaiCreature.FitBoxes(visual, visual.GetComponent<Animation>());
            icon = CreateIcon(visual);
        }
        finally
        {
            Destroy(visual);
        }
        prewarm.Stop();

        // The kaiju faction; every other kaiju only looks it up.
        var factionId = new DatabaseID(FactionId);
        if (!factions.TryGetValue(factionId, out var faction) || faction == null)
        {
            faction = ScriptableObject.CreateInstance<Faction>();
            faction.name = "Kaiju Project";
            faction.Entity.Name = "Kaiju Project";
            faction.Entity.GUID = factionId;
            faction.Units = new UnitBlueprint[0];
            factions[factionId] = faction;
        }

        var blueprint = SLMATool.CreateUnit("Godzilla 1954", club, faction, icon);
        // The new entry is first stored under the GUID SLMATool gave it. It is re-keyed to the
        // fixed ID so the dictionary key matches Entity.GUID.
        blueprints.Remove(blueprint.Entity.GUID);
        blueprint.Entity.GUID = unitId;
        blueprints.Add(unitId, blueprint);
        // A near-1 size range with forced no-random keeps the scale fixed, which the footprint and
        // VisualScale rely on.
        blueprint.sizeMultiplier = 1f;
        blueprint.forceNoRandomSize = true;
        blueprint.minSizeRandom = .99999f;
        blueprint.maxSizeRandom = 1.00001f;
        // The blueprint holds a hundredth of the health; ShodaiCreature sets the full 2,500,000 on
        // the live unit.
        blueprint.health = Health / 100f;
        blueprint.forceCost = cost;
        blueprint.RightWeapon = null;
        blueprint.LeftWeapon = null;
        blueprint.m_props = new GameObject[0];
        blueprint.objectsToSpawnAsChildren = new GameObject[0];
        // Zero stops stock locomotion; ShodaiCreature drives the body.
        blueprint.movementSpeedMuiltiplier = 0f;
        blueprint.UnitDescription = "Godzilla 1954: HP 2,500,000, 50 m, mass 10 x Ice Giant. Feet crush units shorter than an Ice Giant " +
            "(20,000); heavy stomp 40,000 with a seismic wave; tail sweep 48,000; bite 100,000; claws, bite and throw against flyers. " +
            "White Heat breath after three ground chains, five air attacks or once below 30% health. Its roar silences nearby enemies' skills.";
        if (!units.Contains(blueprint)) units.Add(blueprint);

        var harmony = new Harmony("codex.shodaigoji1954.valdalor.spawn");
        // Single throws unless exactly one Spawn overload has a by-ref Unit as its fourth
        // parameter; the postfix receives that unit as __3.
        var spawn = typeof(UnitBlueprint).GetMethods().Single(m => m.Name == "Spawn" && m.GetParameters().Length > 3 &&
            m.GetParameters()[3].ParameterType == typeof(Unit).MakeByRefType());
        harmony.Patch(spawn, postfix: new HarmonyMethod(typeof(ShodaiPlugin), nameof(Spawned)));
        ShodaiPlacement.Install();
        // Installed once here for every kaiju that registers melee volumes; Anguirus's own call
        // then does nothing. A failure costs only the melee power gate.
        try
        {
            KaijuDamageVolumes.Install();
        }
        catch (Exception e)
        {
            Logger.LogError("Kaiju melee power gate could not be installed: " + e);
        }

        // Set last: Mothra and the larva stop waiting as soon as it is non-null.
        Blueprint = blueprint;
        Logger.LogInfo("SHODAI_REGISTERED faction=" + FactionId + " unit=" + UnitId + " hp=" + Health + " mass=" + IceMass * 10f +
            " IceMass=" + IceMass + " IceHeight=" + IceHeight + " WobblerHeight=" + WobblerHeight + " TargetHeight=" + TargetHeight +
            " VisualScale=" + VisualScale + " boxes=" + CollisionBounds.Count + " price=" + cost + " prewarmMs=" + prewarm.ElapsedMilliseconds);
    }

    /// <summary>
    /// Body mass × holder multiplier × blueprint mass multiplier × size squared, as the other
    /// kaiju measure stock units: 100 kg at size 2 gives 400.
    /// </summary>
    private static float Mass(UnitBlueprint blueprint)
    {
        var holder = blueprint.UnitBase.GetComponentInChildren<RigidbodyHolder>(true);
        return blueprint.UnitBase.GetComponentsInChildren<Rigidbody>(true).Sum(body => body.mass) *
            (holder != null ? holder.massMultiplier : 1f) * blueprint.massMultiplier * blueprint.sizeMultiplier * blueprint.sizeMultiplier;
    }

    /// <summary>
    /// The measured height of the base prefab times the blueprint size, which is what
    /// ShodaiCreature.StandingHeight gives for a spawned unit of that blueprint.
    /// </summary>
    private static float Height(UnitBlueprint blueprint) => Geometry.Measure(blueprint.UnitBase).size.y * blueprint.sizeMultiplier;

    /// <summary>
    /// Renders the model once into a 256 by 256 sprite on a hidden layer far below the scene.
    /// The camera and light are destroyed again; the sprite is kept for the session.
    /// </summary>
    private static Sprite CreateIcon(GameObject visual)
    {
        visual.transform.position = Vector3.down * 6000f;
        foreach (var part in visual.GetComponentsInChildren<Transform>(true)) part.gameObject.layer = 30;
        var cameraObject = new GameObject("Godzilla icon camera");
        var lightObject = new GameObject("Godzilla icon light");
        var camera = cameraObject.AddComponent<Camera>();
        // Disabled, so it draws only on the explicit Render call below.
        camera.enabled = false;
        camera.orthographic = true;
        camera.orthographicSize = 4.2f;
        camera.aspect = 1f;
        camera.clearFlags = CameraClearFlags.SolidColor;
        camera.backgroundColor = new Color(.13f, .15f, .18f, 1f);
        camera.cullingMask = 1 << 30;
        // The model stands 6 units high and reaches 5.6 back with its tail.
        var center = visual.transform.position + new Vector3(0f, 3f, -2.2f);
        camera.transform.position = center + new Vector3(9f, 3f, 5f);
        camera.transform.LookAt(center);
        camera.nearClipPlane = .1f;
        camera.farClipPlane = 100f;
        var light = lightObject.AddComponent<Light>();
        light.type = LightType.Directional;
        light.cullingMask = 1 << 30;
        light.intensity = 1.5f;
        light.transform.rotation = Quaternion.Euler(35f, -40f, 0f);
        var target = new RenderTexture(256, 256, 24);
        var previous = RenderTexture.active;
        var texture = new Texture2D(256, 256, TextureFormat.RGBA32, false);
        try
        {
            camera.targetTexture = target;
            camera.Render();
            RenderTexture.active = target;
            texture.ReadPixels(new Rect(0f, 0f, 256f, 256f), 0, 0);
            texture.Apply();
        }
        finally
        {
            RenderTexture.active = previous;
            camera.targetTexture = null;
            Destroy(target);
            Destroy(cameraObject);
            Destroy(lightObject);
        }
        texture.name = "Godzilla 1954 deployment icon";
        DontDestroyOnLoad(texture);
        var sprite = Sprite.Create(texture, new Rect(0f, 0f, 256f, 256f), new Vector2(.5f, .5f));
        DontDestroyOnLoad(sprite);
        return sprite;
    }

    /// <summary>
    /// Hides the template's renderers at spawn; ShodaiVisual attaches the body a frame later.
    /// </summary>
    private static void Spawned(UnitBlueprint __instance, Unit __3)
    {
        if (Blueprint == null || __instance != Blueprint || __3 == null) return;
        foreach (var renderer in __3.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
        // Prevents a second ShodaiVisual if this postfix runs again for the same unit.
        if (__3.GetComponent<ShodaiVisual>() == null) __3.gameObject.AddComponent<ShodaiVisual>();
    }

    private void Update()
    {
        if (music != null && Blueprint != null) music.Refresh(ShodaiCombatTargets.Roster());
    }
}
