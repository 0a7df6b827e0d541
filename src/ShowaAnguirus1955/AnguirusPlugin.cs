/*
 * Registers a custom kaiju unit in TABS once the game's databases are ready, and attaches its
 * runtime behaviour to every spawned copy. The Start coroutine reads and checks the config, then
 * polls for a tribal club blueprint to use as a template and for the kaiju faction. It then
 * resolves the asset folder, loads the roar bank and calls Register. Register loads assets, gait,
 * attack profiles and balance, derives mass from a reference Godzilla, installs Harmony patches
 * and builds the unit under a fixed database ID, undoing its changes if any step throws.
 * AssetReader holds shared checks for the binary asset format, and AnguirusRig maps bone names to
 * transforms in an instantiated model.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using DM;
using HarmonyLib;
using KaijuProject;
using KaijuProject.Unified;
using UnityEngine;
using Landfall.TABS;
using ShodaiGoji1954.ValdaLor;

namespace ShowaAnguirus1955
{
    /// <summary>
    /// The version given to the sibling plugin dependency is a minimum, so BepInEx skips loading
    /// this plugin when that plugin is absent or older; SLMAcore is required because SLMATool
    /// builds the unit.
    /// </summary>
    [BepInPlugin(Id, "kaiju project - Showa Anguirus 1955", Version)]
    [BepInDependency("codex.shodaigoji1954.valdalor", Version)]
    [BepInDependency("org.bepinex.plugins.SLMAcore", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class AnguirusPlugin : BaseUnityPlugin
    {
        public const string Id = "cynovo.kaiju.anguirus1955";
        public const string Version = "0.4.5";
        /// <summary>
        /// Fixed database ID that replaces the GUID SLMATool assigns, so the unit keeps the same
        /// key in the content registry between sessions.
        /// </summary>
        public const int UnitId = 54195_551;
        private const int KaijuFactionId = 54195_410;
        private const uint DefaultCost = 550000;
        private const string KaijuPlugin = "codex.shodaigoji1954.valdalor";
        internal const BindingFlags Fields = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// Owned by Register; on a failed registration every patch under Id is removed through it.
        /// </summary>
        private Harmony hooks;

        public static AnguirusPlugin Instance { get; private set; }
        internal static BepInEx.Logging.ManualLogSource Log { get; private set; }
        public static UnitBlueprint Blueprint { get; private set; }
        public static Faction Faction { get; private set; }
        public static AnguirusAssets Assets { get; private set; }
        public static bool Ready { get; private set; }
        public static Bounds Footprint { get; private set; }
        public static float MetresPerUnit { get; private set; }
        /// <summary>
        /// Read straight from Balance, so Health and BaseAttack are only meaningful after Register
        /// has assigned Balance.
        /// </summary>
        public static float Health { get { return Balance.MaxHealth; } }
        public static float BaseAttack { get { return Balance.BaseAttack; } }
        public static float Mass { get; private set; }
        public static uint Cost { get; private set; }
        public static bool SharedFaction { get; private set; }
        internal static AnguirusGait Gait { get; private set; }
        internal static AnguirusAttackProfile[] Attacks { get; private set; }
        internal static AnguirusAttackProfile[] SpecialAttacks { get; private set; }
        internal static AnguirusBalance Balance { get; private set; }
        internal static ConfigEntry<bool> BasicAttacksEnabled { get; private set; }
        internal static ConfigEntry<bool> SpecialAttacksEnabled { get; private set; }

        /// <summary>
        /// Returns ten times the sibling plugin's IceMass when that is positive and finite,
        /// otherwise the balance file's reference mass. A NaN product fails the greater-than-zero
        /// test and also takes the fallback. Balance must already be loaded.
        /// </summary>
        private float ResolveGodzillaMass()
        {
            float referenceMass = ShodaiPlugin.IceMass * 10f;
            if (referenceMass > 0f && !float.IsInfinity(referenceMass)) {
                Logger.LogInfo("Anguirus mass uses the loaded Godzilla reference.");
                return referenceMass;
            }
            Logger.LogWarning("Loaded Kaiju build has no initialized Godzilla mass. Using the reference mass.");
            return Balance.ReferenceGodzillaMass;
        }

        private void Register(UnitBlueprint basis, List<UnitBlueprint> units, Dictionary<DatabaseID, UnitBlueprint> registry,
            Faction faction, string assetFolder)
        {
            DatabaseID id = new DatabaseID(UnitId);
            // Checks both the registry dictionary and the unit list, so a clash in either aborts
            // before assets are loaded or anything is patched.
            if (registry.ContainsKey(id) || units.Any(u => u != null && u.Entity.GUID == id)) {
                throw new InvalidOperationException("Anguirus unit database ID already in use");
            }
            Assets = AnguirusAssets.Load(assetFolder);
            // Assets stays disposed and null if any later load step throws, so no half-loaded
            // asset set is left behind.
            try {
                Gait = AnguirusGait.Load(Path.Combine(assetFolder, "GaitProfile.bin"), Assets.Animation);
                AnguirusAttackProfile.Load(Assets, out AnguirusAttackProfile[] attacks,
                    out AnguirusAttackProfile[] specials, out AnguirusBalance balance);
                Attacks = attacks;
                SpecialAttacks = specials;
                Balance = balance;
                // Balance is assigned on the line above because both the ratio and
                // ResolveGodzillaMass's fallback read it.
                Mass = Balance.GodzillaMassRatio * ResolveGodzillaMass();
                // The negated comparisons also reject NaN, which fails every ordered comparison,
                // as well as zero, negative and overflowed masses.
                if (!(Mass > 0f) || !(Mass < float.MaxValue)) {
                    throw new InvalidDataException("Invalid resulting Anguirus body mass.");
                }
                // Logged speeds are the gait clip rate times MetresPerUnit times the balance
                // multiplier; turning has no world scale, so only the multiplier applies to it.
                Logger.LogInfo("ANGUIRUS_STATS health=" + Health + " attack=" + BaseAttack +
                    " mass=" + Mass + " walk=" + Gait.Walk.Rate * MetresPerUnit * Balance.WalkRate +
                    " run=" + Gait.Run.Rate * MetresPerUnit * Balance.RunRate + " turn=" + Gait.TurnLeft.Rate * Balance.TurnRate);
            } catch {
                Assets.Dispose();
                Assets = null;
                throw;
            }
            Bounds restBounds = Assets.RestBounds;
            // Converts the rest-pose bounds from model units to metres; for example, a rest length
            // of 9.8 units at the default 6 metres per unit gives 58.8 metres.
            Footprint = new Bounds(restBounds.center * MetresPerUnit, restBounds.size * MetresPerUnit);

            UnitBlueprint container = null;
            // Captured before CreateUnit so the catch block can put back the faction's unit array
            // as it was.
            UnitBlueprint[] previous = faction.Units;
            Sprite icon = null;
            try {
                hooks = new Harmony(Id);
                // Single throws unless exactly one Spawn overload has a by-reference Unit as its
                // fourth parameter. That index must match the __3 parameter Harmony passes to
                // Spawned.
                MethodInfo spawn = typeof(UnitBlueprint).GetMethods().Single(
                    delegate(MethodInfo m) {
                        return m.Name == "Spawn" && m.GetParameters().Length > 3 &&
                            m.GetParameters()[3].ParameterType == typeof(Unit).MakeByRefType();
                    });
                hooks.Patch(spawn, null, new HarmonyMethod(typeof(AnguirusPlugin), "Spawned"));
                AnguirusPlacement.Install(hooks);
                AnguirusSelectionRoar.Install(hooks, gameObject);
                KaijuDamageVolumes.Install();
                AnguirusNativeTargeting.Install(hooks);

                // The icon is rendered before CreateUnit because the unit is created with it.
                icon = CreateIcon();
                container = SLMATool.CreateUnit("安吉拉斯 1955", basis, faction, icon);
                // Moves the blueprint from the GUID CreateUnit gave it to the fixed ID. The
                // earlier duplicate check keeps Add from throwing.
                registry.Remove(container.Entity.GUID);
                container.Entity.GUID = id;
                registry.Add(id, container);
                if (!units.Contains(container)) {
                    units.Add(container);
                }
                container.sizeMultiplier = 1f;
                container.forceNoRandomSize = true;
                // A near-zero random size range, together with forceNoRandomSize, keeps every
                // spawn at scale 1, so Footprint and the logged speeds stay valid.
                container.minSizeRandom = 0.99999f;
                container.maxSizeRandom = 1.00001f;
                // The blueprint health is the balance value divided by 100; a MaxHealth of 60000
                // would be stored as 600.
                container.health = Health / 100f;
                container.forceCost = Cost;
                container.movementSpeedMuiltiplier = 0f;
                // The template's weapons, props and child objects are cleared so that only the
                // kaiju model appears on spawn.
                container.RightWeapon = null;
                container.LeftWeapon = null;
                container.m_props = new GameObject[0];
                container.objectsToSpawnAsChildren = new GameObject[0];
                container.UnitDescription = "1955 年《哥斯拉的逆袭》中的初代安吉拉斯。生命值 " +
                    Health.ToString("N0") + "，基础攻击力 " + BaseAttack.ToString("N0") + "。近战可撕咬、爪击、头槌、背甲撞击与侧向翻滚。";
                Blueprint = container;
                Faction = faction;
                SharedFaction = true;
                // Set last so Spawned starts attaching actors only once every blueprint field
                // above is in place.
                Ready = true;
            } catch {
                // Rollback runs in reverse order: registry and list entries, faction units,
                // patches, icon, then assets, before the exception is rethrown to Start.
                if (container != null) {
                    registry.Remove(container.Entity.GUID);
                    units.Remove(container);
                }
                faction.Units = previous;
                if (hooks != null) {
                    hooks.UnpatchAll(Id);
                }
                // Unity's bool conversion is false both for null and for an already destroyed
                // sprite.
                if (icon) {
                    Destroy(icon.texture);
                    Destroy(icon);
                }
                Assets.Dispose();
                Assets = null;
                throw;
            }
            Logger.LogInfo("ANGUIRUS_REGISTERED unit=" + UnitId + " faction=" + KaijuFactionId +
                " bones=" + Assets.BoneNames.Length + " clips=" + Assets.Animation.Clips.Length +
                " triangles=" + Assets.TriangleCount + " preloadMs=" + Assets.PreloadMilliseconds.ToString("F2"));
        }

        private void Update()
        {
            // Forwards the per-frame tick to AnguirusSelectionRoar, which Register installs with
            // this plugin's GameObject.
            AnguirusSelectionRoar.Tick();
        }

        private Sprite CreateIcon()
        {
            AnguirusRig rig = Assets.Instantiate();
            // Moves the temporary rig far below the scene so it cannot show up in ordinary cameras
            // or touch gameplay objects.
            rig.Visual.transform.position = Vector3.down * 6000f;
            new AnguirusPlayer(rig, Assets.Animation).Play("Idle");
            foreach (Transform t in rig.Visual.GetComponentsInChildren<Transform>(true)) {
                // Layer 30 is set on every child, including inactive ones, and the camera and
                // light cull to that layer only, so the icon shows the rig and nothing else.
                t.gameObject.layer = 30;
            }
            rig.Visual.SetActive(true);
            GameObject cameraObject = new GameObject("Anguirus icon camera");
            GameObject lightObject = new GameObject("Anguirus icon light");
            Camera camera = cameraObject.AddComponent<Camera>();
            // Disabled so the camera draws only when Render is called below and never on its own
            // each frame.
            camera.enabled = false;
            camera.orthographic = true;
            // Leave a little visual air around the full body, so wide
            // animation frames cannot clip into the card corners.
            camera.orthographicSize = 5.0f;
            camera.aspect = 1.0f;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(0.15f, 0.18f, 0.21f, 1f);
            camera.cullingMask = 1 << 30;
            // Aims at a point above the rig's root and frames it from a raised diagonal for a
            // three-quarter view.
            Vector3 center = rig.Visual.transform.position + new Vector3(0f, 1.6f, -0.35f);
            camera.transform.position = center + new Vector3(8f, 4.6f, 6.5f);
            camera.transform.LookAt(center);
            Light light = lightObject.AddComponent<Light>();
            light.type = LightType.Directional;
            light.cullingMask = 1 << 30;
            light.intensity = 1.45f;
            light.transform.rotation = Quaternion.Euler(35f, -40f, 0f);
            RenderTexture target = new RenderTexture(256, 256, 24);
            RenderTexture previous = RenderTexture.active;
            Texture2D texture = new Texture2D(256, 256, TextureFormat.RGB24, false);
            try {
                camera.targetTexture = target;
                camera.Render();
                // ReadPixels copies from the active render texture, so the target must be active
                // before the read. The finally block restores the previous one.
                RenderTexture.active = target;
                texture.ReadPixels(new Rect(0f, 0f, 256f, 256f), 0, 0);
                texture.Apply();
            } catch {
                Destroy(texture);
                throw;
            }
            finally {
                RenderTexture.active = previous;
                camera.targetTexture = null;
                Destroy(target);
                Destroy(cameraObject);
                Destroy(lightObject);
                Destroy(rig.Visual);
            }
            // Both texture and sprite are kept across scene loads because the blueprint keeps
            // using the icon.
            DontDestroyOnLoad(texture);
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, 256f, 256f), new Vector2(0.5f, 0.5f));
            DontDestroyOnLoad(sprite);
            return sprite;
        }

        /// <summary>
        /// Harmony postfix for UnitBlueprint.Spawn, where __3 is the spawned Unit from the fourth
        /// argument. It adds one AnguirusActor only to units spawned from this blueprint, and skips
        /// units that already have one.
        /// </summary>
        private static void Spawned(UnitBlueprint __instance, Unit __3)
        {
            if (Ready && __instance == Blueprint && __3 != null && __3.GetComponent<AnguirusActor>() == null) {
                __3.gameObject.AddComponent<AnguirusActor>();
            }
        }

        internal void Report(string phase, Exception ex)
        {
            Logger.LogError("Anguirus " + phase + ": " + ex);
        }

        private IEnumerator Start()
        {
            // Log and Instance are set before any step that can fail, so Report and other classes
            // can log from the start.
            Log = Logger;
            Instance = this;
            try {
                MetresPerUnit = Config.Bind("Deployment", "MetresPerModelUnit", 6.0f,
                    "Uniform world scale. About 58.8 metres long at the default.").Value;
                ConfigEntry<uint> configuredCost = Config.Bind("Deployment", "Cost", DefaultCost,
                    "Anguirus deployment cost.");
                // A stored cost of exactly 400000 is replaced with DefaultCost and written back to
                // the config entry.
                if (configuredCost.Value == 400000) {
                    configuredCost.Value = DefaultCost;
                }
                Cost = configuredCost.Value;
                BasicAttacksEnabled = Config.Bind<bool>("Combat", "EnableBasicAttacks", true,
                    "Enable autonomous Bite, Claw and Headbutt.");
                SpecialAttacksEnabled = Config.Bind<bool>("Combat", "EnableSpecialAttacks", true,
                    "Enable autonomous ShellRam and RollAttack for suitable targets.");
                // The negated range tests also reject a NaN scale; valid scales run from 1 to 20
                // inclusive, and a zero cost is refused.
                if (!(MetresPerUnit >= 1f) || !(MetresPerUnit <= 20f) || Cost == 0) {
                    throw new ArgumentOutOfRangeException("Deployment", "Invalid Anguirus deployment settings.");
                }
            } catch (Exception ex) {
                Report("configuration", ex);
                yield break;
            }

            FieldInfo unitsField = AccessTools.Field(typeof(LandfallUnitDatabase), "Units");
            List<UnitBlueprint> units = null;
            UnitBlueprint basis = null;
            // Uses real time, so a paused or scaled game clock cannot extend the 180-second wait.
            // Each yield waits one frame before polling again.
            float deadline = Time.realtimeSinceStartup + 180.0f;
            while (Time.realtimeSinceStartup < deadline) {
                LandfallUnitDatabase unitDatabase = LandfallUnitDatabase.GetDatabase();
                units = unitDatabase == null ? null : unitsField.GetValue(unitDatabase) as List<UnitBlueprint>;
                basis = units == null ? null : units.FirstOrDefault(delegate(UnitBlueprint x) {
                    return x != null && x.Name == "UNIT_TRIBAL_CLUB";
                });
                if (basis != null) {
                    break;
                }
                yield return null;
            }
            if (basis == null) {
                Logger.LogError("Anguirus registration timed out waiting for the installed TABS unit database.");
                yield break;
            }

            LandfallContentDatabase content = ContentDatabase.Instance().LandfallContentDatabase;
            // Finds the faction dictionary by field type rather than name; Single throws if no
            // field or more than one field has that type.
            FieldInfo factionsField = content.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .Single(delegate(FieldInfo f) { return f.FieldType == typeof(Dictionary<DatabaseID, Faction>); });
            Dictionary<DatabaseID, Faction> factions = (Dictionary<DatabaseID, Faction>)factionsField.GetValue(content);
            Dictionary<DatabaseID, UnitBlueprint> registry = (Dictionary<DatabaseID, UnitBlueprint>)AccessTools
                .Field(content.GetType(), "m_unitBlueprints").GetValue(content);
            DatabaseID factionId = new DatabaseID(KaijuFactionId);
            Faction faction = null;
            float factionDeadline = Time.realtimeSinceStartup + 20.0f;
            // Waits up to 20 seconds for the faction to appear in the dictionary, checking once
            // per frame.
            while (!factions.TryGetValue(factionId, out faction) && Time.realtimeSinceStartup < factionDeadline) {
                yield return null;
            }
            if (!faction) {
                Logger.LogError("Kaiju Project faction did not initialize; Anguirus was not registered.");
                yield break;
            }

            string assetFolder;
            try {
                assetFolder = KaijuResources.AnguirusAssetFolder;
            } catch (Exception ex) {
                Report("embedded resources", ex);
                yield break;
            }
            string roarFolder = Path.Combine(assetFolder, "Audio");
            // Waits for the roar bank load to finish before registration. Load messages go to the
            // plugin log.
            yield return AnguirusRoarBank.Load(roarFolder,
                message => Logger.LogInfo(message), message => Logger.LogWarning(message));
            try {
                // Registration errors are logged and not rethrown, so a failure leaves the game
                // running without the unit.
                Register(basis, units, registry, faction, assetFolder);
            } catch (Exception ex) {
                Report("registration", ex);
            }
        }
    }

    internal static class AssetReader
    {
        public static void Header(BinaryReader reader, string value)
        {
            // Reads exactly eight bytes; a shorter stream yields a shorter string that cannot
            // match, so a truncated header is also rejected.
            if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != value) {
                throw new InvalidDataException("Invalid Anguirus asset header");
            }
        }

        /// <summary>
        /// Both bounds are inclusive, so a count of minimum or maximum is accepted.
        /// </summary>
        public static int Count(BinaryReader reader, int minimum, int maximum)
        {
            int value = reader.ReadInt32();
            if (value < minimum || value > maximum) {
                throw new InvalidDataException("Invalid Anguirus element count: " + value);
            }
            return value;
        }

        /// <summary>
        /// Names are 1 to 512 bytes of UTF-8. ReadBytes returns fewer bytes at end of stream
        /// instead of throwing, so the length check turns a truncated name into an error.
        /// </summary>
        public static string Name(BinaryReader reader)
        {
            int size = Count(reader, 1, 512);
            byte[] bytes = reader.ReadBytes(size);
            if (bytes.Length != size) {
                throw new EndOfStreamException();
            }
            return Encoding.UTF8.GetString(bytes);
        }

        public static Vector3 Position(BinaryReader reader)
        {
            Vector3 value = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            // The squared magnitude is NaN or infinite when any component is, and it also
            // overflows for very large finite components. For example, x = 2e19 squares to about
            // 4e38, above float's maximum, and is rejected.
            if (float.IsNaN(value.sqrMagnitude) || float.IsInfinity(value.sqrMagnitude)) {
                throw new InvalidDataException("Invalid Anguirus vector");
            }
            return value;
        }

        public static Quaternion Rotation(BinaryReader reader)
        {
            Quaternion value = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            float length = Quaternion.Dot(value, value);
            // Rejects a quaternion whose squared length is more than 0.001 away from 1, then
            // normalizes the accepted value to remove the remaining drift.
            if (float.IsNaN(length) || Mathf.Abs(length - 1f) > 0.001f) {
                throw new InvalidDataException("Invalid Anguirus rotation");
            }
            return value.normalized;
        }

        public static void End(BinaryReader reader)
        {
            // Requires the reader to end exactly at the stream's end, so trailing data after the
            // last element is an error.
            if (reader.BaseStream.Position != reader.BaseStream.Length) {
                throw new InvalidDataException("Unexpected bytes after the Anguirus asset");
            }
        }
    }

    public sealed class AnguirusRig
    {
        public readonly GameObject Visual;
        public readonly Transform[] Bones;
        public readonly SkinnedMeshRenderer[] Renderers;
        private readonly Dictionary<string, Transform> byName;

        internal AnguirusRig(GameObject visual, string[] names)
        {
            Visual = visual;
            // ToDictionary throws on duplicate transform names, so a model whose hierarchy repeats
            // a name cannot be rigged.
            byName = visual.GetComponentsInChildren<Transform>(true).ToDictionary(
                delegate(Transform t) { return t.name; }, delegate(Transform t) { return t; });
            // Bones follows the order of the given names, and a name absent from the hierarchy
            // throws KeyNotFoundException through Bone.
            Bones = names.Select(Bone).ToArray();
            // Inactive renderers are included as well, matching the inactive transforms gathered
            // for the name lookup.
            Renderers = visual.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        }

        public Transform Bone(string name)
        {
            return byName[name];
        }
    }
}
