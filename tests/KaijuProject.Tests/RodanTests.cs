using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Host;
using Landfall.TABS;
using Landfall.TABS.GameState;
using ShowaRodan1956.Motion;
using ShowaRodan1956.Mvp;
using UnityEngine;
using Xunit;

namespace KaijuProject.Tests
{
    // Rodan 1956. Six battles of the host's world, watched step by step: the start's rows against stock units
    // and flyers; a flyer and a larva 250 m ahead, which Rodan claws and breathes a heatwave on by its own choice; a
    // larva 600 m ahead, far enough for supersonic passes; a Rodan below 40% health after a blow at the start, whose
    // awakening opens the lava dive; then, with its specials turned off in its config file, a samurai giant 300 m ahead
    // that it flies by, and archers in their rows whose arrows hit it and kill it. Then the rules the jobs rest on.
    [Collection("world")]
    public class RodanTests
    {
        const string Rodan = "54195631";
        const string Stock = "UNIT_TRIBAL_CLUB*10,UNIT_VIKING_VALKYRIE*2";
        const string Larva = "Mothra Larva 1961";

        readonly WorldFixture fixture;
        public RodanTests(WorldFixture fixture) { this.fixture = fixture; }

        // Rodan registers as unit 54195631 of faction 54195410 once Godzilla is there, its rig loaded with 65 bones
        // and its animation with 16 clips; the exact-HP hook of the lava dive matched HealthHandler.TakeDamage.
        [Fact]
        public void RegistersAsUnit54195631()
        {
            Assert.True(fixture.Started);
            Assert.Equal(65, RodanAssets.Bank.Bones.Length);
            Assert.Equal(16, RodanAssets.Bank.Clips.Count);
            Assert.Contains(fixture.World.Lines, l => l.Contains("RODAN_MVP_REGISTERED faction=54195410 unit=54195631"));
            Assert.DoesNotContain(fixture.World.Lines, l => l.Contains("Rodan lava dive disabled") || l.Contains("Rodan MVP initialization failed"));
            UnitBlueprint blueprint = fixture.World.FindBlueprint(Rodan);
            Assert.Same(RodanPlugin.Blueprint, blueprint);
            Assert.Contains(blueprint, fixture.World.Content.GetFaction(new DatabaseID(RodanPlugin.FactionId)).Units);
            Assert.Contains(blueprint, fixture.World.UnitDatabase.GetUnitList());
            Assert.Equal(0f, blueprint.movementSpeedMuiltiplier);
            Assert.True(RodanExactDamage.Available);
            Assert.Equal(65, Get().RigBones);
        }

        // A placed Rodan becomes the flying body: full health, its own model, motor body as main rig, hit volumes.
        [Fact]
        public void SpawnConvertsTheUnit()
        {
            Runs r = Get();
            Assert.Equal(1150000f, r.SpawnHealth);
            Assert.True(r.HasParts);
            Assert.True(r.NativeRenderersOff);
            Assert.True(r.MainRigIsMotorBody);
            Assert.Equal(RodanAssets.HitBounds.Count + 1, r.HitVolumes); // a box per hit bone and the body capsule
            Assert.Contains(r.Start.Battle.Lines, l => l.StartsWith("PLACE Red#1 ") && l.EndsWith("health=1150000"));
        }

        // On the ground until the battle, a ground facing turn, takeoff, climb to cruise height and an orbit
        // around home once the enemies are dead; Accelerate in the supersonic pass, Dive and PullUp in the lava dive.
        [Fact]
        public void TakesOffCruisesOrbitsAndDives()
        {
            Runs r = Get();
            var start = r.Start.States;
            Assert.Equal(RodanState.GroundIdle, start[0]);
            Assert.InRange(start.IndexOf(RodanState.TakeOff), 1, start.Count - 2);
            Assert.Contains(start.Skip(start.IndexOf(RodanState.TakeOff)), s => s == RodanState.WingFlap || s == RodanState.Glide || s == RodanState.AirTurn);
            Assert.InRange(r.Start.MaxHeight, 80f, 460f);
            // The last 6 s: no enemy left, so Rodan circles home at about the orbit radius.
            var tail = r.Start.Path.Skip(r.Start.Path.Count - 300).Select(p => Vector3.ProjectOnPlane(p - r.Start.Motor.Home, Vector3.up)).ToList();
            Assert.All(tail, p => Assert.InRange(p.magnitude, r.Start.Motor.Settings.OrbitRadius * 0.4f, r.Start.Motor.Settings.OrbitRadius * 2.5f));
            Assert.True(Vector3.Angle(tail[0], tail[tail.Count - 1]) > 60f);
            Assert.Contains(RodanState.GroundTurn, r.Basic.States);
            Assert.Contains(RodanState.Accelerate, r.Far.States);
            Assert.True(r.Far.MaxSpeed > r.Far.Motor.Settings.FastSpeed);
            Assert.Contains(RodanState.Dive, r.Lava.States);
            Assert.Contains(RodanState.PullUp, r.Lava.States);
        }

