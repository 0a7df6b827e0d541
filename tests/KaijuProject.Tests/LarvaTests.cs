using System;
using System.Collections.Generic;
using System.Linq;
using DM;
using Host;
using Landfall.TABS;
using Landfall.TABS.GameState;
using Mothra1961.Flight;
using MothraLarva1961;
using UnityEngine;
using Xunit;

namespace KaijuProject.Tests
{
    // Mothra larva 1961. One battle of the start against stock units and an adult Mothra, watched frame by
    // frame; short fights against one far enemy (crawl, slow), a crowd that outlives the hits (rush, bite) and a stock
    // marksman whose shots push and hit hard (knockback, death); placement without a battle. Then the rules the jobs
    // rest on: SilkMath and the silk status (profile, stacking, expiry). The battle roars' clock is tested in CallClockTests.
    [Collection("world")]
    public class LarvaTests
    {
        const string Name = "Mothra Larva 1961";
        const string Blue = "UNIT_TRIBAL_CLUB*8,UNIT_TRIBAL_MAMMOTH,Mothra 1961";
        const float Seconds = 60f;

        readonly WorldFixture fixture;
        public LarvaTests(WorldFixture fixture) { this.fixture = fixture; }
        World World => fixture.World;

        static Watch watched;

        /// <summary>What the larva did in the battle, frame by frame.</summary>
        sealed class Watch
        {
            public Battle Battle;
            public Unit Unit;
            public LarvaController Larva;
            // At spawn.
            public bool OnRoot, MainRigIsBody, Parts;
            public float BodyMass, SpawnHealth, SpawnMaxHealth;
            public int Relays;
            // In battle: call times from the battle's start, and per silked enemy kind its slowest speed factor and
            // its last damage tick.
            public float BattleStart = -1f;
            public int CallsBeforeBattle, CallsAtStart;
            public readonly List<float> CallTimes = new List<float>();
            public readonly Dictionary<string, float> SlowestFactor = new Dictionary<string, float>();
            public readonly Dictionary<string, float> TickDamage = new Dictionary<string, float>();
            public float EndHealth;

            public void Step(World world)
            {
                if (Unit == null)
                {
                    PlacedUnit placed = world.Units.FirstOrDefault(u => u.Blueprint.Name == Name);
                    if (placed == null || placed.Unit.GetComponent<LarvaController>() == null) return;
                    Unit = placed.Unit; Larva = Unit.GetComponent<LarvaController>();
                    OnRoot = Larva.gameObject == Unit.gameObject && Larva.Body.gameObject == Unit.gameObject;
                    MainRigIsBody = Unit.data.mainRig == Larva.Body;
                    BodyMass = Larva.Body.mass; SpawnHealth = Unit.data.health; SpawnMaxHealth = Unit.data.maxHealth;
                    Relays = Unit.GetComponentsInChildren<LarvaDamageRelay>().Count(r => r.Owner == Unit && r.GetComponent<BoxCollider>() != null);
                    Parts = Unit.GetComponent<LarvaCallAudio>() != null && Unit.GetComponent<LarvaRushEffects>() != null &&
                        Larva.Bone("Silk_Emitter").GetComponent<SilkStreamFx>() != null && Larva.Bone("DEF.Head") != null;
                }
                var calls = Unit.GetComponent<LarvaCallAudio>();
                if (world.State.GameState != GameState.BattleState) { CallsBeforeBattle = calls.PlaybackCount; return; }
                if (BattleStart < 0f) { BattleStart = Time.time; CallsAtStart = calls.PlaybackCount; }
                if (calls.PlaybackCount > CallsAtStart + CallTimes.Count) CallTimes.Add(Time.time - BattleStart);
                foreach (PlacedUnit enemy in world.Units.Where(u => u.Team == Team.Blue && u.Unit != null))
                {
                    if (!(enemy.Unit.GetComponent<SilkStatus>() is SilkStatus status)) continue;
                    string kind = enemy.Blueprint.Name;
                    if (status.ActiveFiberCount > 0)
                        SlowestFactor[kind] = Mathf.Min(SlowestFactor.TryGetValue(kind, out float f) ? f : 1f, LarvaSilkStatus.SpeedFactor(enemy.Unit));
                    if (status.DamageTicks > 0) TickDamage[kind] = status.LastDamage;
                }
            }
        }

