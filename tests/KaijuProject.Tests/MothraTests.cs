using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using DM;
using Host;
using Landfall.TABS;
using Landfall.TABS.GameState;
using Mothra1961.Flight;
using UnityEngine;
using Xunit;

namespace KaijuProject.Tests
{
    // Mothra 1961. One battle of the start against stock units, small and large, and a larva that outlasts
    // the wind, watched frame by frame; then the rules the jobs rest on (wind cone, skill choice, cooldowns, dive and
    // wind hits). The battle calls' clock is tested in CallClockTests.
    [Collection("world")]
    public class MothraTests
    {
        const string Red = "Mothra 1961";
        // The two tall giants stand in the way of the dive on the large unit.
        const string Blue = "UNIT_TRIBAL_CLUB*10,UNIT_TRIBAL_MAMMOTH*2,UNIT_DYNASTY_SAMURAI_GIANT,UNIT_PIRATE_CANNON*2,Mothra Larva 1961," +
            "UNIT_SECRET_ICEGIANT@-3:5,UNIT_SECRET_ICEGIANT@3:5";
        const float Seconds = 70f;
        const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        readonly WorldFixture fixture;
        public MothraTests(WorldFixture fixture) { this.fixture = fixture; }
        World World => fixture.World;

        static Watch watched;

        sealed class Hit { public string Kind, Victim; public float Amount; }
        sealed class Cast { public MothraSkill Skill; public float Start, End = -1f, WindAtStart, DiveAtStart, WindAtEnd, DiveAtEnd; }

        /// <summary>What the battle printed and what Mothra did in it, frame by frame, then a shot and her death.</summary>
        sealed class Watch
        {
            public Battle Battle; public Unit Mothra; public MothraCombat Combat; public MothraFlightController Flight; public MothraCallAudio Calls;
            // At spawn.
            public bool BodyOnRoot, MainRigIsBody, VisualAttached, Parts;
            public float BodyMass, SpawnHealth, SpawnMaxHealth, VisualScale;
            public int Relays;
            // In battle.
            public readonly List<FlightState> States = new List<FlightState>();
            public readonly List<float> StateTimes = new List<float>();
            public readonly List<Hit> Hits = new List<Hit>();
            public readonly List<Cast> Casts = new List<Cast>();
            public readonly List<float> CallTimes = new List<float>();
            public float BattleStart = -1f, MaxHeight, Travel, EndHealth, WindCarry, WindLift;
            public bool AlwaysDynamic = true, Ordered, Free;
            public int WindTicks, Dust, Pulses, Bursts, CallsBeforeBattle;
            MothraSkill lastSkill; int lastCalls; Vector3 start;
            // A projectile shot after the battle and her death.
            public float ShotDrop, ShotKick, Unresisted, CorpseStartY, CorpseEndY;
            public int ShotsResisted, CorpseBodies, CorpseJoints, PartsOnGround;
            public FlightState DeadState; public bool JointsLinkParts; public string DeadMainRig;

