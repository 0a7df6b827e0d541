/*
 * Registers the larva as a new unit once the game database and the required faction plugin are
 * ready, then hooks spawning so each larva gets its controller. Start runs as a coroutine: it
 * reads clamped settings and starts loading audio. It then polls for up to 3600 frames until the
 * unit list is filled and the dependency's Blueprint exists. Only after that does it build,
 * configure and insert the blueprint and install the placement, armour, silk and audio hooks.
 * Spawned hides each new larva and attaches LarvaController at once, or hands off to
 * LarvaDeferredSpawn when the rig is not built yet.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace MothraLarva1961
{
    [BepInPlugin("cynovo.kaiju.mothralarva1961", "kaiju project - Mothra larva 1961", "0.3.0")]
    [BepInDependency("codex.shodaigoji1954.valdalor", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class LarvaPlugin : BaseUnityPlugin
    {
        public static LarvaPlugin Instance;
        public static UnitBlueprint Blueprint;
        public static Faction Faction;
        public static bool Ready;
        public static string AssetFolder;
        public static float SpraySeconds = 6f;
        public static float CrawlSpeed = 4.5f;
        public static readonly LarvaRushSettings Rush = new LarvaRushSettings();

        private IEnumerator Start()
        {
            Instance = this;
            // Config values are clamped after reading; e.g. an EmissionSeconds of 10 becomes 6,
            // and 1 becomes 2.
            uint cost = Config.Bind("Stats", "DeploymentCost", 300000u,
                "Independent larva deployment cost.").Value;
            SpraySeconds = Mathf.Clamp(Config.Bind("Silk", "EmissionSeconds", 6f,
                "Continuous silk emission time, excluding windup and recovery.").Value, 2f, 6f);
            CrawlSpeed = Mathf.Clamp(Config.Bind("Movement", "CrawlSpeed", 4.5f,
                "Ground movement speed in metres per second.").Value, 1f, 8f);
            LarvaController.BasicInterval = Mathf.Clamp(Config.Bind("BasicAttack", "IntervalSeconds", 1.2f,
                "Delay after the mouth attack recovery.").Value, 0.30f, 5f);
            Rush.Bind(Config);
            AssetFolder = KaijuProject.Unified.KaijuResources.LarvaAssetFolder;
            StartCoroutine(LarvaCallBank.Load(KaijuProject.Unified.KaijuResources.SharedAudioFolder,
                message => Logger.LogInfo(message)));

            List<UnitBlueprint> units = null;
            bool dependencyReady = false;
            // Polls once per frame. The unit list must hold more than 50 entries before the
            // dependency is checked.
            for (int frame = 0; frame < 3600; frame++)
            {
                var database = LandfallUnitDatabase.GetDatabase();
                if (database != null)
                    units = (List<UnitBlueprint>)database.GetType()
                        .GetField("Units", LarvaReferences.Flags)
                        .GetValue(database);
                if (units != null && units.Count > 50)
                {
                    // The dependency is found by type name in all loaded assemblies, and it counts
                    // as ready only once its static Blueprint field is non-null.
                    var shodai = AppDomain.CurrentDomain.GetAssemblies()
                        .Select(a => a.GetType("ShodaiGoji1954.ValdaLor.ShodaiPlugin", false))
                        .FirstOrDefault(t => t != null);
                    dependencyReady = shodai != null && shodai.GetField("Blueprint").GetValue(null) != null;
                    if (dependencyReady)
                        break;
                }
                yield return null;
            }

            // On timeout nothing has been registered, so the coroutine stops cleanly.
            if (!dependencyReady)
            {
                Logger.LogError("Larva faction dependency timed out; unit not partially registered");
                yield break;
            }

            try
            {
                LarvaReferences.Initialize(units);
                var stopwatch = Stopwatch.StartNew();
                // Builds and at once destroys one visual, then prewarms the rush effects; the time
                // taken is reported in the final log line.
                var visual = LarvaAssets.CreateVisual(AssetFolder);
                UnityEngine.Object.Destroy(visual);
                LarvaRushEffects.Prewarm(AssetFolder);
                stopwatch.Stop();
                var contentDatabase = DM.ContentDatabase.Instance().LandfallContentDatabase;
                // The first field of this dictionary type is taken; if none exists, First throws,
                // and the catch below logs the failure.
                var factions = (Dictionary<DatabaseID, Faction>)contentDatabase.GetType().GetFields(LarvaReferences.Flags)
                    .First(f => f.FieldType == typeof(Dictionary<DatabaseID, Faction>)).GetValue(contentDatabase);
                Faction = factions[new DatabaseID(54195410)];

                var blueprints = (Dictionary<DatabaseID, UnitBlueprint>)contentDatabase.GetType()
                    .GetField("m_unitBlueprints", LarvaReferences.Flags).GetValue(contentDatabase);
                var id = new DatabaseID(54196112);
                // Registration stops rather than overwrite an existing blueprint with this ID.
                if (blueprints.ContainsKey(id)) throw new Exception("Larva blueprint ID is occupied");

                // The 2x2 size is replaced by the image's real size when LoadImage decodes the
                // PNG.
                var iconTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                ImageConversion.LoadImage(iconTexture, File.ReadAllBytes(Path.Combine(AssetFolder, "LarvaIcon.png")));
                var icon = Sprite.Create(iconTexture, new Rect(0, 0, iconTexture.width, iconTexture.height), new Vector2(0.5f, 0.5f));
                Blueprint = SLMATool.CreateUnit("Mothra Larva 1961", LarvaReferences.Club, Faction, icon);
                // Any entry under the GUID the blueprint was created with is dropped, and the
                // blueprint is re-keyed to the fixed ID.
                blueprints.Remove(Blueprint.Entity.GUID);
                Blueprint.Entity.GUID = id;
                blueprints.Add(id, Blueprint);
                // Scales the club reference up to the larva's height, with a floor of 0.1 to avoid
                // dividing by zero; e.g. heights 60 and 2 give 30.
                Blueprint.sizeMultiplier = LarvaAssets.Height / Mathf.Max(0.1f, LarvaReferences.Height(LarvaReferences.Club));
                // The random size range is pinned to about 1, so every spawned larva has the same
                // size.
                Blueprint.forceNoRandomSize = true; Blueprint.minSizeRandom = .99999f; Blueprint.maxSizeRandom = 1.00001f;
                Blueprint.health = 6500f; Blueprint.forceCost = cost;
                Blueprint.LeftWeapon = Blueprint.RightWeapon = null;
                Blueprint.m_props = new GameObject[0]; Blueprint.objectsToSpawnAsChildren = new GameObject[0];
                Blueprint.movementSpeedMuiltiplier = 0f;
                Blueprint.UnitDescription =
                    "Mothra Larva 1961: HP 650,000; base damage 4,000; 60m body; mass 1.8 x adult Mothra. " +
                    "Silk 200m, 30s cooldown, 200/s (300/s small targets). Ground body rush while silk cools down: " +
                    "3.5-4 x base damage, one main hit per enemy per rush. Both skills cooling: mouth bite 0.9-1.35 x base damage.";
                // Keeps the unit list from getting a second copy if this code runs again.
                if (!units.Contains(Blueprint)) units.Add(Blueprint);
                LarvaPlacement.Install();
                LarvaArmor.Install();
                LarvaSilkStatus.InstallHooks();
                LarvaSelectionAudio.Initialize(gameObject);
                var harmony = new Harmony("cynovo.kaiju.mothralarva1961.spawn");
                // Picks the Spawn overload whose fourth parameter is a ref Unit, because Spawned
                // reads that spawned unit as __3.
                var spawnMethod = typeof(UnitBlueprint).GetMethods()
                    .First(m => m.Name == "Spawn" && m.GetParameters().Length > 3 &&
                        m.GetParameters()[3].ParameterType == typeof(Unit).MakeByRefType());
                harmony.Patch(spawnMethod,
                    postfix: new HarmonyMethod(typeof(LarvaPlugin), nameof(Spawned)));
                // Ready is set only when every step above has succeeded; an exception leaves it
                // false.
                Ready = true;
                Logger.LogInfo("LARVA_REGISTERED id=54196112 faction=54195410 hp=650000 base=4000 price=" +
                    cost + " adultMass=" + LarvaReferences.AdultMass + " larvaMass=" + LarvaReferences.LarvaMass +
                    " prewarmMs=" + stopwatch.ElapsedMilliseconds);
            }
            catch (Exception e)
            {
                Logger.LogError("Larva registration failed: " + e);
            }
        }

        /// <summary>
        /// Renderers are hidden at spawn. Attach runs only when the main rig exists, and otherwise
        /// a deferred component retries.
        /// </summary>
        private static void Spawned(UnitBlueprint __instance, Unit __3)
        {
            if (Blueprint == null || __instance != Blueprint || __3 == null) return;
            foreach (var renderer in __3.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            try
            {
                if (__3.data != null && __3.data.mainRig != null) LarvaController.Attach(__3);
                else __3.gameObject.AddComponent<LarvaDeferredSpawn>();
            }
            catch (Exception e) { Instance.Report(e); }
        }

        private void Update()
        {
            // Selection audio is ticked every frame from the plugin's own Update.
            LarvaSelectionAudio.Tick();
        }

        public void Report(Exception e) { Logger.LogError(e); }
    }

    /// <summary>
    /// Waits up to 120 frames for the unit's main rig, attaches the controller once, and then
    /// removes itself. If the rig never appears, the coroutine ends and the component stays in
    /// place without attaching.
    /// </summary>
    public sealed class LarvaDeferredSpawn : MonoBehaviour
    {
        private IEnumerator Start()
        {
            for (int frame = 0; frame < 120; frame++)
            {
                var unit = GetComponent<Unit>();
                if (unit != null && unit.data != null && unit.data.mainRig != null)
                {
                    try { LarvaController.Attach(unit); }
                    catch (Exception e) { LarvaPlugin.Instance.Report(e); }
                    Destroy(this);
                    yield break;
                }
                yield return null;
            }
        }
    }
}