        Watch Watched()
        {
            if (watched != null) return watched;
            var watch = new Watch();
            Action step = () => watch.Step(World);
            EngineLoop.Updated += step;
            try { watch.Battle = fixture.Shared(Name, Blue, Seconds); }
            finally { EngineLoop.Updated -= step; }
            watch.EndHealth = watch.Unit.data.health;
            return watched = watch;
        }

        /// <summary>One frame of a short fight: the time, the larva's skill and forward speed, and for one enemy its
        /// horizontal speed (for the adult Mothra her commanded speed, and whether she flies free of combat orders),
        /// silk speed factor and distance from the larva's mouth.</summary>
        struct Sample { public float Time, Forward, Speed, Factor, Distance; public LarvaSkill Skill; public bool Free; }

        static Dictionary<string, List<Sample>> approaches = new Dictionary<string, List<Sample>>();

        /// <summary>The larva at its start spot and one enemy placed far ahead, walking or flying at it.</summary>
        List<Sample> Approach(string enemyName, float z, float seconds)
        {
            if (approaches.TryGetValue(enemyName, out List<Sample> cached)) return cached;
            World.ClearField();
            LarvaController larva = Place(Team.Red, Name).Unit.GetComponent<LarvaController>();
            Unit enemy = Place(Team.Blue, enemyName, new Vector3(0f, 0f, z)).Unit;
            var flight = enemy.GetComponent<MothraFlightController>();
            World.StartBattle();
            var samples = new List<Sample>();
            for (float start = Time.time; Time.time - start < seconds;)
            {
                EngineLoop.Frame();
                Rigidbody rig = enemy.data.mainRig;
                Vector3 flat = Vector3.ProjectOnPlane(rig.velocity, Vector3.up), gap = rig.worldCenterOfMass - larva.Bone("Silk_Emitter").position;
                if (flight != null) flat = Vector3.ProjectOnPlane(flight.CommandVelocity, Vector3.up);
                samples.Add(new Sample { Time = Time.time - start, Skill = larva.Skill, Speed = flat.magnitude, Factor = LarvaSilkStatus.SpeedFactor(enemy),
                    Free = flight == null || !flight.Order.Active,
                    Forward = Vector3.Dot(larva.Body.velocity, larva.transform.forward), Distance = Vector3.ProjectOnPlane(gap, Vector3.up).magnitude });
            }
            return approaches[enemyName] = samples;
        }

        /// <summary>What the larva did to a crowd of stock clubs that outlive its hits (an ally among them): its skills
        /// over time, the rush hits (victim, rush number), dust bursts and impact sounds, and its rush and bite damage.</summary>
        sealed class Crowd
        {
            public readonly List<KeyValuePair<float, LarvaSkill>> Skills = new List<KeyValuePair<float, LarvaSkill>>();
            public readonly List<KeyValuePair<Unit, int>> RushHits = new List<KeyValuePair<Unit, int>>();
            public Unit Ally;
            public int Bursts, Sounds;
            public DamageLedger.Entry Rush, Bite;
        }

        static Crowd crowd;

        Crowd CrowdFight()
        {
            if (crowd != null) return crowd;
            var c = new Crowd();
            World.ClearField();
            LarvaController larva = Place(Team.Red, Name).Unit.GetComponent<LarvaController>();
            c.Ally = Place(Team.Red, "UNIT_TRIBAL_CLUB", new Vector3(3f, 0f, -6f)).Unit;
            List<Unit> units = World.Place(Team.Blue, "UNIT_TRIBAL_CLUB*10").Select(p => p.Unit).Concat(new[] { c.Ally }).ToList();
            foreach (Unit u in units) u.data.health = u.data.maxHealth = 1e6f;
            World.StartBattle();
            var health = units.ToDictionary(u => u, u => u.data.health);
            int rushes = 0;
            for (float start = Time.time; Time.time - start < 30f;)
            {
                EngineLoop.Frame();
                if (c.Skills.Count == 0 || c.Skills[c.Skills.Count - 1].Value != larva.Skill)
                {
                    c.Skills.Add(new KeyValuePair<float, LarvaSkill>(Time.time - start, larva.Skill));
                    if (larva.Skill == LarvaSkill.RushPrepare) rushes++;
                }
                foreach (Unit u in units)
                {
                    float drop = health[u] - u.data.health;
                    health[u] = u.data.health;
                    if (drop >= 10000f) c.RushHits.Add(new KeyValuePair<Unit, int>(u, rushes));
                }
            }
            var fx = larva.GetComponent<LarvaRushEffects>();
            c.Bursts = fx.ImpactBursts; c.Sounds = fx.SoundPlays;
            c.Rush = World.Ledger.Entries.Single(e => e.Attacker == "Red#1 " + Name && e.Type == DamageType.Impact);
            c.Bite = World.Ledger.Entries.Single(e => e.Attacker == "Red#1 " + Name && e.Type == DamageType.Flesh);
            return crowd = c;
        }