            public void Step(World world)
            {
                if (Mothra == null) Mothra = world.Units.Where(u => u.Blueprint.Name == Red).Select(u => u.Unit).FirstOrDefault();
                if (Mothra == null) return;
                if (Combat == null)
                {
                    var combat = Mothra.GetComponent<MothraCombat>();
                    if (combat == null || combat.Flight == null) return;
                    Combat = combat; Flight = combat.Flight; Calls = Mothra.GetComponent<MothraCallAudio>();
                    combat.DamageApplied += (u, amount, kind) => Hits.Add(new Hit { Kind = kind, Amount = amount, Victim = u.unitBlueprint.Name });
                    BodyOnRoot = Flight.Body.gameObject == Mothra.gameObject; BodyMass = Flight.Body.mass;
                    MainRigIsBody = Mothra.data.mainRig == Flight.Body;
                    SpawnHealth = Mothra.data.health; SpawnMaxHealth = Mothra.data.maxHealth;
                    VisualAttached = Flight.Visual.transform.parent == Mothra.transform; VisualScale = Flight.Visual.transform.lossyScale.y;
                    Relays = Mothra.GetComponentsInChildren<MothraDamageRelay>().Count(r => r.Owner == Mothra && r.GetComponent<Collider>() != null);
                    Parts = Mothra.GetComponent<MothraEffects>() != null && Mothra.GetComponent<MothraDiveEffects>() != null && Calls != null;
                }
                if (ServiceLocator.GetService<GameStateManager>().GameState != GameState.BattleState) return;
                float now = Time.time; Rigidbody body = Flight.Body;
                if (BattleStart < 0f) { BattleStart = now; start = body.position; CallsBeforeBattle = lastCalls = Calls.PlaybackCount; }
                if (!MothraFlightController.Alive(Mothra)) return;
                if (States.Count == 0 || States[States.Count - 1] != Flight.State) { States.Add(Flight.State); StateTimes.Add(now - BattleStart); }
                MaxHeight = Mathf.Max(MaxHeight, body.position.y - Flight.GroundHeight);
                Travel = Mathf.Max(Travel, Vector3.ProjectOnPlane(body.position - start, Vector3.up).magnitude);
                AlwaysDynamic &= !body.isKinematic && body.useGravity;
                if (Flight.Order.Active) Ordered = true; else Free = true;
                if (Combat.Skill != lastSkill)
                {
                    if (lastSkill == MothraSkill.None)
                        Casts.Add(new Cast { Skill = Combat.Skill, Start = now, WindAtStart = Combat.WindRemaining, DiveAtStart = Combat.DiveRemaining });
                    else if (Combat.Skill == MothraSkill.None && Casts.Count > 0)
                    { Cast cast = Casts[Casts.Count - 1]; cast.End = now; cast.WindAtEnd = Combat.WindRemaining; cast.DiveAtEnd = Combat.DiveRemaining; }
                    lastSkill = Combat.Skill;
                }
                if (Calls.PlaybackCount > lastCalls) { CallTimes.Add(now - BattleStart); lastCalls = Calls.PlaybackCount; }
                // How fast the wind carries off and lifts the stock units in it (those it kills too).
                if (Combat.Skill == MothraSkill.Wind)
                    foreach (PlacedUnit u in world.Units.Where(u => u.Team == Team.Blue && u.Blueprint.Name.StartsWith("UNIT_") && u.Unit != null))
                    {
                        Vector3 v = u.Unit.data.mainRig.velocity;
                        WindCarry = Mathf.Max(WindCarry, Vector3.Dot(v, Combat.WindDirection)); WindLift = Mathf.Max(WindLift, v.y);
                    }
            }

            public void Finish(World world)
            {
                EndHealth = Mothra.data.health; WindTicks = Combat.WindTicks;
                var fx = Mothra.GetComponent<MothraEffects>();
                Dust = fx.DustEmitted; Pulses = fx.PulseCount; Bursts = Mothra.GetComponent<MothraDiveEffects>().Bursts;
                if (!MothraFlightController.Alive(Mothra)) return;

                // A heavy projectile strikes one of her hit volumes.
                Collider volume = Mothra.GetComponentsInChildren<MothraDamageRelay>().Select(r => r.GetComponent<Collider>()).First(c => c != null && c.enabled);
                var shot = new GameObject("Test shot").AddComponent<ProjectileHit>();
                shot.damage = 1234f; shot.force = 5e6f; shot.lowMassCap = 1f;
                shot.transform.rotation = Quaternion.LookRotation(Vector3.right);
                float health = Mothra.data.health; Vector3 velocity = Flight.Body.velocity; int resisted = Flight.ResistedProjectiles;
                shot.Hit(volume, volume.bounds.center, null);
                ShotDrop = health - Mothra.data.health;
                EngineLoop.Frame();
                ShotKick = Vector3.Dot(Flight.Body.velocity - velocity, Vector3.right);
                Unresisted = shot.force / Flight.Body.mass; ShotsResisted = Flight.ResistedProjectiles - resisted;
                UnityEngine.Object.Destroy(shot.gameObject);

                // A blow on a hit volume kills her; she falls as a jointed corpse (onto the ground: the field is
                // cleared of the others first, so nobody stands under her).
                foreach (PlacedUnit other in world.Units)
                    if (other.Unit != null && other.Unit != Mothra) UnityEngine.Object.Destroy(other.Unit.gameObject);
                EngineLoop.Frame();
                volume.GetComponent<MothraDamageRelay>().TakeDamage(Mothra.data.health + 1f, Vector3.down, null, DamageType.Impact);
                EngineLoop.Frame();
                DeadState = Flight.State;
                CorpseStartY = Mothra.data.mainRig.position.y;
                EngineLoop.RunSeconds(10f);
                Rigidbody[] parts = Flight.CorpseBodies;
                CorpseBodies = parts.Length; CorpseJoints = Flight.CorpseJointCount;
                JointsLinkParts = parts.SelectMany(p => p.GetComponents<ConfigurableJoint>()).All(j => parts.Contains(j.connectedBody));
                DeadMainRig = Mothra.data.mainRig.name; CorpseEndY = Mothra.data.mainRig.position.y;
                PartsOnGround = parts.Count(p => p.position.y < 3f);
            }
        }