        // Rodan's own choice of strike claws the larva: 9000 x 0.9..1.35.
        [Fact]
        public void ClawStrikeLands()
        {
            Runs r = Get();
            Assert.Contains(RodanState.ClawAttack, r.Basic.States);
            var claw = r.Basic.Hits.First(h => h.Kind == RodanAttackKind.Claw);
            Assert.Equal(Larva, claw.Victim);
            Assert.False(claw.Exposed);
            Assert.InRange(claw.Amount, 9000f * 0.9f, 9000f * 1.35f);
        }

        // With its specials off, Rodan's own choice flies by the samurai giant at speed: 9000 x 3.6..5, +30% against
        // a victim above half health.
        [Fact]
        public void FlybyStrikesAtSpeed()
        {
            Runs r = Get();
            Assert.Contains(RodanState.FlybyAttack, r.Flyby.States);
            var flyby = r.Flyby.Hits.First(h => h.Kind == RodanAttackKind.Flyby);
            Assert.Equal("UNIT_DYNASTY_SAMURAI_GIANT", flyby.Victim);
            Assert.InRange(flyby.Amount, 9000f * 3.6f * 1.3f, 9000f * 5f * 1.3f);
            Assert.True(r.Flyby.Battle.Dealt("Red#1", DamageType.Flesh) > flyby.Amount * 0.5f);
        }

        // The clawed larva stays exposed, so the next claw on it deals 10% more.
        [Fact]
        public void ClawExposesTheVictim()
        {
            Runs r = Get();
            var claws = r.Basic.Hits.Where(h => h.Victim == Larva && h.Kind == RodanAttackKind.Claw).ToList();
            Assert.True(claws.Count >= 2);
            Assert.False(claws[0].Exposed);
            Assert.True(claws[1].Exposed);
            Assert.InRange(claws[1].Amount, 9000f * 0.9f * 1.1f, 9000f * 1.35f * 1.1f);
        }

        // A blow of more than 1.5% of its health in flight sends Rodan into hit recovery.
        [Fact]
        public void HeavyBlowInFlightStartsHitRecovery()
        {
            Runs r = Get();
            Assert.True(r.Recovered);
        }

        // From 600 m the supersonic pass lines up, accelerates past the fast speed and bursts the larva.
        [Fact]
        public void SupersonicPassBurstsTheTarget()
        {
            Runs r = Get();
            Assert.True(r.Passes >= 1);
            Assert.InRange(r.SupersonicTicks, 6, 1000);
            Assert.True(r.Far.Battle.Dealt("Red#1", DamageType.Flesh) >= 6 * 9000f * 0.75f);
        }

        // The ground gale opens the start's battle and kills every stock unit in its cone (12 ticks of 0.24 x
        // 9000 with falloff); in the air a gale is cast on the far larva.
        [Fact]
        public void GaleOpensOnTheGroundAndBlowsInTheAir()
        {
            Runs r = Get();
            Assert.True(r.Start.GaleGrounded);
            Assert.Equal(12, r.Start.Battle.Lines.Count(l => l.Contains("DEATH Blue#") && l.Contains("killed by Red#1") && l.Contains("(Flesh)")));
            Assert.True(r.Start.Combat.Gale.Ticks >= 12);
            Assert.True(r.Far.GaleAirborne || r.Basic.GaleAirborne);
        }

        // The heatwave aims and discharges its pulses on the larva; what the larva loses meanwhile is at least one
        // pulse at the range's end (40% of 0.18 x 9000).
        [Fact]
        public void HeatwaveDischargesPulses()
        {
            Runs r = Get();
            Assert.True(r.BasicHeatwaves >= 1);
            Assert.Equal(RodanHeatwaveSettings.PulseCount * r.BasicHeatwaves, r.BasicHeatwavePulses);
            Assert.InRange(r.BasicHeatLoss, 9000f * 0.18f * 0.4f, r.BasicHeatwavePulses * 9000f * 0.18f * 1.1f * 1.74f);
        }

        // Four released specials awaken Rodan (flight x1.2); so does health under 40%.
        [Fact]
        public void AwakensAfterFourSpecialsOrBelow40Percent()
        {
            Runs r = Get();
            Assert.True((r.FarCauses & RodanAwakeningTrigger.FourSpecials) != 0);
            Assert.True(r.Far.Awake);
            Assert.Equal(RodanAwakening.FlightSpeed, r.Far.MaxFlightSpeedMultiplier);
            Assert.True((r.LavaCauses & RodanAwakeningTrigger.LowHealth) != 0);
        }

