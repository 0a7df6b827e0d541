/*
 * Registers Mothra as a new unit once the game's unit database and a required ShodaiPlugin are
 * ready, then hooks spawning. Start reads config, checks the asset file and waits. It then clones
 * a template blueprint under a fixed ID and installs the placement, knockback and spawn patches.
 * Ready becomes true only when all of that succeeds. The spawn postfix hides the template's
 * renderers and adds MothraSpawn, which one frame later attaches flight, combat and voice
 * components.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx;
using DM;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace Mothra1961.Flight
{
    [BepInPlugin("cynovo.kaiju.mothra1961", "kaiju project - Mothra 1961", "0.3.0")]
    [BepInDependency("codex.shodaigoji1954.valdalor", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class MothraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set during registration; the patched callbacks compare against it to act only on Mothra.
        /// </summary>
        public static UnitBlueprint Blueprint;
        public static Faction Faction;
        public static string AssetPath;
        public static MothraPlugin Instance;
        public static bool Ready;
        public static int CrowdThreshold = 6;
        public static readonly BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        IEnumerator Start()
        {
            Instance = this;
            uint cost = Config.Bind("Stats", "DeploymentCost", 500000u,
                "Deployment cost; combat stats are fixed to the requested design.").Value;
            // Clamped to 1..1000, so a configured 0 becomes 1.
            CrowdThreshold = Mathf.Clamp(Config.Bind("Skills", "CrowdThreshold", 6,
                "Number of low-value enemies at which wind gets priority.").Value, 1, 1000);
            AssetPath = KaijuProject.Unified.KaijuResources.AdultAssetPath;
            // Without the asset file, the coroutine stops before any blueprint or patch exists.
            if (!File.Exists(AssetPath))
            {
                Logger.LogError("Mothra asset file is missing: " + AssetPath);
                yield break;
            }
            StartCoroutine(MothraCallBank.Load(KaijuProject.Unified.KaijuResources.SharedAudioFolder,
                message => Logger.LogInfo(message)));
            List<UnitBlueprint> units = null;
            bool ready = false;
            // Polls once per frame for up to 3600 frames. Each pass needs more than 50 units and a
            // loaded ShodaiPlugin type whose static Blueprint is set.
            for (int attempt = 0; attempt < 3600; attempt++)
            {
                var database = LandfallUnitDatabase.GetDatabase();
                if (database != null)
                {
                    units = (List<UnitBlueprint>)database.GetType().GetField("Units", Flags).GetValue(database);
                }
                if (units != null && units.Count > 50)
                {
                    var assemblies = AppDomain.CurrentDomain.GetAssemblies();
                    var godzilla = assemblies
                        .Select(a => a.GetType("ShodaiGoji1954.ValdaLor.ShodaiPlugin", false))
                        .FirstOrDefault(t => t != null);
                    ready = godzilla != null && godzilla.GetField("Blueprint").GetValue(null) != null;
                    if (ready)
                    {
                        break;
                    }
                }
                yield return null;
            }
            if (!ready)
            {
                Logger.LogError("Godzilla registration timed out; Mothra was not partially registered.");
                yield break;
            }
            try
            {
                MothraReferences.Initialize(units);
                MothraWindAssets.Load(Path.GetDirectoryName(AssetPath), message => Logger.LogInfo(message));
                bool combineWindNumbers = Config.Bind("Compatibility", "MergeWindDamageIndicators", true,
                    "Combine only Mothra wind floating damage numbers; actual damage timing is unchanged.").Value;
                int windNumberRate = Config.Bind("Compatibility", "WindDamagePopupsPerSecond", 32,
                    "Shared maximum number of merged Mothra wind number displays per second.").Value;
                MothraWindFeedback.Initialize(combineWindNumbers, windNumberRate, message => Logger.LogInfo(message));
                var content = ContentDatabase.Instance().LandfallContentDatabase;
                var factionField = content.GetType().GetFields(Flags)
                    .First(f => f.FieldType == typeof(Dictionary<DatabaseID, Faction>));
                var factions = (Dictionary<DatabaseID, Faction>)factionField.GetValue(content);
                // A missing faction key throws and lands in the catch below.
                Faction = factions[new DatabaseID(54195410)];

                var unitDictionary = (Dictionary<DatabaseID, UnitBlueprint>)content.GetType()
                    .GetField("m_unitBlueprints", Flags).GetValue(content);
                var mothraId = new DatabaseID(54196111);
                if (unitDictionary.ContainsKey(mothraId))
                {
                    // The ID check runs before any blueprint is created, so a clash aborts with
                    // the dictionary unchanged.
                    throw new Exception("Mothra unit ID is already occupied; no existing blueprint was modified.");
                }

                var prewarmTimer = Stopwatch.StartNew();
                // Builds the visual once and destroys it at once, logging how long this took.
                var visual = MothraAssets.CreateVisual(AssetPath);
                UnityEngine.Object.Destroy(visual);
                prewarmTimer.Stop();
                Logger.LogInfo("Mothra shared mesh/animation prewarm ms=" +
                               prewarmTimer.ElapsedMilliseconds);

                var template = units.First(u => u.Name == "UNIT_TRIBAL_CLUB");
                Blueprint = SLMATool.CreateUnit("Mothra 1961", template, Faction,
                    MothraReferences.Godzilla.Entity.GetSpriteIcon());
                // Moves the cloned blueprint from the GUID it was given to the fixed Mothra ID,
                // keeping the dictionary key and Entity.GUID in step.
                unitDictionary.Remove(Blueprint.Entity.GUID);
                Blueprint.Entity.GUID = mothraId;
                unitDictionary.Add(mothraId, Blueprint);

                Blueprint.sizeMultiplier = 1f;
                Blueprint.forceNoRandomSize = true;
                // Random sizing is disabled, and the range is pinned tightly around the 1x
                // multiplier.
                Blueprint.minSizeRandom = 0.99999f;
                Blueprint.maxSizeRandom = 1.00001f;
                Blueprint.health = 9500f;
                Blueprint.forceCost = cost;
                // Strips the club template's weapons, props and spawned children, and zeroes its
                // movement multiplier.
                Blueprint.RightWeapon = null;
                Blueprint.LeftWeapon = null;
                Blueprint.m_props = new GameObject[0];
                Blueprint.objectsToSpawnAsChildren = new GameObject[0];
                Blueprint.movementSpeedMuiltiplier = 0f;
                Blueprint.UnitDescription = "Mothra 1961: HP 950,000; base attack 3,300; mass 0.55 x Shodai Godzilla. Wind 25s/40s cooldown, Dive 15s cooldown. Cooldowns start on cast completion.";
                // Guards against adding the blueprint to the raw Units list twice.
                if (!units.Contains(Blueprint))
                {
                    units.Add(Blueprint);
                }

                MothraPlacement.Install();
                MothraKnockbackHooks.Install();
                MothraSelectionAudio.Initialize(gameObject);
                var harmony = new Harmony("cynovo.kaiju.mothra1961.spawn");
                // Picks the first public Spawn overload whose fourth parameter is a ref Unit; the
                // postfix reads that argument as __3.
                var spawnMethod = typeof(UnitBlueprint).GetMethods().First(m =>
                    m.Name == "Spawn" && m.GetParameters().Length > 3 &&
                    m.GetParameters()[3].ParameterType == typeof(Unit).MakeByRefType());
                harmony.Patch(spawnMethod, postfix: new HarmonyMethod(typeof(MothraPlugin), "Spawned"));
                Ready = true;
                Logger.LogInfo("MOTHRA_REGISTERED faction=54195410 unit=54196111 hp=950000 base=3300 mass=" +
                    MothraReferences.MothraMass + " Mammoth=" + MothraReferences.MammothMass +
                    " SamuraiHeight=" + MothraReferences.SamuraiHeight + " price=" + cost);
            }
            catch (Exception ex)
            {
                // Any failure after the wait is logged here. Statics and patches set before the
                // failing step stay in place, while Ready stays false.
                Logger.LogError("Mothra registration failed: " + ex);
            }
        }

        void Update()
        {
            // Runs every frame, even if registration did not complete.
            MothraWindFeedback.Tick();
            MothraSelectionAudio.Tick();
        }

        static void Spawned(UnitBlueprint __instance, Unit __3)
        {
            if (Blueprint == null || __instance != Blueprint || __3 == null)
            {
                return;
            }
            // Hides every renderer the template spawned with; the Mothra visual added later is
            // registered separately.
            foreach (var renderer in __3.GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = false;
            }
            // Adds MothraSpawn only once per unit.
            if (__3.GetComponent<MothraSpawn>() == null)
            {
                __3.gameObject.AddComponent<MothraSpawn>();
            }
        }

        public void Report(Exception error)
        {
            Logger.LogError(error);
        }
    }

    public sealed class MothraSpawn : MonoBehaviour
    {
        IEnumerator Start()
        {
            // Waits one frame after spawning before building the Mothra parts onto the unit.
            yield return null;
            var unit = GetComponent<Unit>();
            try
            {
                var controller = MothraFlightController.Attach(unit, MothraAssets.CreateVisual(MothraPlugin.AssetPath),
                    new FlightSettings { AutoAttack = false });
                controller.SetMass(MothraReferences.MothraMass);
                // Health is set directly on the unit data, independent of the blueprint's health
                // value.
                unit.data.health = unit.data.maxHealth = 950000f;
                var combat = gameObject.AddComponent<MothraCombat>();
                combat.Initialize(controller);
                var voice = gameObject.AddComponent<MothraCallAudio>();
                voice.Initialize(controller);
                // Registers the new visual's renderers with the unit's show/hide handling, then
                // resizes the placement boxes for this unit.
                unit.AddRenderersToShowHide(controller.Visual.GetComponentsInChildren<Renderer>(true), false);
                MothraPlacement.Refresh(unit);
                MothraRoster.Invalidate(unit);
            }
            catch (Exception e)
            {
                // Errors are logged through the plugin instead of escaping the coroutine.
                MothraPlugin.Instance.Report(e);
            }
        }
    }
}