        Watch Watched()
        {
            if (watched != null) return watched;
            var watch = new Watch();
            Action step = () => watch.Step(World);
            EngineLoop.Updated += step;
            try { watch.Battle = fixture.Shared(Red, Blue, Seconds); }
            finally { EngineLoop.Updated -= step; }
            watch.Finish(World);
            return watched = watch;
        }

        Unit Place(Team team, string name, Vector3? at = null) => World.PlaceOne(team, World.FindBlueprint(name), at).Unit;

        static float Number(string line) => float.Parse(line.Substring(line.LastIndexOf(' ') + 1), CultureInfo.InvariantCulture);

        // Registered in Godzilla's faction under its own ID, with the configured price and no weapons.
        [Fact]
        public void M1_RegistersMothraInGodzillasFaction()
        {
            Assert.Contains(World.Lines, l => l.Contains("MOTHRA_REGISTERED faction=54195410 unit=54196111 hp=950000"));
            UnitBlueprint blueprint = World.Content.GetUnitBlueprint(new DatabaseID(54196111));
            Assert.Same(MothraPlugin.Blueprint, blueprint);
            Assert.Equal("Mothra 1961", blueprint.Name);
            Assert.Equal(500000u, blueprint.forceCost);
            Assert.Null(blueprint.RightWeapon);
            Assert.Same(World.Content.GetFaction(new DatabaseID(54195410)), MothraPlugin.Faction);
            Assert.Contains(blueprint, MothraPlugin.Faction.Units);
            Assert.Contains(blueprint, World.UnitDatabase.GetUnitList());
        }

        // The placed unit becomes the flight body (0.55 of Godzilla's mass) with 950,000 health, hit volumes,
        // combat, effects and calls.
        [Fact]
        public void M2_SpawnBecomesTheFlightBody()
        {
            Watch w = Watched();
            Assert.True(w.BodyOnRoot);
            Assert.True(w.MainRigIsBody);
            Assert.Equal(MothraReferences.GodzillaMass * 0.55f, w.BodyMass, 1);
            Assert.Equal(950000f, w.SpawnHealth);
            Assert.Equal(950000f, w.SpawnMaxHealth);
            Assert.True(w.VisualAttached);
            Assert.Equal(0.55f, w.VisualScale, 3);
            Assert.True(w.Relays >= 4, "hit volumes: " + w.Relays);
            Assert.True(w.Parts);
        }

        // The footprint sizes the cursor and the placed unit box, refuses a unit inside it and refuses a Mothra
        // whose footprint would cover a placed unit.
        [Fact]
        public void M3_PlacementFootprint()
        {
            World.ClearField();
            PlacedUnit placed = World.PlaceOne(Team.Red, MothraPlugin.Blueprint);
            var cursorBox = (Transform)typeof(Landfall.TABS.UnitPlacement.PlacementCursor).GetField("m_cursorObject", Private).GetValue(World.Cursor);
            Assert.Equal(129.8f, cursorBox.localScale.x, 2);
            Assert.Equal(49.5f, cursorBox.localScale.z, 2);
            BoxCollider unitBox = placed.Unit.GetComponentsInChildren<BoxCollider>(true).Single(c => c.gameObject.name == "UnitBox");
            Vector3 size = Vector3.Scale(unitBox.size, unitBox.transform.lossyScale);
            Assert.Equal(129.8f, size.x, 2);
            Assert.Equal(16.5f, size.y, 2);
            Assert.Equal(49.5f, size.z, 2);

            UnitBlueprint club = World.FindBlueprint("UNIT_TRIBAL_CLUB");
            Func<UnitBlueprint, float, bool> canPlace = (bp, x) => World.Brush.CanPlace(bp, Team.Red, placed.Point + Vector3.right * x, Quaternion.identity);
            Assert.False(canPlace(club, 50f));
            Assert.True(canPlace(club, 80f));
            Place(Team.Red, "UNIT_TRIBAL_CLUB", placed.Point + Vector3.right * 120f);
            Assert.False(canPlace(MothraPlugin.Blueprint, 180f));
            Assert.True(canPlace(MothraPlugin.Blueprint, 300f));
        }