        // Awakened, Rodan climbs, dives through the larva at speed and sets it burning: 100 HP a second.
        [Fact]
        public void LavaDiveImpactsAndBurns()
        {
            Runs r = Get();
            Assert.True(r.LavaImpacts >= 1 && r.LavaHits >= 1);
            Assert.True(r.LavaSpeed >= RodanLavaSettings.MinimumImpactSpeed);
            Assert.True(r.Lava.Burns.Count >= 5);
            Assert.All(r.Lava.Burns, loss => Assert.Equal(100f, loss));
            Assert.True(r.Lava.Battle.Dealt("Red#1", DamageType.Kill) >= 500f);
        }

        // Selecting Rodan plays its roar instead of the native vocal; in battle it roars every 11.25 s and its
        // strikes play their Foley.
        [Fact]
        public void RoarsAndAttackSounds()
        {
            Runs r = Get();
            Assert.Equal(1, r.SelectionRoars);
            Assert.Equal(1, r.SuppressedVocals);
            Assert.Equal(2, r.StartRoars);
            Assert.True(r.BasicAttackSounds >= 3);
        }

        // Rodan's placement box takes its footprint, so a club cannot stand inside it, and Rodan cannot be placed
        // over a unit.
        [Fact]
        public void PlacementUsesTheFootprint()
        {
            Runs r = Get();
            Assert.True(Vector3.Distance(r.Footprint.size, r.UnitBox.size) < 0.01f);
            Assert.Equal(r.Footprint.size.x, r.CursorScale.x, 3);
            Assert.Equal(r.Footprint.size.z, r.CursorScale.z, 3);
            Assert.False(r.ClubInsideFootprint);
            Assert.True(r.ClubBesideFootprint);
            Assert.False(r.RodanOverClub);
        }

        // Stock archers' arrows land on its hit volumes and each lowers Rodan's health by an archer's 45.
        [Fact]
        public void HitsOnVolumesLowerHealth()
        {
            Runs r = Get();
            Assert.True(r.ArrowHits >= 1);
            Assert.Equal(45f * r.ArrowHits, r.ArrowDrop, 0);
        }

        // Killed by an archer's arrow, Rodan's body is let go (rotation free) and falls; combat stops.
        [Fact]
        public void DeathLetsTheBodyFall()
        {
            Runs r = Get();
            Assert.Contains(r.Arrows.Battle.Lines, l => l.Contains("DEATH Red#1 ") && l.Contains(" killed by Blue#") && l.Contains("UNIT_MEDIEVAL_ARCHER"));
            Assert.Equal(RodanState.Dead, r.DeadState);
            Assert.Equal(RigidbodyConstraints.None, r.DeadConstraints);
            Assert.Equal(RodanCombatState.Dead, r.DeadCombat);
            Assert.True(r.CorpseDrop > 2f);
        }

        // Burns: one 100 HP tick a second, a reapplied burn keeps its cadence and only ends later; 25..36 s.
        [Fact]
        public void BurnScheduleTicksOncePerSecondAndExtends()
        {
            var burn = new RodanBurnSchedule();
            burn.Refresh(10, 3);
            Assert.False(burn.Pop(10.5));
            Assert.True(burn.Pop(11)); Assert.False(burn.Pop(11));
            Assert.True(burn.Pop(12));
            burn.Refresh(12.5, 3);
            Assert.Equal(15.5, burn.End, 6);
            Assert.True(burn.Pop(13)); Assert.True(burn.Pop(14)); Assert.True(burn.Pop(15));
            Assert.False(burn.Pop(16));
            Assert.True(burn.Finished(15.5));
            Assert.Equal(25, RodanLavaSettings.BurnSeconds(0f));
            Assert.Equal(31, RodanLavaSettings.BurnSeconds(0.5f));
            Assert.Equal(36, RodanLavaSettings.BurnSeconds(1f));
        }