        /// <summary>What stock shots did to the larva: per shot that struck it alive, the change of its speed along the
        /// shot, and the push a shot gives without armour; then, once a shot killed it, its skill, its horizontal speed and
        /// the marksman's silk slow.</summary>
        sealed class Shooting
        {
            public readonly List<float> Kicks = new List<float>();
            public float Unresisted, SlowBeforeDeath, SlowAfterDeath, SpeedAfterDeath;
            public LarvaSkill DeadSkill;
        }

        static Shooting shooting;

        /// <summary>The larva and a stock marksman beside it (made hard to kill) whose shots push 12 m/s into the larva's
        /// mass and take 140,000 each, until one kills it.</summary>
        Shooting ShotDead()
        {
            if (shooting != null) return shooting;
            var s = new Shooting();
            World.ClearField();
            PlacedUnit placed = Place(Team.Red, Name);
            LarvaController larva = placed.Unit.GetComponent<LarvaController>();
            PlacedUnit marksman = Place(Team.Blue, "UNIT_ANCIENT_ZEUS", new Vector3(40f, 0f, -40f));
            marksman.Unit.data.health = marksman.Unit.data.maxHealth = 1e7f;
            var gun = marksman.Unit.GetComponentInChildren<RangeWeapon>();
            gun.force = larva.Body.mass * 12f; gun.damage = 140000f;
            s.Unresisted = gun.force / larva.Body.mass;
            World.StartBattle();
            Func<int> hits = () => World.Ledger.Entries.Where(e => e.Attacker == marksman.Label).Sum(e => e.Hits);
            int shots = 0;
            for (float start = Time.time; Time.time - start < 20f && !placed.Dead;)
            {
                Vector3 velocity = larva.Body.velocity;
                s.SlowBeforeDeath = LarvaSilkStatus.SpeedFactor(marksman.Unit);
                EngineLoop.Frame();
                Vector3 along = Vector3.ProjectOnPlane(larva.Body.worldCenterOfMass - marksman.Unit.data.mainRig.position, Vector3.up).normalized;
                if (hits() > shots && !placed.Dead) s.Kicks.Add(Vector3.Dot(larva.Body.velocity - velocity, along));
                shots = hits();
            }
            EngineLoop.RunSeconds(1f);
            s.DeadSkill = larva.Skill;
            s.SpeedAfterDeath = Vector3.ProjectOnPlane(larva.Body.velocity, Vector3.up).magnitude;
            s.SlowAfterDeath = LarvaSilkStatus.SpeedFactor(marksman.Unit);
            return shooting = s;
        }

        PlacedUnit Place(Team team, string name, Vector3? at = null) => World.PlaceOne(team, World.FindBlueprint(name), at);

        // Registered in Godzilla's faction under its own ID with the configured price; 6,500 blueprint health.
        [Fact]
        public void L1_RegistersTheLarvaInGodzillasFaction()
        {
            Assert.Contains(World.Lines, l => l.Contains("LARVA_REGISTERED id=54196112 faction=54195410 hp=650000 base=4000 price=300000"));
            UnitBlueprint blueprint = World.Content.GetUnitBlueprint(new DatabaseID(54196112));
            Assert.Same(LarvaPlugin.Blueprint, blueprint);
            Assert.Equal(Name, blueprint.Name);
            Assert.Equal(300000u, blueprint.forceCost);
            Assert.Equal(6500f, blueprint.health);
            Assert.Same(World.Content.GetFaction(new DatabaseID(54195410)), LarvaPlugin.Faction);
            Assert.Contains(blueprint, LarvaPlugin.Faction.Units);
            Assert.Contains(blueprint, World.UnitDatabase.GetUnitList());
        }