        // At battle start the body takes off (7.2 s), then flies, free or ordered by combat, held up against gravity
        // by its own forces.
        [Fact]
        public void M4_TakesOffAndFlies()
        {
            Watch w = Watched();
            Assert.Equal(FlightState.Takeoff, w.States[0]);
            Assert.Equal(FlightState.Combat, w.States[1]);
            Assert.InRange(w.StateTimes[1], 7.1f, 7.4f);
            Assert.True(w.AlwaysDynamic);
            Assert.True(w.MaxHeight > 30f, "height " + w.MaxHeight);
            Assert.True(w.Travel > 40f, "travel " + w.Travel);
            Assert.True(w.Ordered && w.Free);
        }

        // A 25 s wind hits every enemy in the cone every 0.2 s (at most 594), kills the small units and carries them
        // off, and raises dust and pressure shells.
        [Fact]
        public void M5_WindBlowsTheConeForTwentyFiveSeconds()
        {
            Watch w = Watched();
            Cast wind = w.Casts.First(c => c.Skill == MothraSkill.Wind);
            Assert.InRange(wind.End - wind.Start, 24.9f, 25.1f);
            Assert.True(w.WindTicks >= 125);
            List<Hit> hits = w.Hits.Where(h => h.Kind == "Wind").ToList();
            Assert.True(hits.Count > 125);
            Assert.All(hits, h => Assert.InRange(h.Amount, 1f, 594.01f));
            Assert.True(w.Battle.Lines.Count(l => l.Contains("UNIT_TRIBAL_CLUB killed by Red#1 Mothra 1961 (Melee)")) >= 8);
            float windSum = hits.Sum(h => h.Amount);
            Assert.InRange(w.Battle.Dealt("Red#1", DamageType.Melee), windSum * 0.999f, windSum * 1.001f);
            Assert.True(w.Dust > 0 && w.Pulses > 0, "dust " + w.Dust + " pulses " + w.Pulses);
            Assert.True(w.WindCarry > 2.5f && w.WindLift > 0.6f, "carried at " + w.WindCarry + ", lifted at " + w.WindLift);
        }

        // The first skill dives on the large unit: 42,900 to the target, 16,500 to the tall giants in its way, with the
        // burst.
        [Fact]
        public void M6_DiveStrikesTheLargeUnit()
        {
            Watch w = Watched();
            Assert.Equal(MothraSkill.DiveAlign, w.Casts[0].Skill);
            Assert.Contains(w.Battle.Lines, l => l.Contains("DEATH Blue#13 UNIT_DYNASTY_SAMURAI_GIANT killed by Red#1 Mothra 1961 (Impact)"));
            List<Hit> primary = w.Hits.Where(h => h.Kind == "DivePrimary").ToList();
            Assert.Contains(primary, h => h.Victim == "UNIT_DYNASTY_SAMURAI_GIANT");
            Assert.All(primary, h => Assert.Equal(42900f, h.Amount));
            List<Hit> collateral = w.Hits.Where(h => h.Kind == "DiveCollateral").ToList();
            Assert.Equal(2, collateral.Count(h => h.Victim == "UNIT_SECRET_ICEGIANT"));
            Assert.All(collateral, h => Assert.Equal(16500f, h.Amount));
            Assert.True(w.Bursts >= primary.Count);
        }

        // While both skills cool down she bites (3,465 to 5,775) the larva that outlasted the wind.
        [Fact]
        public void M7_BitesWhileBothSkillsCoolDown()
        {
            Watch w = Watched();
            List<Hit> bites = w.Hits.Where(h => h.Kind == "Basic").ToList();
            Assert.NotEmpty(bites);
            Assert.All(bites, h => Assert.InRange(h.Amount, 3465f, 5775f));
            Assert.All(w.Casts.Where(c => c.Skill == MothraSkill.Basic), c => Assert.True(c.WindAtStart > 0f && c.DiveAtStart > 0f));
        }