        // Special clocks: 22.5% (or 50%) of the nominal cooldown; each basic hit takes 5% off a running clock.
        [Fact]
        public void SpecialCooldownsScaleAndShrinkWithBasicHits()
        {
            var clocks = new RodanSpecialCooldowns();
            clocks.Register(RodanSpecialKind.Gale, 35f);
            clocks.RegisterFixed(RodanSpecialKind.Heatwave, 24f);
            Assert.Equal(0f, clocks.Remaining(RodanSpecialKind.Gale, 0f));
            clocks.Start(RodanSpecialKind.Gale, 10f);
            Assert.Equal(7.875f, clocks.Remaining(RodanSpecialKind.Gale, 10f), 4);
            clocks.ReduceAfterBasicHit(11f);
            Assert.Equal(7.875f - 1f - 0.39375f, clocks.Remaining(RodanSpecialKind.Gale, 11f), 3);
            Assert.Equal(0f, clocks.Remaining(RodanSpecialKind.Heatwave, 11f));
            clocks.Start(RodanSpecialKind.Heatwave, 0f);
            Assert.Equal(12f, clocks.Remaining(RodanSpecialKind.Heatwave, 0f), 4);
            clocks.ReduceAfterBasicHit(11.9f);
            Assert.Equal(0f, clocks.Remaining(RodanSpecialKind.Heatwave, 11.9f));
            clocks.Reset();
            Assert.Equal(0f, clocks.Remaining(RodanSpecialKind.Gale, 0f));
            Assert.Throws<KeyNotFoundException>(() => clocks.Remaining(RodanSpecialKind.Supersonic, 0f));
        }

        // Lava route: reachable speed over a runway (a zero runway keeps the initial speed), the lead distance of the dive (167..615 m), the gale falloff.
        [Fact]
        public void LavaRouteSpeedsAndLeadDistance()
        {
            Assert.Equal(145.24f, RodanLavaFlight.SpeedAtDistance(100f, 300f, 20f, 0.5f), 2);
            Assert.Equal(100f, RodanLavaFlight.SpeedAtDistance(100f, -50f, 20f, 0.5f), 2);
            Assert.Equal(167f, RodanLavaFlight.LeadDistance(0f, 0f, 0f, 0.65f));
            Assert.Equal(615f, RodanLavaFlight.LeadDistance(420f, 300f, 300f, 0.65f));
            float shallow = RodanLavaFlight.LeadDistance(60f, 42f, 220f, 0.65f), steep = RodanLavaFlight.LeadDistance(150f, 42f, 220f, 0.65f);
            Assert.InRange(shallow, 167f, steep - 1f);
            Assert.Equal(1f, RodanGale.DamageFactor(0f)); Assert.Equal(0.5f, RodanGale.DamageFactor(250f)); Assert.Equal(0f, RodanGale.DamageFactor(600f));
        }

        // Damage rolls: the kind's multiplier range, +30% flyby on a healthy victim, +10% once clawed, the special and
        // lava factors, and knockback that fades with the victim's mass.
        [Fact]
        public void DamageRollsExposureAndKnockback() => Isolated(() =>
        {
            World world = fixture.World;
            world.ClearField();
            Unit larva = world.PlaceOne(Team.Blue, world.FindBlueprint(Larva), new Vector3(0f, 0f, 80f)).Unit;
            var settings = new RodanCombatSettings();
            Assert.Equal(8100f, RodanDamage.Resolve(settings, RodanAttackKind.Claw, larva, 0f).Amount, 1);
            Assert.Equal(12150f, RodanDamage.Resolve(settings, RodanAttackKind.Claw, larva, 1f).Amount, 1);
            RodanDamageRoll healthy = RodanDamage.Resolve(settings, RodanAttackKind.Flyby, larva, 0.5f);
            Assert.True(healthy.HealthyFlyby); Assert.Equal(9000f * 4.3f * 1.3f, healthy.Amount, 0);
            float full = larva.data.health;
            larva.data.health = larva.data.maxHealth * 0.5f;
            Assert.False(RodanDamage.Resolve(settings, RodanAttackKind.Flyby, larva, 0.5f).HealthyFlyby);
            larva.data.health = full;
            RodanDamageRoll first = RodanDamage.Apply(settings, RodanAttackKind.Claw, null, larva, Vector3.forward, 0f);
            Assert.False(first.Exposed); Assert.Equal(full - 8100f, larva.data.health, 0);
            Assert.True(RodanClawExposure.Has(larva));
            Assert.Equal(8910f, RodanDamage.Resolve(settings, RodanAttackKind.Claw, larva, 0f).Amount, 1);
            float before = larva.data.health;
            Assert.Equal(2160f * 1.1f, RodanDamage.ApplySpecial(settings, null, larva, Vector3.forward, 0.24f), 1);
            Assert.Equal(before - 2376f, larva.data.health, 0);
            Assert.Equal(1600f, RodanDamage.LavaScale(1000f, false), 1); Assert.Equal(2784f, RodanDamage.LavaScale(1000f, true), 1);
            Assert.Equal(Vector3.zero, RodanDamage.Impulse(settings, RodanAttackKind.Beak, 1f, Vector3.forward));
            Vector3 heavy = RodanDamage.Impulse(settings, RodanAttackKind.Claw, RodanReferences.RodanMass, Vector3.forward);
            Vector3 light = RodanDamage.Impulse(settings, RodanAttackKind.Flyby, 1f, Vector3.forward);
            Assert.Equal(new Vector3(0f, 0f, 1f), heavy);
            Assert.InRange(light.z, 10f, 14f); Assert.InRange(light.y, 2.5f, 4f);
            world.ClearField();
        });

