/*
 * Shared gameplay rules and measurements for the larva. These cover liveness, position, battle and
 * enemy checks, a damage relay to the owning unit, and cached mass, height and collider data for
 * units on the field. LarvaRoster rescans all units on a short timer and drops cache entries for
 * units that are gone. LarvaReferences.Initialize must run before reference masses and heights are
 * read. It fills them by reflection from another loaded assembly and from the game's unit list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Landfall.TABS;
using Landfall.TABS.GameState;
using UnityEngine;

namespace MothraLarva1961
{
    public static class LarvaRules
    {
        public const float BaseDamage = 4000f;
        public const float MaxHealth = 650000f;
        public const float SilkRange = 200f;
        public const float SilkCooldown = 30f;

        /// <summary>
        /// A unit at exactly zero health counts as dead, as does one that is inactive in the
        /// hierarchy or flagged dead on either the unit or its data.
        /// </summary>
        public static bool Alive(Unit u)
        {
            return u != null && u.gameObject.activeInHierarchy && !u.dead && u.data != null && !u.data.Dead && u.data.health > 0f;
        }

        /// <summary>
        /// Uses the main rig's centre of mass when there is one, else the transform position, and
        /// Vector3.zero for a null unit.
        /// </summary>
        public static Vector3 Position(Unit u)
        {
            return u != null && u.data != null && u.data.mainRig != null ? u.data.mainRig.worldCenterOfMass :
                (u == null ? Vector3.zero : u.transform.position);
        }

        public static bool Battle
        {
            // If the service lookup throws KeyNotFoundException, the game counts as not in battle.
            get
            {
                try
                {
                    GameStateManager manager = ServiceLocator.GetService<GameStateManager>();
                    return manager != null && manager.GameState == GameState.BattleState;
                }
                catch (KeyNotFoundException) { return false; }
            }
        }

        public static bool Enemy(Unit owner, Unit target)
        {
            return Alive(owner) && Alive(target) && owner != target && owner.Team != target.Team;
        }

        /// <summary>
        /// The infinite-sqrMagnitude check also rejects finite vectors too large to square: x =
        /// 1e20 gives a squared length of 1e40, which overflows float.
        /// </summary>
        public static bool Finite(Vector3 p)
        {
            return !float.IsNaN(p.x) && !float.IsNaN(p.y) && !float.IsNaN(p.z) && !float.IsInfinity(p.sqrMagnitude);
        }
    }

    public sealed class LarvaDamageRelay : Damagable
    {
        public Unit Owner;
        public override void TakeDamage(float amount, Vector3 direction, Unit source, DamageType type)
        {
            // Damage sent while the owner is not alive is dropped.
            if (LarvaRules.Alive(Owner)) Owner.data.healthHandler.TakeDamage(amount, direction, source, type);
        }
    }

    public sealed class LarvaVictimInfo
    {
        public float Mass;
        public float Height;
        public Collider[] Shapes;
    }

    public static class LarvaRoster
    {
        public static Unit[] Units = new Unit[0];
        private static readonly Dictionary<Unit, LarvaVictimInfo> cache =
            new Dictionary<Unit, LarvaVictimInfo>();
        private static float next;

        /// <summary>
        /// Rescans at most once every 0.35 seconds of game time and removes cache entries for
        /// destroyed or dead units.
        /// </summary>
        public static void Refresh()
        {
            if (Time.time < next) return;
            next = Time.time + 0.35f;
            Units = UnityEngine.Object.FindObjectsOfType<Unit>();
            Unit[] gone = cache.Keys.Where(u => u == null || !LarvaRules.Alive(u)).ToArray();
            foreach (Unit u in gone) cache.Remove(u);
        }

        public static void Invalidate(Unit u)
        {
            cache.Remove(u);
            // Zeroing next makes the following Refresh rescan at once.
            next = 0f;
        }

        /// <summary>
        /// Built once per unit and reused until Refresh or Invalidate removes it. Shapes keeps only
        /// enabled, non-trigger colliders outside layers 23 and 24, including those on inactive
        /// objects.
        /// </summary>
        public static LarvaVictimInfo Info(Unit u)
        {
            LarvaVictimInfo v;
            if (cache.TryGetValue(u, out v)) return v;
            v = new LarvaVictimInfo { Mass = LarvaReferences.Mass(u), Height = LarvaReferences.Height(u.unitBlueprint),
                Shapes = u.GetComponentsInChildren<Collider>(true).Where(
                    c => !c.isTrigger && c.enabled && c.gameObject.layer != 23 &&
                    c.gameObject.layer != 24).ToArray() };
            cache.Add(u, v);
            return v;
        }

        /// <summary>
        /// Returns the point nearest origin over the cached colliders that are still enabled and
        /// active, or the unit's position when none qualifies.
        /// </summary>
        public static Vector3 Surface(Unit u, Vector3 origin)
        {
            LarvaVictimInfo v = Info(u);
            Vector3 surface = LarvaRules.Position(u);
            float closest = float.MaxValue;
            foreach (Collider c in v.Shapes)
            {
                if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                Vector3 p = ShowaAnguirus1955.AnguirusCombat.ClosestPoint(c, origin);
                float d = (p - origin).sqrMagnitude;
                if (d < closest) { closest = d; surface = p; }
            }
            return surface;
        }
    }

    public static class LarvaReferences
    {
        public static float AdultMass;
        public static float LarvaMass;
        public static float KingHeight;
        public static float KingMass;
        public static float MammothMass;
        public static UnitBlueprint King, Club, Mammoth, Godzilla;
        private static Func<Unit, bool> silenced;
        public static readonly BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        private static readonly Dictionary<UnitBlueprint, float> heights = new Dictionary<UnitBlueprint, float>();

        /// <summary>
        /// Throws when the ShodaiPlugin type, its blueprint or a positive IceMass is missing, and
        /// First throws when any named blueprint is absent. Adult mass is IceMass × 5.5, so 1000
        /// gives 5500, unless a positive MothraMass is found. Larva mass is 1.8 times that, 9900
        /// here. The silence check is optional.
        /// </summary>
        public static void Initialize(List<UnitBlueprint> units)
        {
            Type kaiju = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("ShodaiGoji1954.ValdaLor.ShodaiPlugin", false)).FirstOrDefault(t => t != null);
            if (kaiju == null) throw new Exception("Kaiju project Godzilla faction is not available");
            Godzilla = (UnitBlueprint)kaiju.GetField("Blueprint").GetValue(null);
            float ice = (float)kaiju.GetField("IceMass").GetValue(null);
            if (ice <= 0f || Godzilla == null) throw new Exception("Godzilla mass reference is not ready");
            AdultMass = ice * 10f * 0.55f;
            Type mothra = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("Mothra1961.Flight.MothraReferences", false)).FirstOrDefault(t => t != null);
            if (mothra != null)
            {
                FieldInfo massField = mothra.GetField("MothraMass");
                if (massField != null && (float)massField.GetValue(null) > 0f) AdultMass = (float)massField.GetValue(null);
            }
            LarvaMass = AdultMass * 1.8f;
            King = units.First(b => b.Name == "UNIT_MEDIEVAL_THEKING");
            Club = units.First(b => b.Name == "UNIT_TRIBAL_CLUB");
            Mammoth = units.First(b => b.Name == "UNIT_TRIBAL_MAMMOTH");
            KingHeight = Height(King);
            KingMass = BlueprintMass(King);
            MammothMass = BlueprintMass(Mammoth);
            Type silence = kaiju.Assembly.GetType("ShodaiGoji1954.ValdaLor.RoarSilence");
            if (silence != null)
            {
                MethodInfo isSilenced = silence.GetMethod("IsSilenced", BindingFlags.Static | BindingFlags.Public);
                if (isSilenced != null) silenced = (Func<Unit, bool>)Delegate.CreateDelegate(typeof(Func<Unit, bool>), isSilenced);
            }
        }

        public static bool Silenced(Unit u) { return silenced != null && silenced(u); }

        /// <summary>
        /// Sums all child rigidbody masses and scales them by the holder and blueprint multipliers
        /// and size squared, never going below 1. Masses summing to 10 with a mass multiplier of 2
        /// and size 1.5 give 10 × 2 × 2.25 = 45.
        /// </summary>
        public static float BlueprintMass(UnitBlueprint bp)
        {
            RigidbodyHolder holder = bp.UnitBase.GetComponentInChildren<RigidbodyHolder>(true);
            return Mathf.Max(1f, bp.UnitBase.GetComponentsInChildren<Rigidbody>(true).Sum(r => r.mass) *
                (holder != null ? holder.massMultiplier : 1f) * bp.massMultiplier * bp.sizeMultiplier * bp.sizeMultiplier);
        }

        /// <summary>
        /// Cached per blueprint. Each skinned mesh is baked, its vertices are taken into root-local
        /// space, and the y span times sizeMultiplier is the height: y from -0.1 to 1.9 at size 2
        /// gives 4. A zero span falls back to 2 × size, and the result never drops below 0.1.
        /// </summary>
        public static float Height(UnitBlueprint bp)
        {
            if (bp == null) return 2f;
            if (bp == LarvaPlugin.Blueprint) return LarvaAssets.Height;
            float cached;
            if (heights.TryGetValue(bp, out cached)) return cached;
            if (bp == Godzilla)
            {
                Type kaiju = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("ShodaiGoji1954.ValdaLor.ShodaiPlugin", false)).First(t => t != null);
                cached = (float)kaiju.GetField("TargetHeight").GetValue(null);
                heights[bp] = cached;
                return cached;
            }
            float low = float.MaxValue, high = float.MinValue;
            GameObject root = bp.UnitBase;
            foreach (SkinnedMeshRenderer renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Mesh mesh = new Mesh();
                renderer.BakeMesh(mesh);
                foreach (Vector3 vertex in mesh.vertices)
                {
                    float y = root.transform.InverseTransformPoint(renderer.transform.TransformPoint(vertex)).y;
                    low = Mathf.Min(low, y);
                    high = Mathf.Max(high, y);
                }
                UnityEngine.Object.Destroy(mesh);
            }
            cached = high > low ? (high - low) * bp.sizeMultiplier : 2f * bp.sizeMultiplier;
            heights[bp] = Mathf.Max(0.1f, cached);
            return heights[bp];
        }

        public static float Mass(Unit u)
        {
            RigidbodyHolder holder = u.GetComponentInChildren<RigidbodyHolder>(true);
            // Without a holder, only active child rigidbodies are found. Distinct stops a
            // rigidbody that is listed twice from being counted twice.
            Rigidbody[] rigs = holder != null ? holder.AllRigs : u.GetComponentsInChildren<Rigidbody>();
            return Mathf.Max(1f, rigs.Where(r => r != null).Distinct().Sum(r => r.mass));
        }
    }
}