        // Stock projectiles hurt her through her volumes; a projectile's push is mostly resisted (<= 2 m/s kept).
        [Fact]
        public void M8_HitsOnHerVolumesHurtAndKnockbackIsResisted()
        {
            Watch w = Watched();
            Assert.True(w.Battle.Ledger.Where(e => e.Attacker.Contains("UNIT_PIRATE_CANNON")).Sum(e => e.Damage) > 0f);
            Assert.True(w.EndHealth < 950000f);
            Assert.Equal(1234f, w.ShotDrop, 1);
            Assert.Equal(1, w.ShotsResisted);
            Assert.True(w.Unresisted > 100f);
            Assert.InRange(w.ShotKick, -6f, 6f);
        }

        // At death the body gives way to a jointed corpse of its parts, which falls to the ground.
        [Fact]
        public void M9_DeathLeavesAJointedCorpse()
        {
            Watch w = Watched();
            Assert.Contains(World.Lines, l => l.Contains("DEATH Red#1 Mothra 1961"));
            Assert.Equal(FlightState.Dead, w.DeadState);
            Assert.True(w.CorpseBodies > 5, "parts " + w.CorpseBodies);
            Assert.True(w.CorpseJoints > 0 && w.JointsLinkParts);
            Assert.Equal("Thorax", w.DeadMainRig);
            Assert.True(w.CorpseEndY < w.CorpseStartY - 1f, w.CorpseStartY + " -> " + w.CorpseEndY);
            Assert.True(w.PartsOnGround > w.CorpseBodies / 2, w.PartsOnGround + " of " + w.CorpseBodies + " parts on the ground");
        }

        // In battle she calls every 9 s (none before the battle).
        [Fact]
        public void M10_BattleCallsEveryNineSeconds()
        {
            Watch w = Watched();
            Assert.Equal(0, w.CallsBeforeBattle);
            Assert.True(w.CallTimes.Count >= 7, "calls " + w.CallTimes.Count);
            Assert.InRange(w.CallTimes[0], 8.9f, 9.2f);
            for (int i = 1; i < w.CallTimes.Count; i++) Assert.InRange(w.CallTimes[i] - w.CallTimes[i - 1], 8.95f, 9.05f);
            Assert.Contains(w.Calls.Source.clip, MothraCallBank.Clips);
        }

        // Selecting her button plays one of her calls instead of the native vocal; another unit's button stops it.
        [Fact]
        public void M11_SelectionCallReplacesTheVocal()
        {
            World.ClearField();
            EngineLoop.RunSeconds(0.5f);
            int before = MothraSelectionAudio.PlayCount;
            var mothra = new GameObject("Test button Mothra").AddComponent<UnitButton>();
            mothra.Init(MothraPlugin.Blueprint.Entity.GUID, true);
            mothra.SelectUnit(true);
            Assert.Equal(before + 1, MothraSelectionAudio.PlayCount);
            Assert.Null(mothra.LastVocal);
            Assert.True(MothraSelectionAudio.Source.isPlaying);
            Assert.Contains(MothraSelectionAudio.Source.clip, MothraCallBank.Clips);
            Assert.DoesNotContain(World.Sound.GetComponentsInChildren<AudioPlayer>(), p => p.IsPlaying);

            var club = new GameObject("Test button club").AddComponent<UnitButton>();
            club.Init(World.FindBlueprint("UNIT_TRIBAL_CLUB").Entity.GUID, true);
            club.SelectUnit(true);
            Assert.True(club.LastVocal != null && club.LastVocal.IsPlaying);
            Assert.False(MothraSelectionAudio.Source.isPlaying);
            Assert.Equal(before + 1, MothraSelectionAudio.PlayCount);
            UnityEngine.Object.Destroy(mothra.gameObject);
            UnityEngine.Object.Destroy(club.gameObject);
        }

        // With the damage-number plugin present, her wind numbers are merged: at most one number a second per
        // target, the sum of its ticks; other hits keep their own numbers.
        [Fact]
        public void M12_WindDamageNumbersAreMerged()
        {
            Watch w = Watched();
            Assert.Contains(World.Lines, l => l.Contains("MOTHRA_WIND_NUMBERS merged=true maxPerSecond=32"));
            Assert.True(MothraWindFeedback.Captured > MothraWindFeedback.Emitted && MothraWindFeedback.Emitted > 0);
            int larvaWindHits = w.Hits.Count(h => h.Kind == "Wind" && h.Victim == "Mothra Larva 1961");
            List<float> larvaNumbers = w.Battle.Lines.Where(l => l.Contains("DAMAGE_NUMBER Blue Mothra Larva 1961#")).Select(Number).ToList();
            List<float> windNumbers = larvaNumbers.Where(n => n < 3465f).ToList();
            Assert.True(larvaWindHits > 100);
            Assert.InRange(windNumbers.Count, 1, larvaWindHits / 3);
            Assert.Contains(windNumbers, n => n > 594f);
            Assert.Contains(42900f, larvaNumbers.Concat(w.Battle.Lines.Where(l => l.Contains("DAMAGE_NUMBER Blue UNIT_DYNASTY_SAMURAI_GIANT#")).Select(Number)));
        }