        // Settings: a fresh config is migrated once to revision 0.2.10 and loads; a zero or swapped damage range
        // refuses to load; the attack gap and target refresh are held in bounds; flight settings must stay ordered.
        [Fact]
        public void SettingsMigrateValidateAndClamp()
        {
            string dir = Path.Combine(fixture.Root, "rodan-settings");
            ConfigFile Config(string name) => new ConfigFile(Path.Combine(dir, name + ".cfg"), false);
            ConfigFile fresh = Config("fresh");
            RodanTuningUpgrade.Apply(fresh);
            Assert.Equal("0.2.10", fresh.Bind("Version", "TuningRevision", "").Value);
            Assert.Equal(80f, fresh.Bind("BasicFlight", "CruiseRadius", 0f).Value, 3);
            Assert.Equal(11.25f, fresh.Bind("Audio", "RoarInterval", 0f).Value, 3);
            Assert.Equal(165f, fresh.Bind("BasicCombat", "RunUp", 0f).Value, 3);
            RodanTuningUpgrade.Apply(fresh);
            Assert.Equal(80f, fresh.Bind("BasicFlight", "CruiseRadius", 0f).Value, 3);
            RodanCombatSettings loaded = RodanCombatSettings.Load(fresh);
            Assert.Equal(9000f, loaded.BaseAttack); Assert.Equal(150f, loaded.ExitDistance, 3); Assert.Equal(0.7f * 4.5f, loaded.Cooldown(RodanAttackKind.Claw), 4);
            Assert.Equal(190f, RodanSpecialSettings.Load(fresh).Heatwave.Range);

            ConfigFile zero = Config("zero"); zero.Bind("BasicCombat", "ClawRadius", 4.2f).Value = 0f;
            Assert.Throws<ArgumentException>(() => RodanCombatSettings.Load(zero));
            ConfigFile swapped = Config("swapped"); swapped.Bind("BasicCombat", "ClawMinMultiplier", 0.9f).Value = 2f;
            Assert.Throws<ArgumentException>(() => RodanCombatSettings.Load(swapped));
            ConfigFile wide = Config("wide"); wide.Bind("BasicCombat", "MaximumAttackGap", 11.5f).Value = 40f; wide.Bind("BasicCombat", "TargetRefresh", 0.25f).Value = 0.05f;
            RodanCombatSettings clamped = RodanCombatSettings.Load(wide);
            Assert.Equal(15f, clamped.MaximumAttackGap); Assert.Equal(0.2f, clamped.TargetRefresh);

            new RodanFlightSettings { MaximumBank = 0f }.Validate();
            Assert.Throws<ArgumentOutOfRangeException>(() => new RodanFlightSettings { CruiseSpeed = 20f }.Validate());
            Assert.Throws<ArgumentOutOfRangeException>(() => new RodanFlightSettings { MinimumRootAltitude = 30f }.Validate());
            Assert.Throws<ArgumentOutOfRangeException>(() => new RodanFlightSettings { Response = 0f }.Validate());
        }

        // Awakening: under 40% (strictly) and four released specials each open a 120 s window once; both at once 240 s;
        // a later cause extends the window from its end.
        [Fact]
        public void AwakeningWindowOpensOncePerCause()
        {
            Assert.True(RodanAwakeningWindow.BelowThreshold(399f, 1000f));
            Assert.False(RodanAwakeningWindow.BelowThreshold(400f, 1000f));
            Assert.False(RodanAwakeningWindow.BelowThreshold(0f, 0f));
            var window = new RodanAwakeningWindow();
            Assert.Equal(RodanAwakeningTrigger.None, window.Evaluate(5f, 1000f, 1000f));
            window.Casts = 4;
            Assert.Equal(RodanAwakeningTrigger.FourSpecials, window.Evaluate(10f, 1000f, 1000f));
            Assert.Equal(130f, window.EndsAt);
            Assert.Equal(RodanAwakeningTrigger.None, window.Evaluate(11f, 1000f, 1000f));
            Assert.Equal(RodanAwakeningTrigger.LowHealth, window.Evaluate(100f, 300f, 1000f));
            Assert.Equal(250f, window.EndsAt); Assert.Equal(2, window.Activations);
            window.Reset(); window.Casts = 4;
            Assert.Equal(RodanAwakeningTrigger.LowHealth | RodanAwakeningTrigger.FourSpecials, window.Evaluate(0f, 100f, 1000f));
            Assert.Equal(240f, window.EndsAt); Assert.Equal(2, window.Activations);
        }

