/*
 * Registers a custom flying unit with the game's unit database and swaps each spawned copy's body
 * for a cloned, externally driven rig. Start reads and checks config, then polls for up to 180
 * real seconds for the unit list and reference mass. It then builds a blueprint from the club
 * template, re-keys it to a fixed ID and patches Spawn so each spawned copy gets a RodanSpawn
 * component. Update rescans once a second as a fallback. The static settings, Blueprint and Ready
 * are shared with RodanSpawn, and Ready gates both spawn paths until registration has fully
 * succeeded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Landfall.TABS;
using ShowaRodan1956.Rigging;
using SLMA;
using UnityEngine;

namespace ShowaRodan1956.Mvp
{
    [BepInPlugin("cynovo.kaiju.rodan1956.mvp", "kaiju project - Showa Rodan 1956", "0.3.0")]
    [BepInDependency("org.bepinex.plugins.SLMAcore")]
    [BepInDependency("codex.shodaigoji1954.valdalor", "0.3.0")]
    public sealed class RodanPlugin : BaseUnityPlugin
    {
        public const string Guid = "cynovo.kaiju.rodan1956.mvp";
        /// <summary>
        /// Registration aborts unless a faction already exists under this ID in the content
        /// database.
        /// </summary>
        public const int FactionId = 54195410;
        /// <summary>
        /// If this ID is already taken, registration throws instead of overwriting the existing
        /// entry.
        /// </summary>
        public const int UnitId = 54195631;
        /// <summary>
        /// Used for reflection into non-public database fields.
        /// </summary>
        public static readonly BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        public static RodanPlugin Instance;
        public static UnitBlueprint Blueprint;
        public static Faction TestFaction;
        /// <summary>
        /// Set true only at the very end of registration, so the Spawn postfix and the fallback
        /// scan stay inert after any earlier failure.
        /// </summary>
        public static bool Ready;
        /// <summary>
        /// Full health value: the blueprint stores one hundredth of it, while RodanSpawn writes the
        /// full value into the unit's health and maxHealth.
        /// </summary>
        public static float TestHealth;
        public static float TestMass;
        public static float RoarInterval;
        public static uint TestPrice;
        public static ShowaRodan1956.Motion.RodanFlightSettings Flight;
        public static RodanCombatSettings CombatSettings;
        public static RodanSpecialSettings SpecialSettings;
        public static string AssetFolder;

        private Harmony hooks;
        /// <summary>
        /// Accumulates unscaled seconds and resets once it reaches 1, giving a once-per-second
        /// rescan.
        /// </summary>
        private float fallbackScan;

        private IEnumerator Start()
        {
            {
                {
                    Instance = this;
                    RodanTuningUpgrade.Apply(Config);
                    RoarInterval = Config.Bind("Audio", "RoarInterval", 11.25f, "Battle roar interval in scaled game seconds; independent of animation.").Value;
                    // A non-finite value or anything below 1 reverts to 11.25; for example, 0.5
                    // becomes 11.25.
                    if (float.IsNaN(RoarInterval) || float.IsInfinity(RoarInterval) || RoarInterval < 1f) RoarInterval = 11.25f;
                    TestHealth = Config.Bind("Stats", "Health", 1150000f, "Rodan health.").Value;
                    CombatSettings = RodanCombatSettings.Load(Config);
                    SpecialSettings = RodanSpecialSettings.Load(Config);
                    TestPrice = Config.Bind("TestStats", "Price", 650000U, "Rodan deployment cost.").Value;
                    Flight = new ShowaRodan1956.Motion.RodanFlightSettings
                    {
                        CruiseSpeed = Config.Bind("BasicFlight", "CruiseSpeed", 75f, "Cruise speed in metres per second.").Value,
                        CruiseAltitude = Config.Bind("BasicFlight", "CruiseAltitude", 120f, "Desired root height above terrain, metres.").Value,
                        Acceleration = Config.Bind("BasicFlight", "Acceleration", 12f, "Gradual horizontal acceleration, metres per second squared.").Value,
                        OrbitRadius = Config.Bind("BasicFlight", "CruiseRadius", 80f, "Patrol radius in metres.").Value,
                        AutoTargeting = false,
                        BasicFlightOnly = false,
                        AutoTakeoffOnBattle = true,
                    };
                    // A failure here logs and ends the coroutine before anything is created,
                    // leaving Ready false.
                    try
                    {
                        if (float.IsNaN(TestHealth) || float.IsInfinity(TestHealth) || TestHealth < 1f) throw new ArgumentException("Invalid temporary test stats");
                        // Derived speeds never fall below the cruise speed: cruise 75 gives fast
                        // 125 and dive 160, while cruise 200 gives fast 200 and dive 200. Maximum
                        // altitude works the same way, at least 450 or the cruise altitude.
                        Flight.FastSpeed = Mathf.Max(125f, Flight.CruiseSpeed);
                        Flight.DiveSpeed = Mathf.Max(160f, Flight.FastSpeed);
                        Flight.MaximumAltitude = Mathf.Max(450f, Flight.CruiseAltitude);
                        Flight.Validate();
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError("Rodan configuration invalid: " + ex);
                        yield break;
                    }

                    // Wait for the unit database and the reference mass
                    // rather than guessing IDs.
                    List<UnitBlueprint> units = null;
                    // Real time keeps the wait independent of time scale.
                    float deadline = Time.realtimeSinceStartup + 180f;
                    while (Time.realtimeSinceStartup < deadline)
                    {
                        LandfallUnitDatabase probeDatabase = LandfallUnitDatabase.GetDatabase();
                        if (probeDatabase != null)
                        {
                            // The reference to this list is kept, and the new blueprint is
                            // appended to it later.
                            units = (List<UnitBlueprint>)probeDatabase.GetType().GetField("Units", Flags).GetValue(probeDatabase);
                        }
                        // Every condition must hold on the same frame, including finding the club
                        // template that is cloned below; TestMass is assigned only on success.
                        if (units != null && units.Count > 50 && units.Any(u => u.Name == "UNIT_TRIBAL_CLUB") && RodanReferences.Initialize())
                        {
                            TestMass = RodanReferences.RodanMass;
                            break;
                        }
                        yield return null;
                    }
                    // Reached after a break or after the deadline; TestMass still at 0 means the
                    // reference mass never became available.
                    if (units == null || units.Count < 50 || TestMass <= 0f)
                    {
                        Logger.LogError("Rodan registration timed out; unit database or current Godzilla mass unavailable; no partial unit created");
                        yield break;
                    }

                    try
                    {
                        // The dictionaries below are changed in place, keyed by DatabaseID.
                        DM.LandfallContentDatabase content = DM.ContentDatabase.Instance().LandfallContentDatabase;
                        var field = content.GetType().GetField("m_unitBlueprints", Flags);
                        var dictionary = (Dictionary<DatabaseID, UnitBlueprint>)field.GetValue(content);
                        // Found by field type rather than name; First throws if no such field
                        // exists, which the catch below handles.
                        var factions = (Dictionary<DatabaseID, Faction>)content.GetType().GetFields(Flags).First(f => f.FieldType == typeof(Dictionary<DatabaseID, Faction>)).GetValue(content);
                        var unitId = new DatabaseID(UnitId);
                        // Both checks run before anything is created, so a collision or a missing
                        // faction leaves the databases unchanged.
                        if (dictionary.ContainsKey(unitId)) throw new InvalidOperationException("Rodan unit database ID collision; existing entries were not overwritten");
                        if (!factions.ContainsKey(new DatabaseID(FactionId))) throw new InvalidOperationException("Existing Kaiju faction is not ready");

                        string asset = KaijuProject.Unified.KaijuResources.RodanAssetFolder;
                        AssetFolder = asset;
                        string folder = Path.Combine(asset, "Audio", "Attacks");
                        // The bool setting is passed along with the folder, and warnings are
                        // routed to the plugin log.
                        RodanAttackSoundBank.Load(folder, Config.Bind("Audio", "AttackSounds", true, "Play Rodan's spatial attack Foley.").Value, message => Logger.LogWarning(message));
                        RodanAssets.Prepare(asset);
                        RodanAttackProfiles.Prepare();
                        // The roar loads as a separate coroutine; registration carries on without
                        // waiting for it.
                        StartCoroutine(RodanRoarBank.Load(Path.Combine(asset, "Audio/Rodan_(56)_Roar.ogg"), message => Logger.LogInfo(message)));
                        UnitBlueprint clubTemplate = units.First(u => u.Name == "UNIT_TRIBAL_CLUB");
                        Sprite icon = CreateIcon();
                        TestFaction = factions[new DatabaseID(FactionId)];
                        // The entry is removed by the GUID the new blueprint already holds and
                        // then re-added under UnitId.
                        Blueprint = SLMATool.CreateUnit("拉顿 1956", clubTemplate, TestFaction, icon);
                        // Re-key the blueprint under the fixed ID.
                        dictionary.Remove(Blueprint.Entity.GUID);
                        Blueprint.Entity.GUID = unitId;
                        // The collision check above ensures this Add does not hit an existing key.
                        dictionary.Add(unitId, Blueprint);

                        Blueprint.sizeMultiplier = 1f;
                        Blueprint.forceNoRandomSize = true;
                        // With random sizing narrowed to about 1 ± 0.00001 and forced off, spawned
                        // copies keep the rig's scale.
                        Blueprint.minSizeRandom = .99999f;
                        Blueprint.maxSizeRandom = 1.00001f;
                        // For example, 1,150,000 is stored as 11,500 here.
                        Blueprint.health = TestHealth / 100f;
                        Blueprint.forceCost = TestPrice;
                        // Native movement, weapons, props and spawned children from the club
                        // template are all cleared, leaving only the attached components to drive
                        // the unit.
                        Blueprint.movementSpeedMuiltiplier = 0f;
                        Blueprint.RightWeapon = null;
                        Blueprint.LeftWeapon = null;
                        Blueprint.m_props = new GameObject[0];
                        Blueprint.objectsToSpawnAsChildren = new GameObject[0];
                        Blueprint.UnitDescription = "昭和拉顿 · 利爪与高速掠袭。特殊技包括超音速冲击、强风冲击和火山热浪。火山觉醒期间可使用熔岩俯冲。";
                        // The guard prevents a duplicate entry in the reflected Units list.
                        if (!units.Contains(Blueprint)) units.Add(Blueprint);

                        hooks = new Harmony(Guid);

                        // Single throws if no overload, or more than one, has a by-ref Unit as its
                        // fourth parameter; that parameter is what the postfix receives as __3.
                        var spawn = typeof(UnitBlueprint).GetMethods().Single(m => m.Name == "Spawn" && m.GetParameters().Length > 3 && m.GetParameters()[3].ParameterType == typeof(Unit).MakeByRefType());

                        // A postfix runs after Spawn has assigned the by-ref Unit.
                        hooks.Patch(spawn, null, new HarmonyMethod(typeof(RodanPlugin), "Spawned"));

                        RodanPlacement.Install(hooks);
                        RodanAwakening.InstallDefense(hooks);
                        // Install is attempted only when lava is enabled; a false result only
                        // produces a warning here.
                        if (SpecialSettings.Lava.Enabled && !RodanExactDamage.Install(hooks))
                            Logger.LogWarning("Rodan lava dive disabled: native HP subtraction could not be verified on this build.");
                        RodanSelectionAudio.Initialize(gameObject);
                        // Any exception above skips this line, so Ready stays false.
                        Ready = true;
                        Logger.LogInfo("RODAN_MVP_REGISTERED faction=" + FactionId + " unit=" + UnitId + " temporaryHP=" + TestHealth + " temporaryMass=" + TestMass + " temporaryPrice=" + TestPrice + " bones=65 clips=16 cachedLoadMs=" + RodanAssets.LoadMilliseconds.ToString("F1"));
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError("Rodan MVP initialization failed: " + ex);
                    }
                }
            }
        }

        private static Sprite CreateIcon()
        {
            // The clone is used only for this snapshot and is disposed in the finally block.
            RodanLoadedRig icon = RodanAssets.Clone();
            // Render on a hidden layer away from terrain and units so the camera cannot
            // see the live terrain or any character that happens to be standing nearby.
            icon.Visual.transform.position = new Vector3(0, -5000, 0);
            foreach (Transform transform in icon.Visual.GetComponentsInChildren<Transform>()) transform.gameObject.layer = 30;
            GameObject cameraObject = new GameObject("Rodan deployment icon camera");
            Camera camera = cameraObject.AddComponent<Camera>();
            // Disabled, the camera draws only on the explicit Render call below.
            camera.enabled = false;
            camera.orthographic = true;
            // Size 57 shows 114 units vertically; with aspect 1 the view is square, matching the
            // 256×256 target.
            camera.orthographicSize = 57f;
            camera.aspect = 1f;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(.12f, .14f, .17f, 1f);
            // Render only the dedicated icon layer.
            camera.cullingMask = 1 << 30;
            // The camera sits at offset (65, 48, 125) and aims 25 units above the rig's origin.
            camera.transform.position = icon.Visual.transform.position + new Vector3(65, 48, 125);
            camera.transform.LookAt(icon.Visual.transform.position + Vector3.up * 25);
            camera.nearClipPlane = .1f;
            camera.farClipPlane = 500f;
            GameObject lightObject = new GameObject("Rodan icon key light");
            Light light = lightObject.AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = 1.6f;
            light.cullingMask = 1 << 30;
            light.transform.rotation = Quaternion.Euler(40, -25, 0);
            RenderTexture target = new RenderTexture(256, 256, 24);
            Texture2D texture = new Texture2D(256, 256, TextureFormat.RGBA32, false);
            // ReadPixels reads from RenderTexture.active, so the previous target is saved here and
            // restored afterwards.
            var previousTarget = RenderTexture.active;
            try
            {
                camera.targetTexture = target;
                camera.Render();
                RenderTexture.active = target;
                texture.ReadPixels(new Rect(0, 0, 256, 256), 0, 0);
                texture.Apply();
            }
            finally
            {
                // Cleanup runs even if rendering throws; the texture itself is kept for the
                // sprite.
                RenderTexture.active = previousTarget;
                camera.targetTexture = null;
                Destroy(target);
                Destroy(cameraObject);
                Destroy(light.gameObject);
                icon.Dispose();
            }
            texture.name = "Rodan 1956 deployment icon";
            // Both the texture and the sprite survive scene loads.
            UnityEngine.Object.DontDestroyOnLoad(texture);
            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, 256, 256), new Vector2(.5f, .5f));
            UnityEngine.Object.DontDestroyOnLoad(sprite);
            return sprite;
        }

        /// <summary>
        /// Harmony postfix on Spawn: __3 is the spawned Unit. Other blueprints and null results are
        /// ignored.
        /// </summary>
        private static void Spawned(UnitBlueprint __instance, Unit __3)
        {
            if (Ready && __instance == Blueprint && __3 != null) PrepareSpawn(__3);
        }

        public static void PrepareSpawn(Unit unit)
        {
            // The check makes repeat calls harmless, so the postfix and the fallback scan can both
            // reach the same unit.
            if (unit.GetComponent<RodanSpawn>() == null) unit.gameObject.AddComponent<RodanSpawn>();
        }

        private void Update()
        {
            // These ticks run every frame, whether or not registration succeeded.
            RodanSelectionAudio.Tick();
            RodanLavaBurns.Tick(Time.time);
            if (!Ready) return;
            // Unscaled time keeps the scan running while the game's time scale is 0.
            fallbackScan += Time.unscaledDeltaTime;
            if (fallbackScan < 1f) return;
            fallbackScan = 0;
            // Catches copies of the blueprint that did not pass through the patched Spawn
            // overload.
            foreach (Unit unit in FindObjectsOfType<Unit>())
            {
                if (unit.unitBlueprint == Blueprint && unit.GetComponent<RodanSpawn>() == null) PrepareSpawn(unit);
            }
        }

        private void OnDestroy()
        {
            // Burn state is cleared when the plugin object is destroyed.
            RodanLavaBurns.Clear();
        }

        /// <summary>
        /// Called from RodanSpawn's catch block.
        /// </summary>
        public void Report(Exception e) { Logger.LogError("Rodan unit initialization: " + e); }
    }

    /// <summary>
    /// Attached to each spawned copy. It hides the unit's own renderers, waits for its rig data,
    /// then attaches the cloned model and its bridge along with hit volumes, combat, fly-by
    /// effects, contacts and roar audio.
    /// </summary>
    public sealed class RodanSpawn : MonoBehaviour
    {
        private Renderer[] native;

        public ShowaRodan1956.Motion.RodanTabsBridge Bridge { get; private set; }
        public ShowaRodan1956.Rigging.RodanLoadedRig Rig { get; private set; }
        public double SetupMilliseconds { get; private set; }

        private void Awake()
        {
            // Collected in Awake, before Start clones the rig, so the list holds only the unit's
            // original renderers, including inactive ones.
            native = GetComponentsInChildren<Renderer>(true);
            foreach (var renderer in native) renderer.enabled = false;
        }

        private void LateUpdate()
        {
            // Re-hiding in LateUpdate undoes any re-enabling during the frame; destroyed renderers
            // are skipped.
            if (native != null) foreach (var renderer in native) if (renderer) renderer.enabled = false;
        }

        private IEnumerator Start()
        {
            {
                {
                    // After one frame, it waits up to 5 real seconds for mainRig and then proceeds
                    // even if it never appears.
                    yield return null;
                    var unit = GetComponent<Unit>();
                    float deadline = Time.realtimeSinceStartup + 5;
                    while (unit != null && (unit.data == null || unit.data.mainRig == null) && Time.realtimeSinceStartup < deadline) yield return null;
                    // A missing Unit or missing data causes a throw inside this block, which the
                    // catch below reports.
                    try
                    {
                        var timer = System.Diagnostics.Stopwatch.StartNew();
                        Rig = RodanAssets.Clone();
                        // The body-part layer comes from the first solid collider that has a
                        // rigidbody and is not on layer 23 or 24; it falls back to 9 when none
                        // qualifies.
                        int layer = unit.GetComponentsInChildren<Collider>(true)
                            .Where(c => !c.isTrigger && c.attachedRigidbody != null && c.gameObject.layer != 23 && c.gameObject.layer != 24)
                            .Select(c => c.gameObject.layer)
                            .DefaultIfEmpty(9)
                            .First();
                        Bridge = ShowaRodan1956.Motion.RodanTabsBridge.Attach(unit, Rig, RodanAssets.Bank, RodanPlugin.Flight);
                        // The motor starts paused and kinematic in the ground idle pose, with mass
                        // taken from the reference captured at registration.
                        Bridge.Motor.Paused = true;
                        Bridge.Motor.Body.isKinematic = true;
                        Bridge.Motor.Body.mass = RodanPlugin.TestMass;
                        Bridge.Motor.Player.SampleExact("GroundIdle", 0);
                        // Overrides the blueprint's reduced health with the full configured value.
                        unit.data.health = unit.data.maxHealth = RodanPlugin.TestHealth;
                        // Show the externally driven model; only that model's renderers are considered.
                        unit.AddRenderersToShowHide(Rig.Renderers.Cast<Renderer>().ToArray(), false);
                        var bodyParts = gameObject.AddComponent<RodanHitVolumes>();
                        bodyParts.Initialize(unit, Bridge, Rig, layer);
                        // Order matters: flyby needs combat, and the specials need flyby.
                        var combat = gameObject.AddComponent<RodanCombat>();
                        combat.Initialize(Bridge, RodanPlugin.CombatSettings);
                        var flyby = gameObject.AddComponent<RodanFlybyEffects>();
                        flyby.Initialize(combat);
                        combat.InitializeSpecials(RodanPlugin.SpecialSettings, flyby);
                        gameObject.AddComponent<RodanPhysicalContacts>().Initialize(combat);
                        var roar = gameObject.AddComponent<RodanRoarAudio>();
                        roar.Initialize(Bridge);
                        RodanPlacement.Refresh(unit);
                        // Recorded only when every setup step succeeds.
                        SetupMilliseconds = timer.Elapsed.TotalMilliseconds;
                    }
                    catch (Exception e)
                    {
                        // The clone is disposed only if Attach never returned a bridge.
                        if (Bridge == null && Rig != null) Rig.Dispose();
                        RodanPlugin.Instance.Report(e);
                    }
                }
            }
        }
    }
}