        // Wind cone and damage: 66 m wide plus 0.35 per metre ahead, 120 m high plus 0.15 per metre, from just behind
        // her to 2,000 m; 495 a tick at point blank (594 on large units), half at 1,000 m, none at 2,000 m.
        [Fact]
        public void WindConeAndDamage()
        {
            Vector3 o = Vector3.zero, f = Vector3.forward;
            Assert.True(MothraCombat.InWind(o, f, new Vector3(417f, 0f, 1000f), 2f));
            Assert.False(MothraCombat.InWind(o, f, new Vector3(419f, 0f, 1000f), 2f));
            Assert.True(MothraCombat.InWind(o, f, new Vector3(-417f, 271f, 1000f), 2f));
            Assert.False(MothraCombat.InWind(o, f, new Vector3(0f, -273f, 1000f), 2f));
            Assert.True(MothraCombat.InWind(o, f, new Vector3(0f, 0f, -1.9f), 2f));
            Assert.False(MothraCombat.InWind(o, f, new Vector3(0f, 0f, -2.1f), 2f));
            Assert.True(MothraCombat.InWind(o, f, new Vector3(0f, 0f, 2001.9f), 2f));
            Assert.False(MothraCombat.InWind(o, f, new Vector3(0f, 0f, 2002.1f), 2f));
            Assert.Equal(495f, MothraCombat.WindDamage(0f, false), 2);
            Assert.Equal(594f, MothraCombat.WindDamage(-30f, true), 2);
            Assert.Equal(247.5f, MothraCombat.WindDamage(1000f, false), 2);
            Assert.Equal(0f, MothraCombat.WindDamage(2000f, true), 2);
            Assert.Equal(0f, MothraCombat.WindDamage(float.NaN, false));
        }

        // Skill choice and cooldowns: dive on a large unit first, else wind, else dive on the nearest, bite only while
        // both cool down; a skill needs its own cooldown done; cooldowns (wind 40 s, dive 15 s, bite gap 2.8 s) start
        // when a skill ends and do not run outside the battle.
        [Fact]
        public void SkillChoiceAndCooldowns()
        {
            World.ClearField();
            Unit mothra = Place(Team.Red, Red);
            Unit club = Place(Team.Blue, "UNIT_TRIBAL_CLUB");
            EngineLoop.Frame();
            var combat = mothra.GetComponent<MothraCombat>();
            MethodInfo decide = typeof(MothraCombat).GetMethod("Decide", Private);
            MethodInfo finish = typeof(MothraCombat).GetMethod("Finish", Private);
            Func<Unit, Unit, int, MothraSkill> choose = (high, near, low) => (MothraSkill)decide.Invoke(combat, new object[] { high, near, low });
            Action<float, float> cooling = (wind, dive) =>
            {
                typeof(MothraCombat).GetProperty("WindRemaining").SetValue(combat, wind);
                typeof(MothraCombat).GetProperty("DiveRemaining").SetValue(combat, dive);
            };

            cooling(0f, 0f);
            Assert.Equal(MothraSkill.DiveAlign, choose(club, club, 10));
            Assert.Equal(MothraSkill.Wind, choose(null, club, 10));
            Assert.Equal(MothraSkill.Wind, choose(null, club, 0));
            Assert.Equal(MothraSkill.None, choose(null, null, 0));
            cooling(5f, 0f);
            Assert.Equal(MothraSkill.DiveAlign, choose(null, club, 10));
            cooling(0f, 5f);
            Assert.Equal(MothraSkill.Wind, choose(club, club, 0));
            cooling(5f, 5f);
            Assert.Equal(MothraSkill.Basic, choose(club, club, 1));
            Assert.Equal(MothraSkill.None, choose(null, null, 0));

            Assert.False(combat.Begin(MothraSkill.Wind, club));
            Assert.False(combat.Begin(MothraSkill.DiveAlign, club));
            Assert.True(combat.Begin(MothraSkill.Basic, club));
            Assert.False(combat.Begin(MothraSkill.Basic, club));
            finish.Invoke(combat, null);
            Assert.Equal(2.8f, (float)typeof(MothraCombat).GetField("basicDelay", Private).GetValue(combat));
            cooling(0f, 0f);
            Assert.False(combat.Begin(MothraSkill.Basic, club));
            Assert.True(combat.Begin(MothraSkill.Wind, club));
            finish.Invoke(combat, null);
            Assert.Equal(MothraCombat.WindCooldown, combat.WindRemaining);
            Assert.True(combat.Begin(MothraSkill.DiveAlign, club));
            finish.Invoke(combat, null);
            Assert.Equal(MothraCombat.DiveCooldown, combat.DiveRemaining);
            EngineLoop.Frames(10);
            Assert.Equal(40f, combat.WindRemaining);
            Assert.Equal(15f, combat.DiveRemaining);

            // In the battle every wind and dive began with its cooldown done and left it full when it ended.
            Watch w = Watched();
            foreach (Cast cast in w.Casts.Where(c => c.End >= 0f))
            {
                if (cast.Skill == MothraSkill.Wind) { Assert.Equal(0f, cast.WindAtStart); Assert.InRange(cast.WindAtEnd, 39.95f, 40f); }
                if (cast.Skill == MothraSkill.DiveAlign) { Assert.Equal(0f, cast.DiveAtStart); Assert.InRange(cast.DiveAtEnd, 14.95f, 15f); }
            }
        }