        /// <summary>Runs with the random stream from seed 7, whichever tests ran before (as WorldFixture.Fight does).</summary>
        static void Isolated(Action action)
        {
            UnityEngine.Random.InitState(7);
            action();
        }

        static Runs runs;
        Runs Get() { Assert.True(fixture.Started); return runs ?? (runs = new Runs(fixture.World)); }

        /// <summary>What one battle printed and what Rodan did in it, step by step.</summary>
        sealed class Watch
        {
            public Battle Battle;
            public Unit Unit; public RodanCombat Combat; public RodanFlightMotor Motor;
            public readonly List<RodanState> States = new List<RodanState>();
            public readonly List<(RodanAttackKind Kind, float Amount, bool Exposed, string Victim)> Hits = new List<(RodanAttackKind, float, bool, string)>();
            public readonly List<float> Burns = new List<float>();
            public readonly List<Vector3> Path = new List<Vector3>();
            public float MaxHeight, MaxSpeed, MaxFlightSpeedMultiplier;
            public bool GaleGrounded, GaleAirborne, Awake;

            public void Attach(Unit unit)
            {
                Unit = unit; Combat = unit.GetComponent<RodanCombat>(); Motor = Combat.Motor;
                Combat.DamageApplied += (victim, amount, kind, sequence) => Hits.Add((kind, amount, Combat.LastDamage.Exposed, victim.unitBlueprint.Name));
            }

            public void Step()
            {
                if (States.Count == 0 || States[States.Count - 1] != Motor.State) States.Add(Motor.State);
                if (!RodanTabsBridge.Alive(Unit)) return;
                Path.Add(Motor.Body.position);
                MaxHeight = Mathf.Max(MaxHeight, Motor.Body.position.y - Motor.GroundHeight);
                MaxSpeed = Mathf.Max(MaxSpeed, Motor.Speed);
                if (Combat.Gale.Active) { GaleGrounded |= Combat.Gale.Grounded; GaleAirborne |= !Combat.Gale.Grounded; }
                Awake |= Combat.Awakening.Active;
                MaxFlightSpeedMultiplier = Mathf.Max(MaxFlightSpeedMultiplier, Motor.FlightSpeedMultiplier);
            }
        }

        /// <summary>The six battles, run once per test process.</summary>
        sealed class Runs
        {
            public readonly Watch Start = new Watch(), Basic = new Watch(), Far = new Watch(), Lava = new Watch(), Flyby = new Watch(), Arrows = new Watch();
            // The spawned unit's rig.
            public int RigBones;
            // The placement footprint; the selection roar.
            public Bounds UnitBox, Footprint; public Vector3 CursorScale;
            public bool ClubInsideFootprint, RodanOverClub, ClubBesideFootprint;
            public int SelectionRoars, SuppressedVocals;
            // The converted unit.
            public bool NativeRenderersOff, MainRigIsMotorBody, HasParts; public float SpawnHealth; public int HitVolumes;
            // A blow on a hit volume in flight; archers' arrows, then a lethal one.
            public bool Recovered; public float ArrowDrop; public int ArrowHits; public RodanState DeadState;
            public RigidbodyConstraints DeadConstraints; public RodanCombatState DeadCombat; public float CorpseDrop;
            // Counters read after each battle.
            public int StartRoars, BasicAttackSounds, BasicHeatwaves, BasicHeatwavePulses; public float BasicHeatLoss;
            public int Passes, SupersonicTicks; public RodanAwakeningTrigger FarCauses, LavaCauses;
            public int LavaImpacts, LavaHits; public float LavaSpeed;

            public Runs(World world)
            {
                foreach (Action<World> run in new Action<World>[] { RunStart, RunBasic, RunFar, RunLava, RunSpecialsOff }) Isolated(() => run(world));
            }

            static Unit PlaceRodan(World world)
            {
                PlacedUnit placed = world.PlaceOne(Team.Red, world.FindBlueprint(Rodan));
                Assert.NotNull(placed);
                world.RunSeconds(0.1f); // RodanSpawn converts the unit on its first frames
                return placed.Unit;
            }

            static Battle Fight(World world, Watch watch, int mark, float seconds, Func<bool> done = null)
            {
                world.StartBattle();
                for (float t = 0f; t < seconds && (done == null || !done()); t += 0.02f) { world.RunSeconds(0.02f); watch.Step(); }
                world.Report();
                return watch.Battle = new Battle(world, mark);
            }