        // The placed unit becomes the larva body (1.8 x the adult's mass) with 650,000 health, a relayed hit box
        // per bone, calls, rush effects and the silk stream.
        [Fact]
        public void L2_SpawnBecomesTheLarvaBody()
        {
            Watch w = Watched();
            Assert.True(w.OnRoot);
            Assert.True(w.MainRigIsBody);
            Assert.Equal(LarvaReferences.AdultMass * 1.8f, w.BodyMass, 1);
            Assert.Equal(650000f, w.SpawnHealth);
            Assert.Equal(650000f, w.SpawnMaxHealth);
            Assert.Equal(LarvaAssets.BoneBounds.Count, w.Relays);
            Assert.True(w.Parts);
        }

        // It crawls at the configured speed toward an enemy far ahead, closing in faster than the enemy walks, and
        // stops to spray once the enemy is within silk range.
        [Fact]
        public void L3_CrawlsTowardTheEnemies()
        {
            List<Sample> a = Approach("UNIT_SECRET_ICEGIANT", 220f, 16f);
            List<Sample> before = a.Where(x => x.Time > 1.5f && x.Skill == LarvaSkill.None && x.Factor == 1f).ToList();
            Assert.True(before.Count > 50);
            Assert.All(before, x => Assert.InRange(x.Forward, LarvaPlugin.CrawlSpeed * 0.9f, LarvaPlugin.CrawlSpeed + 0.05f));
            float closing = (before.First().Distance - before.Last().Distance) / (before.Last().Time - before.First().Time);
            Assert.InRange(closing - before.Average(x => x.Speed), LarvaPlugin.CrawlSpeed * 0.9f, LarvaPlugin.CrawlSpeed + 0.05f);
            Sample windup = a.First(x => x.Skill == LarvaSkill.SilkWindup);
            Assert.InRange(windup.Distance, 190f, LarvaRules.SilkRange + 10f);
        }

        // The spray wraps each unit it reaches: 300 a second on units no bigger than the King, 200 on larger ones,
        // with a slow that shrinks with size; stock units (through their movement force) and the adult Mothra (through
        // her flight settings) really move slower for it.
        [Fact]
        public void L4_SilkSprayDamagesAndSlows()
        {
            Watch w = Watched();
            Assert.Contains(w.Battle.Lines, l => l.StartsWith("LARVA_SILK target=Blue UNIT_TRIBAL_CLUB#") && l.Contains(" slow=0.70 seconds=2"));
            Assert.Equal(300f, w.TickDamage["UNIT_TRIBAL_CLUB"]);
            Assert.Equal(0.3f, w.SlowestFactor["UNIT_TRIBAL_CLUB"], 3);
            Assert.Equal(200f, w.TickDamage["UNIT_TRIBAL_MAMMOTH"]);
            Assert.InRange(w.SlowestFactor["UNIT_TRIBAL_MAMMOTH"], 0.5f, 0.9f);
            // Every tick is 200 or 300.
            DamageLedger.Entry silk = w.Battle.Ledger.Single(e => e.Attacker == "Red#1 " + Name && e.Type == DamageType.Normal);
            float small = (silk.Damage - 200f * silk.Hits) / 100f;
            Assert.True(silk.Hits >= 5 && small >= 1f && small <= silk.Hits && Mathf.Abs(small - Mathf.Round(small)) < 0.01f, silk.Damage + " over " + silk.Hits);

            // A stock giant walking in from afar, before and while wrapped.
            List<Sample> giant = Approach("UNIT_SECRET_ICEGIANT", 220f, 16f);
            float wrapped = giant.First(x => x.Factor < 1f).Time, factor = giant.Last().Factor;
            Assert.InRange(factor, 0.6f, 0.95f);
            float free = giant.Where(x => x.Time > 1.5f && x.Time < wrapped).Average(x => x.Speed);
            float slowed = giant.Where(x => x.Time > wrapped + 1f).Average(x => x.Speed);
            Assert.Equal(factor, slowed / free, 2);

            // The adult Mothra cruising in at her top speed (24 m/s): once wrapped, her commanded speed falls at once,
            // before she turns to attack.
            List<Sample> mothra = Approach("Mothra 1961", 520f, 18f);
            wrapped = mothra.First(x => x.Factor < 1f).Time;
            List<Sample> cruise = mothra.Where(x => x.Free && x.Time > wrapped - 2f).ToList();
            Assert.All(cruise.Where(x => x.Time < wrapped), x => Assert.Equal(24f, x.Speed, 1));
            Assert.Contains(cruise, x => x.Time <= wrapped + 0.4f && x.Speed < 23.5f);
        }