        // Dive hits: each unit once per dive; 42,900 to the locked target, which ends the strike; 16,500 to other small
        // units; other large units are spared.
        [Fact]
        public void DiveHitsOncePerUnitAndSparesOtherLargeUnits()
        {
            World.ClearField();
            Unit mothra = Place(Team.Red, Red);
            Unit target = Place(Team.Blue, "UNIT_TRIBAL_CLUB");
            Unit bystander = Place(Team.Blue, "UNIT_TRIBAL_CLUB");
            Unit giant = Place(Team.Blue, "UNIT_DYNASTY_SAMURAI_GIANT");
            var combat = mothra.GetComponent<MothraCombat>();
            Assert.True(MothraRoster.Info(giant).High);
            Assert.True(combat.Begin(MothraSkill.DiveAlign, target));

            combat.DiveContact(giant, giant.transform.position);
            combat.DiveContact(bystander, bystander.transform.position);
            combat.DiveContact(bystander, bystander.transform.position);
            Assert.Equal(4500f, giant.data.health);
            Assert.Equal(100f - 16500f, bystander.data.health);
            Assert.Equal(MothraSkill.DiveAlign, combat.Skill);
            combat.DiveContact(target, target.transform.position);
            Assert.Equal(100f - 42900f, target.data.health);
            Assert.Equal(MothraSkill.DiveRecover, combat.Skill);
            Assert.Equal(2, combat.DiveHits);
        }

        // Wind push: units lighter than the Tree Giant are carried off and lifted, heavier ones barely move.
        [Fact]
        public void WindPushIsGradedByMassAgainstTheTreeGiant()
        {
            World.ClearField();
            Unit club = Place(Team.Blue, "UNIT_TRIBAL_CLUB");
            Unit giant = Place(Team.Blue, "UNIT_SECRET_ICEGIANT");
            EngineLoop.RunSeconds(1f);
            Assert.True(MothraRoster.Info(club).Mass < MothraReferences.TreeMass && MothraRoster.Info(giant).Mass > MothraReferences.TreeMass);
            Vector3 clubBefore = club.data.mainRig.velocity, giantBefore = giant.data.mainRig.velocity;
            MothraRoster.PushWind(club, Vector3.right, 1f);
            MothraRoster.PushWind(giant, Vector3.right, 1f);
            EngineLoop.Frame();
            Vector3 clubKick = club.data.mainRig.velocity - clubBefore, giantKick = giant.data.mainRig.velocity - giantBefore;
            Assert.True(clubKick.x > 5f && clubKick.y > 2f, "club " + clubKick);
            Assert.True(giantKick.x < 0.6f && giantKick.y < 0.3f, "giant " + giantKick);
        }
    }
}