            void RunStart(World world)
            {
                world.ClearField();
                int mark = world.Lines.Count;
                int roars = RodanSelectionAudio.PlayCount, suppressed = RodanSelectionAudio.SuppressedNativeVocals;
                Unit rodan = PlaceRodan(world);
                SelectionRoars = RodanSelectionAudio.PlayCount - roars; SuppressedVocals = RodanSelectionAudio.SuppressedNativeVocals - suppressed;
                Start.Attach(rodan);
                var spawn = rodan.GetComponent<RodanSpawn>();
                var native = rodan.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r => !spawn.Rig.Renderers.Contains(r)).ToList();
                NativeRenderersOff = native.Count > 0 && native.All(r => !r.enabled);
                MainRigIsMotorBody = rodan.data.mainRig == spawn.Bridge.Motor.Body;
                HasParts = rodan.GetComponent<RodanHitVolumes>() != null && rodan.GetComponent<RodanFlybyEffects>() != null &&
                    rodan.GetComponent<RodanRoarAudio>() != null && Start.Combat.Supersonic != null && Start.Combat.LavaDive != null;
                HitVolumes = rodan.GetComponent<RodanHitVolumes>().Colliders.Count(c => c.GetComponent<RodanDamageRelay>() != null);
                SpawnHealth = rodan.data.maxHealth;
                RigBones = spawn.Rig.Bones.Distinct().Count();

                // The placement box has Rodan's footprint; the brush refuses spots inside it.
                BoxCollider box = rodan.GetComponentsInChildren<BoxCollider>(true).First(RodanPlacement.IsPlacementObject);
                UnitBox = new Bounds(box.transform.TransformPoint(box.center) - rodan.transform.position, Vector3.Scale(box.size, box.transform.lossyScale));
                Footprint = RodanAssets.Footprint;
                world.Cursor.ChangedUnitBrush(rodan.unitBlueprint); world.Cursor.Update();
                CursorScale = ((Transform)typeof(Landfall.TABS.UnitPlacement.PlacementCursor).GetField("m_cursorObject", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(world.Cursor)).localScale;
                UnitBlueprint club = world.FindBlueprint("UNIT_TRIBAL_CLUB");
                Vector3 inside = rodan.transform.position + new Vector3(UnitBox.extents.x * 0.6f, 0f, 0f);
                Vector3 beside = rodan.transform.position + new Vector3(UnitBox.extents.x + 3f, 0f, 0f);
                ClubInsideFootprint = world.Brush.CanPlace(club, Team.Red, inside, Quaternion.identity);
                ClubBesideFootprint = world.Brush.CanPlace(club, Team.Red, beside, Quaternion.identity);
                PlacedUnit near = world.PlaceOne(Team.Red, club, beside);
                RodanOverClub = world.Brush.CanPlace(rodan.unitBlueprint, Team.Red, near.Point + new Vector3(UnitBox.extents.x * 0.5f, 0f, 0f), Quaternion.identity);
                UnityEngine.Object.Destroy(near.Unit.gameObject); world.Units.Remove(near); world.RunSeconds(0.02f);

                world.Place(Team.Blue, Stock);
                Start.Battle = Fight(world, Start, mark, 30f);
                StartRoars = rodan.GetComponent<RodanRoarAudio>().PlaybackCount;

                // A heavy blow on a hit volume while Rodan circles home, no enemy left.
                rodan.GetComponentsInChildren<RodanDamageRelay>().First(r => r.GetComponent<Collider>() != null)
                    .TakeDamage(rodan.data.maxHealth * 0.05f, Vector3.down, null, DamageType.Impact);
                for (int i = 0; i < 10 && !Recovered; i++) { world.RunSeconds(0.02f); Recovered = Start.Combat.State == RodanCombatState.HitRecovery; }
            }

            void RunBasic(World world)
            {
                world.ClearField();
                int mark = world.Lines.Count;
                Basic.Attach(PlaceRodan(world));
                // A flyer off to the side opens the battle with a ground gale after a facing turn; then Rodan claws the
                // larva twice and breathes a heatwave on it, each by its own choice.
                Unit larva = world.Place(Team.Blue, "UNIT_VIKING_VALKYRIE@110:40," + Larva + "@0:250")[1].Unit;
                float health = larva.data.health;
                Basic.Battle = Fight(world, Basic, mark, 130f, () =>
                {
                    if (Basic.Combat.Heatwave.Active) BasicHeatLoss += health - larva.data.health;
                    health = larva.data.health;
                    return Basic.Combat.Heatwave.Casts > 0 && !Basic.Combat.Heatwave.Active && Basic.Hits.Count(h => h.Kind == RodanAttackKind.Claw) >= 2;
                });
                BasicAttackSounds = Basic.Combat.AttackAudio.PlaybackCount;
                BasicHeatwaves = Basic.Combat.Heatwave.Casts; BasicHeatwavePulses = Basic.Combat.Heatwave.Pulses;
            }