        // While silk cools, the body rush hits every enemy in the head's path once per rush, however long it stays
        // there, for 3.5-4 x the base damage, never an ally, with a dust burst and the impact sound.
        [Fact]
        public void L5_BodyRushHitsEachEnemyOncePerRush()
        {
            Crowd c = CrowdFight();
            float silkEnd = c.Skills.First(k => k.Value == LarvaSkill.SilkRecover).Key;
            Assert.True(c.Skills.First(k => k.Value == LarvaSkill.RushPrepare).Key > silkEnd);
            Assert.True(c.RushHits.Count(h => h.Value == 1) >= 2, "victims " + c.RushHits.Count);
            Assert.Equal(c.RushHits.Count, c.RushHits.Distinct().Count());
            Assert.DoesNotContain(c.Ally, c.RushHits.Select(h => h.Key));
            Assert.Equal(c.RushHits.Count, c.Rush.Hits);
            Assert.InRange(c.Rush.Damage / c.Rush.Hits, 14000f, 16000f);
            Assert.True(c.Bursts >= 1 && c.Sounds >= 1);
        }

        // While both skills cool down, the mouth bites (0.9-1.35 x the base damage).
        [Fact]
        public void L6_BitesWhileBothSkillsCoolDown()
        {
            Crowd c = CrowdFight();
            Assert.True(c.Bite.Hits >= 2, "bites " + c.Bite.Hits);
            Assert.InRange(c.Bite.Damage / c.Bite.Hits, 3600f, 5400f);
            foreach (var bite in c.Skills.Where(k => k.Value == LarvaSkill.BasicWindup))
            {
                float silk = c.Skills.Last(k => k.Key <= bite.Key && k.Value == LarvaSkill.SilkWindup).Key;
                float rush = c.Skills.Last(k => k.Key <= bite.Key && k.Value == LarvaSkill.RushRecover).Key;
                Assert.InRange(bite.Key - silk, 0f, LarvaRules.SilkCooldown + 9f);
                Assert.InRange(bite.Key - rush, 0f, LarvaPlugin.Rush.Cooldown + LarvaPlugin.Rush.Recovery);
            }
        }

        // A stock projectile's knockback on the living larva is cut to a tenth.
        [Fact]
        public void L7_ProjectileKnockbackIsResisted()
        {
            Shooting s = ShotDead();
            Assert.True(s.Kicks.Count >= 3, "shots " + s.Kicks.Count);
            Assert.All(s.Kicks, k => Assert.InRange(k, s.Unresisted * 0.05f, s.Unresisted * 0.15f));
        }

        // The enemies' hits on its hit boxes lower its health; a shot kills it: it stops, its skills end and its silk
        // lets go.
        [Fact]
        public void L8_HitsOnItsBoxesLowerItsHealthUntilDeath()
        {
            Watch w = Watched();
            Assert.Equal(650000f - w.EndHealth, w.Battle.Ledger.Where(e => e.Attacker.StartsWith("Blue")).Sum(e => e.Damage), 0);
            Assert.True(w.EndHealth < 600000f);
            Shooting s = ShotDead();
            Assert.Contains(World.Lines, l => l.Contains("DEATH Red#1 " + Name + " killed by Blue#1 UNIT_ANCIENT_ZEUS"));
            Assert.Equal(LarvaSkill.Dead, s.DeadSkill);
            Assert.True(s.SpeedAfterDeath < 0.5f, "speed " + s.SpeedAfterDeath);
            Assert.True(s.SlowBeforeDeath < 1f && s.SlowAfterDeath == 1f, s.SlowBeforeDeath + " -> " + s.SlowAfterDeath);
        }

        // In battle it roars every 9 s (none before the battle).
        [Fact]
        public void L9_BattleRoarsEveryNineSeconds()
        {
            Watch w = Watched();
            Assert.Equal(0, w.CallsBeforeBattle);
            Assert.True(w.CallTimes.Count >= 6, "calls " + w.CallTimes.Count);
            Assert.InRange(w.CallTimes[0], 8.9f, 9.1f);
            for (int i = 1; i < w.CallTimes.Count; i++) Assert.InRange(w.CallTimes[i] - w.CallTimes[i - 1], 8.95f, 9.05f);
            Assert.Contains(w.Unit.GetComponent<LarvaCallAudio>().Source.clip, LarvaCallBank.Clips);
        }