            void RunFar(World world)
            {
                world.ClearField();
                int mark = world.Lines.Count;
                Far.Attach(PlaceRodan(world));
                world.Place(Team.Blue, Larva + "@0:600");
                Far.Combat.Supersonic.DamageTick += (victim, amount, pass, tick) => SupersonicTicks++;
                Far.Battle = Fight(world, Far, mark, 110f, () => Far.Combat.Awakening.Active && Far.Combat.Supersonic.Passes > 0);
                Passes = Far.Combat.Supersonic.Passes; FarCauses = Far.Combat.Awakening.TriggeredCauses;
            }

            void RunLava(World world)
            {
                world.ClearField();
                int mark = world.Lines.Count;
                Lava.Attach(PlaceRodan(world));
                PlacedUnit larva = world.Place(Team.Blue, Larva + "@0:600")[0];
                Action<Unit, float> burn = (victim, loss) => { if (victim == larva.Unit) Lava.Burns.Add(loss); };
                RodanLavaBurns.BurnTick += burn;
                // Below 40% health before the battle opens: a blow of 62% on a hit volume.
                Lava.Unit.GetComponentsInChildren<RodanDamageRelay>().First(r => r.GetComponent<Collider>() != null)
                    .TakeDamage(Lava.Unit.data.maxHealth * 0.62f, Vector3.down, null, DamageType.Impact);
                Lava.Battle = Fight(world, Lava, mark, 30f, () => Lava.Burns.Count >= 5);
                RodanLavaBurns.BurnTick -= burn;
                LavaImpacts = Lava.Combat.LavaDive.Impacts; LavaHits = Lava.Combat.LavaDive.Hits; LavaSpeed = Lava.Combat.LavaDive.LastImpactSpeed;
                LavaCauses = Lava.Combat.Awakening.TriggeredCauses;
            }

            // Rodan's specials turned off as a user does, with Enabled = false in each section of its config file. The
            // plugin reads them at its start (RodanPlugin.SpecialSettings, which each spawn takes), so an edit holds from
            // the game's next start; this process starts the plugins once, so the file is reloaded and read again as the
            // start reads it, and afterwards put back as it was.
            void RunSpecialsOff(World world)
            {
                ConfigFile config = RodanPlugin.Instance.Config;
                string text = File.ReadAllText(config.ConfigFilePath);
                try
                {
                    File.WriteAllText(config.ConfigFilePath, text.Replace("\nEnabled = true", "\nEnabled = false"));
                    config.Reload(); RodanPlugin.SpecialSettings = RodanSpecialSettings.Load(config);
                    Isolated(() => RunFlyby(world));
                    Isolated(() => RunArrows(world));
                }
                finally
                {
                    File.WriteAllText(config.ConfigFilePath, text);
                    config.Reload(); RodanPlugin.SpecialSettings = RodanSpecialSettings.Load(config);
                }
            }

            // A samurai giant 300 m ahead; the battle ends with the first flyby.
            void RunFlyby(World world)
            {
                world.ClearField();
                int mark = world.Lines.Count;
                Flyby.Attach(PlaceRodan(world));
                world.Place(Team.Blue, "UNIT_DYNASTY_SAMURAI_GIANT@0:300");
                Flyby.Battle = Fight(world, Flyby, mark, 60f, () => Flyby.Hits.Any(h => h.Kind == RodanAttackKind.Flyby));
            }

            // Archers in their rows shoot Rodan on the ground and while it climbs. At 45 an arrow its 1.15 M HP
            // would outlast any battle a test can run, so once 5 m up it is left 1 HP, and an arrow kills it.
            void RunArrows(World world)
            {
                world.ClearField();
                int mark = world.Lines.Count;
                Unit rodan = PlaceRodan(world);
                Arrows.Attach(rodan);
                world.Place(Team.Blue, "UNIT_MEDIEVAL_ARCHER*4");
                bool cut = false;
                Arrows.Battle = Fight(world, Arrows, mark, 20f, () =>
                {
                    if (!cut && Arrows.Motor.Body.position.y - Arrows.Motor.GroundHeight > 5f)
                    {
                        cut = true; ArrowDrop = rodan.data.maxHealth - rodan.data.health;
                        ArrowHits = world.Ledger.Entries.Where(e => e.Attacker.StartsWith("Blue")).Sum(e => e.Hits);
                        rodan.data.health = 1f;
                    }
                    return !RodanTabsBridge.Alive(rodan);
                });
                // Killed while climbing, the body still rises a while, then falls.
                float peak = 0f;
                for (int i = 0; i < 150; i++) { world.RunSeconds(0.02f); peak = Mathf.Max(peak, Arrows.Motor.Body.position.y); }
                DeadState = Arrows.Motor.State; DeadConstraints = Arrows.Motor.Body.constraints; DeadCombat = Arrows.Combat.State;
                CorpseDrop = peak - Arrows.Motor.Body.position.y;
            }
        }
    }
}