        // Selecting its button plays a larva call instead of the stock vocal; another unit's button stops it.
        [Fact]
        public void L10_SelectionVoiceReplacesTheStockVocal()
        {
            World.ClearField();
            int played = LarvaSelectionAudio.PlayCount, suppressed = LarvaSelectionAudio.SuppressedNativeVocals;
            Place(Team.Red, Name);
            Assert.Equal(played + 1, LarvaSelectionAudio.PlayCount);
            Assert.Equal(suppressed + 1, LarvaSelectionAudio.SuppressedNativeVocals);
            Assert.True(LarvaSelectionAudio.Source.isPlaying);
            Assert.Contains(LarvaSelectionAudio.Source.clip, LarvaCallBank.Clips);
            Place(Team.Blue, "UNIT_TRIBAL_CLUB", new Vector3(0f, 0f, 60f));
            Assert.False(LarvaSelectionAudio.Source.isPlaying);
            Assert.Equal(played + 1, LarvaSelectionAudio.PlayCount);
        }

        // Its footprint (15 x 13 x 61 m) sizes the cursor and the placed unit box, and refuses a second larva
        // whose footprint would overlap it, while a small unit may still stand beside it.
        [Fact]
        public void L11_PlacementFootprint()
        {
            World.ClearField();
            PlacedUnit placed = Place(Team.Red, Name);
            var cursorBox = (Transform)typeof(Landfall.TABS.UnitPlacement.PlacementCursor).GetField("m_cursorObject",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(World.Cursor);
            Assert.Equal(15f, cursorBox.localScale.x, 2);
            Assert.Equal(61f, cursorBox.localScale.z, 2);
            BoxCollider unitBox = placed.Unit.GetComponentsInChildren<BoxCollider>(true).Single(c => c.gameObject.name == "UnitBox");
            Vector3 size = Vector3.Scale(unitBox.size, unitBox.transform.lossyScale);
            Assert.True((size - new Vector3(15f, 13f, 61f)).magnitude < 0.01f, size.ToString());
            Func<string, float, bool> canPlace = (name, x) => World.Brush.CanPlace(World.FindBlueprint(name), Team.Red, placed.Point + Vector3.right * x, Quaternion.identity);
            Assert.False(canPlace(Name, 10f));
            Assert.True(canPlace(Name, 16f));
            Assert.True(canPlace("UNIT_TRIBAL_CLUB", 10f));
        }

        // SilkMath: easing, safe normals, the seeded random and normals carried through a non-uniformly scaled bone.
        [Fact]
        public void SilkMathKeepsItsValuesFiniteAndNormalsTrue()
        {
            Assert.Equal(0.15625f, SilkMath.Ease(0.25f), 5);
            Assert.True(SilkMath.Ease(-1f) == 0f && SilkMath.Ease(2f) == 1f);
            Assert.Equal(Vector3.up, SilkMath.Normal(Vector3.zero, Vector3.up));
            Assert.Equal(Vector3.right, SilkMath.Normal(new Vector3(float.NaN, 0f, 1f), Vector3.right));
            Assert.True((SilkMath.Normal(new Vector3(0f, 3f, 4f), Vector3.up) - new Vector3(0f, 0.6f, 0.8f)).magnitude < 1e-5f);
            Assert.False(SilkMath.Finite(new Vector3(0f, float.PositiveInfinity, 0f)));
            foreach (Vector3 d in new[] { Vector3.up, Vector3.forward, new Vector3(0.1f, 0.99f, 0f).normalized })
            {
                Vector3 p = SilkMath.Perpendicular(d);
                Assert.Equal(0f, Vector3.Dot(p, d), 4);
                Assert.Equal(1f, p.magnitude, 4);
            }
            uint zero = 0;
            Assert.Equal(2f, SilkMath.Range(ref zero, 2f, 5f));
            Assert.Equal(0u, zero);
            uint a = 12345, b = 12345;
            for (int i = 0; i < 200; i++)
            {
                float x = SilkMath.Range(ref a, -3f, 7f);
                Assert.Equal(x, SilkMath.Range(ref b, -3f, 7f));
                Assert.InRange(x, -3f, 7f);
                Assert.Equal(1f, SilkMath.RandomDirection(ref a).magnitude, 4);
                b = a;
            }
            Transform bone = new GameObject("Scaled bone").transform;
            bone.SetPositionAndRotation(new Vector3(3f, 1f, -2f), Quaternion.Euler(20f, 35f, -10f));
            bone.localScale = new Vector3(2f, 1f, 0.5f);
            Vector3 normal = new Vector3(0.3f, 0.8f, -0.5f).normalized, tangent = Vector3.Cross(normal, Vector3.right).normalized;
            Vector3 local = SilkMath.LocalNormal(bone, normal);
            Assert.Equal(0f, Vector3.Dot(local, bone.InverseTransformVector(tangent)), 4);
            Assert.True((SilkMath.WorldNormal(bone, local) - normal).magnitude < 1e-4f);
            UnityEngine.Object.Destroy(bone.gameObject);
        }

        // The silk status: its slow, time and damage follow the target's size against the King's; hits stack into one
        // status (strongest slow, longest time, highest damage per tick, once a second); it ends when its fibers expire
        // or its caster is released, and never ticks past the last fiber.
        [Fact]
        public void SilkStatusStacksTicksAndExpires()
        {
            World.ClearField();
            Unit caster = Place(Team.Red, "UNIT_TRIBAL_CLUB").Unit;
            Unit target = Place(Team.Blue, "UNIT_MEDIEVAL_THEKING", new Vector3(0f, 0f, 40f)).Unit;
            target.data.health = target.data.maxHealth = 1e6f;
            float km = LarvaReferences.KingMass, kh = LarvaReferences.KingHeight, big = Mathf.Pow(64f, 0.25f);
            Vector3 point = target.transform.position, normal = Vector3.back;
            Func<float, float, SilkStatus> hit = (mass, height) => LarvaSilkStatus.ApplyHit(target, caster, mass, height, km, kh, point, normal);
            Assert.Null(LarvaSilkStatus.ApplyHit(target, target, km, kh, km, kh, point, normal));
            Assert.Null(LarvaSilkStatus.ApplyHit(caster, Place(Team.Red, "UNIT_TRIBAL_CLUB", new Vector3(8f, 0f, -20f)).Unit, km, kh, km, kh, point, normal));
            int statuses = LarvaSilkStatus.ActiveStatusCount;

            SilkStatus status = hit(km * 16f, kh * 4f);
            Assert.Equal(0.55f / big, status.SlowFraction, 3);
            Assert.Equal(20f / big, status.Remaining, 2);
            Assert.Equal(1f - status.SlowFraction, LarvaSilkStatus.SpeedFactor(target), 4);
            Assert.Same(status, hit(km, kh));
            Assert.Equal(statuses + 1, LarvaSilkStatus.ActiveStatusCount);
            Assert.Equal(2, status.ActiveFiberCount);
            Assert.Equal(0.55f, status.SlowFraction, 3);
            Assert.Equal(20f, status.Remaining, 2);
            Assert.Equal(0.35f, status.Coverage, 3);

            float start = Time.time, health = target.data.health;
            EngineLoop.RunUntil(() => Time.time - start >= 8.5f, 10f);
            Assert.Equal(8, status.DamageTicks);
            Assert.Equal(300f, status.LastDamage);
            Assert.Equal(2400f, health - target.data.health, 1);
            Assert.Equal(1, status.ActiveFiberCount);
            Assert.Equal(0.25f, status.Coverage, 3);

            EngineLoop.RunUntil(() => Time.time - start >= 21.5f, 15f);
            Assert.InRange(status.DamageTicks, 19, 20);
            Assert.Equal(300f * status.DamageTicks, health - target.data.health, 1);
            Assert.Equal(0, status.ActiveFiberCount);
            Assert.Equal(1f, LarvaSilkStatus.SpeedFactor(target));
            Assert.Equal(statuses, LarvaSilkStatus.ActiveStatusCount);

            // A smaller unit than the King: the strongest slow for the longest time; an unmeasured one counts as large.
            status = hit(km * 0.1f, kh * 0.5f);
            Assert.Equal(0.7f, status.SlowFraction, 3);
            Assert.Equal(28f, status.Remaining, 2);
            LarvaSilkStatus.ReleaseCaster(caster);
            Assert.Equal(0, status.ActiveFiberCount);
            Assert.Equal(1f, LarvaSilkStatus.SpeedFactor(target));
            status = hit(0f, 0f);
            Assert.Equal(0.55f / big, status.SlowFraction, 3);
            start = Time.time;
            EngineLoop.RunUntil(() => Time.time - start >= 1.5f, 3f);
            Assert.Equal(200f, status.LastDamage);
        }
    }
}
