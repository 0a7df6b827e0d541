using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Host;
using KaijuProject;
using Landfall.TABS;
using Mothra1961.Flight;
using MothraLarva1961;
using ShodaiGoji1954.ValdaLor;
using ShowaRodan1956.Mvp;
using UnityEngine;
using Xunit;

namespace KaijuProject.Tests
{
    /// <summary>
    /// Godzilla's jobs and the shared settings, music and melee jobs, read from three battles of the host's world: a ground battle
    /// (larva, clubs, samurai giants and a Valkyrie flying in from 400 m), an air battle against Mothra, and a scripted life (placement,
    /// opening roar beside Mothra, the larva and Rodan, the BGM row turned off and on, low health, death).
    /// </summary>
    [Collection("world")]
    public class GodzillaTests
    {
        const string Godzilla = "Godzilla 1954";
        const string BgmKey = KaijuBgmSettings.Key;
        static readonly BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        readonly WorldFixture fixture;
        public GodzillaTests(WorldFixture fixture) { this.fixture = fixture; }

        World World => fixture.World;
        Battle Air => fixture.Shared(Godzilla, "Mothra 1961", 100f);
        Battle StockAir => fixture.Shared(Godzilla, "UNIT_VIKING_VALKYRIE", 25f);

        // ---- the battles ----

        sealed class GroundRun
        {
            public Battle Battle;
            public int Footfalls, StompCount, MeleeContacts, SoftContacts, DustyShakenSteps;
            public float Walked, Health, MaxHealth;
            public bool StepSound;
        }

        sealed class Life
        {
            public bool PlacedKinematic, PlacedMusic, MusicInBattle, MusicLoops, MusicAfterOff, MusicAfterOn, MusicAfterDeath;
            public bool RefusedOverAlly, AcceptedClear, ClubAcceptedThere, ConfigOffSaved, RoaringAtSix;
            public float PlacedLift, Health, Mass, AirWaveReach;
            public int Boxes, DeathBodies, DeathJoints;
            public Vector3 UnitBoxSize;
            public bool HolderUsesBody, VolumeHasBox;
            public Dictionary<string, bool> Silenced = new Dictionary<string, bool>(), SilencedAfter = new Dictionary<string, bool>();
            public Dictionary<string, float> Power = new Dictionary<string, float>();
            public Dictionary<string, string> Chosen = new Dictionary<string, string>();
            public Dictionary<string, bool> Eligible = new Dictionary<string, bool>(), Flying = new Dictionary<string, bool>();
            public List<string> Lines;
        }

        static GroundRun ground;
        static Life life;

        static ShodaiCreature Creature(PlacedUnit unit) => unit.Unit.GetComponent<ShodaiCreature>();
        PlacedUnit GodzillaUnit => World.Units.First(u => u.Blueprint == ShodaiPlugin.Blueprint);
        PlacedUnit Placed(string name) => World.Units.First(u => u.Blueprint.Name == name);

        GroundRun Ground()
        {
            if (ground != null) return ground;
            // Watched each frame: a footfall whose frame brought a new dust ring and kicked the camera upward (its upward
            // speed jumps by more than .01 a second; a footfall's kick is .035 at the foot, less with distance).
            int steps = 0, rings = 0, dustyShaken = 0;
            float cameraY = 0f, rise = 0f;
            Transform camera = World.Camera.transform;
            Action watch = () =>
            {
                var kaiju = World.Units.Where(u => u.Unit != null && u.Blueprint == ShodaiPlugin.Blueprint).Select(Creature).FirstOrDefault();
                int nowRings = UnityEngine.Object.FindObjectsOfType<StepRing>().Length;
                float nowRise = camera.localPosition.y - cameraY;
                if (kaiju != null && kaiju.Footfalls > steps && nowRings > rings && (nowRise - rise) / Time.deltaTime > .01f) dustyShaken++;
                steps = kaiju != null ? kaiju.Footfalls : 0; rings = nowRings; cameraY = camera.localPosition.y; rise = nowRise;
            };
            EngineLoop.Updated += watch;
            Battle battle;
            try { battle = fixture.Fight(Godzilla, "Mothra Larva 1961,UNIT_TRIBAL_CLUB*4,UNIT_DYNASTY_SAMURAI_GIANT*2,UNIT_VIKING_VALKYRIE@0:400", 75f); }
            finally { EngineLoop.Updated -= watch; }
            PlacedUnit godzilla = GodzillaUnit;
            ShodaiCreature creature = Creature(godzilla);
            var volumes = creature.Body.GetComponent<KaijuDamageVolumes>();
            var flat = creature.Body.position - godzilla.Point;
            flat.y = 0f;
            return ground = new GroundRun
            {
                Battle = battle,
                Footfalls = creature.Footfalls,
                StompCount = creature.StompCount,
                DustyShakenSteps = dustyShaken,
                MeleeContacts = volumes.NativeMeleeContacts,
                SoftContacts = volumes.SoftContactsAccepted,
                Walked = flat.magnitude,
                Health = godzilla.Health,
                MaxHealth = godzilla.MaxHealth,
                StepSound = godzilla.Unit.GetComponentsInChildren<AudioSource>(true).Any(s => s.clip != null && s.clip.name == "Godzilla_Step.mp3")
            };
        }

        /// <summary>
        /// One Godzilla's life, step by step: placed beside an ally club, with Mothra, the larva, Rodan and a Valkyrie in
        /// front and a club 260 m away; 6 s into the opening roar; 14 s (roar over); below 30% health; dead.
        /// </summary>
        Life Lived()
        {
            if (life != null) return life;
            var result = new Life();
            World.ClearField();
            int mark = World.Lines.Count;
            World.Place(Team.Red, Godzilla);
            PlacedUnit ally = World.PlaceOne(Team.Red, World.FindBlueprint("UNIT_TRIBAL_CLUB"));
            World.Place(Team.Blue, "Mothra 1961,Mothra Larva 1961,54195631,UNIT_VIKING_VALKYRIE");
            PlacedUnit far = World.PlaceOne(Team.Blue, World.FindBlueprint("UNIT_TRIBAL_CLUB"), new Vector3(0f, 0f, 260f));
            PlacedUnit farFlyer = World.PlaceOne(Team.Blue, World.FindBlueprint("UNIT_VIKING_VALKYRIE"), new Vector3(0f, 0f, 400f));
            PlacedUnit godzilla = GodzillaUnit;
            ShodaiCreature creature = Creature(godzilla);
            AudioSource music = Music();

            // The placed body and the gate in placement.
            result.Boxes = creature.Parts.Count;
            result.Health = godzilla.Health;
            result.Mass = creature.Body.mass;
            var holder = godzilla.Unit.GetComponentInChildren<RigidbodyHolder>();
            result.HolderUsesBody = holder.AllRigs.SequenceEqual(new[] { creature.Body }) && godzilla.Unit.data.mainRig == creature.Body;
            result.VolumeHasBox = creature.Body.GetComponent<KaijuDamageVolumes>().Contains(creature.Parts[0].Box);
            result.PlacedKinematic = creature.Body.isKinematic && creature.MotionStatus == "placement";
            result.PlacedLift = creature.Body.position.y - (creature.GroundLevel + creature.SupportOffset);
            result.UnitBoxSize = godzilla.Unit.GetComponentsInChildren<BoxCollider>(true).First(ShodaiPlacement.IsNativePlacementObject).size;
            // Spots 8 m behind the ally club whose footprint edge lies 1 m past it, or 1 m short of it.
            float side = Mathf.Sign(ally.Point.x), reach = ShodaiPlacement.Footprint.extents.x;
            var over = ally.Point + new Vector3(side * (reach - 1f), 0f, -8f);
            result.RefusedOverAlly = !World.Brush.CanPlace(ShodaiPlugin.Blueprint, Team.Red, over, Quaternion.identity);
            result.ClubAcceptedThere = World.Brush.CanPlace(ally.Blueprint, Team.Red, over, Quaternion.identity);
            result.AcceptedClear = World.Brush.CanPlace(ShodaiPlugin.Blueprint, Team.Red, over + new Vector3(side * 2f, 0f, 0f), Quaternion.identity);
            result.PlacedMusic = music.isPlaying;
            result.Eligible["ally club"] = ShodaiCreature.Eligible(ally.Unit);
            result.Eligible["Godzilla"] = ShodaiCreature.Eligible(godzilla.Unit);
            Gate(result, "placement", creature);

            // Six seconds into the opening roar.
            World.StartBattle();
            World.RunSeconds(6f);
            result.RoaringAtSix = creature.Roaring;
            result.AirWaveReach = UnityEngine.Object.FindObjectsOfType<RoarAirWave>().SelectMany(w => w.GetComponentsInChildren<LineRenderer>())
                .Select(ring => ring.transform.localPosition.z).DefaultIfEmpty(0f).Max();
            Unit mothra = Placed("Mothra 1961").Unit, larva = Placed("Mothra Larva 1961").Unit, rodan = World.Units.First(u => u.Blueprint.Entity.GUID.Value == 54195631).Unit;
            Unit valkyrie = World.Units.First(u => u.Blueprint.Name == "UNIT_VIKING_VALKYRIE" && u != farFlyer).Unit;
            var silence = new Func<Dictionary<string, bool>>(() => new Dictionary<string, bool>
            {
                ["Mothra"] = MothraReferences.Silenced(mothra), ["larva"] = LarvaReferences.Silenced(larva), ["Rodan"] = RodanReferences.Silenced(rodan),
                ["ally"] = RoarSilence.IsSilenced(ally.Unit), ["far"] = RoarSilence.IsSilenced(far.Unit), ["self"] = RoarSilence.IsSilenced(godzilla.Unit)
            });
            result.Silenced = silence();
            result.MusicInBattle = music.isPlaying;
            result.MusicLoops = music.loop;
            Gate(result, "battle", creature);
            result.Flying["Valkyrie"] = AirTargets.IsFlying(valkyrie);
            result.Flying["larva"] = AirTargets.IsFlying(larva);
            result.Flying["far Valkyrie"] = AirTargets.IsFlying(farFlyer.Unit);
            var select = typeof(ShodaiCreature).GetMethod("SelectCombatEnemy", Any);
            Func<Unit[], string> choose = units => (select.Invoke(creature, new object[] { units }) as Unit)?.unitBlueprint.Name ?? "none";
            result.Chosen["ally only"] = choose(new[] { ally.Unit, godzilla.Unit });
            result.Chosen["larva or near flyer"] = choose(new[] { larva, valkyrie });
            result.Chosen["far flyer or larva"] = choose(new[] { farFlyer.Unit, larva });

            // The BGM row turned off in the settings menu stops the music; turned on, it plays again.
            World.ChooseSetting(BgmKey, 0);
            result.MusicAfterOff = music.isPlaying;
            result.ConfigOffSaved = !KaijuBgmSettings.Enabled;
            World.ChooseSetting(BgmKey, 1);
            World.RunSeconds(.1f);
            result.MusicAfterOn = music.isPlaying;

            // The roar is over at 14 s.
            World.RunSeconds(7.9f);
            result.SilencedAfter = silence();

            // Below 30% health through a hit on one of its boxes, then dead.
            var relay = creature.Parts[0].Box.GetComponent<GodzillaDamageRelay>();
            relay.TakeDamage(godzilla.MaxHealth * .75f, Vector3.back, mothra, DamageType.Normal);
            // It first turns to face its target at up to 12 degrees a second.
            for (float waited = 0f; waited < 20f && !creature.WhiteHeating; waited += .5f) World.RunSeconds(.5f);
            relay.TakeDamage(godzilla.Health + 1f, Vector3.back, mothra, DamageType.Normal);
            World.RunSeconds(.5f);
            result.DeathBodies = creature.DeathBodies.Count;
            result.DeathJoints = creature.DeathJoints.Count;
            result.MusicAfterDeath = music.isPlaying;
            Gate(result, "dead", creature);
            result.Lines = World.Lines.Skip(mark).ToList();
            return life = result;
        }

        static AudioSource Music() =>
            BepInEx.Bootstrap.Chainloader.PluginInfos["codex.shodaigoji1954.valdalor"].Instance.GetComponents<AudioSource>().First(s => s.clip != null && s.clip.name == "Godzilla_Battle_M1.mp3");

        /// <summary>The melee power gate's result for a soft (0.3) and a hard (1.6) contact on Godzilla's box, and for the ground's collider.</summary>
        static void Gate(Life result, string stage, ShodaiCreature creature)
        {
            var ground = GameObject.Find("Ground").GetComponent<Collider>();
            result.Power[stage + " soft"] = ContactPower(.3f, creature.Parts[0].Box, creature.Body);
            result.Power[stage + " hard"] = ContactPower(1.6f, creature.Parts[0].Box, creature.Body);
            result.Power[stage + " unregistered"] = ContactPower(.3f, ground, creature.Body);
        }

        static float ContactPower(float native, Collider collider, Rigidbody body)
        {
            var collision = (Collision)Activator.CreateInstance(typeof(Collision), Any, null,
                new object[] { collider, body, Vector3.zero, Vector3.zero, new ContactPoint[0] }, null);
            return (float)typeof(KaijuDamageVolumes).GetMethod("ContactPower", Any).Invoke(null, new object[] { native, collision });
        }

        // ---- one test a job ----

        // Faction 54195410 and unit 54195411 exist, reference measures set, the other kaiju registered after it.
        [Fact]
        public void G1_RegistersFactionUnitAndMeasuresFirst()
        {
            var lines = World.Lines.ToList();
            int godzilla = lines.FindIndex(l => l.Contains("SHODAI_REGISTERED faction=54195410 unit=54195411 hp=2500000"));
            Assert.InRange(godzilla, 0, lines.FindIndex(l => l.Contains("MOTHRA_REGISTERED")) - 1);
            Assert.Same(ShodaiPlugin.Blueprint, World.Content.GetUnitBlueprint(new DatabaseID(54195411)));
            Assert.Contains(World.Content.GetFactions(), f => f.Entity.GUID.Value == 54195410);
            Assert.Equal(2500000f, ShodaiPlugin.Blueprint.health * UnitBlueprint.HealthScale);
            Assert.True(ShodaiPlugin.IceMass > 0f && ShodaiPlugin.IceHeight > ShodaiPlugin.WobblerHeight && ShodaiPlugin.WobblerHeight > 0f);
            Assert.Equal(50f, ShodaiPlugin.TargetHeight, 2);
        }

        // The placed unit is the ShodaiCreature body: a box per fitted bone, 2,500,000 health, IceMass x 10.
        [Fact]
        public void G2_SpawnBecomesTheCreatureBody()
        {
            Life run = Lived();
            Assert.Equal(ShodaiPlugin.CollisionBounds.Count, run.Boxes);
            Assert.Equal(28, run.Boxes);
            Assert.Equal(2500000f, run.Health);
            Assert.Equal(ShodaiPlugin.IceMass * 10f, run.Mass, 1);
            Assert.True(run.HolderUsesBody);
            Assert.True(run.VolumeHasBox);
        }

        // While placing, the body is kinematic on the ground, its unit box is the footprint, and the footprint refuses a
        // spot that reaches over a placed unit (a club may stand there), but not one 2 m further.
        [Fact]
        public void G3_PlacementStandsOnTheGroundWithTheFootprint()
        {
            Life run = Lived();
            Assert.True(run.PlacedKinematic);
            Assert.InRange(run.PlacedLift, -.01f, .01f);
            Assert.Equal(ShodaiPlacement.Footprint.size, run.UnitBoxSize);
            Assert.True(run.RefusedOverAlly);
            Assert.True(run.ClubAcceptedThere);
            Assert.True(run.AcceptedClear);
        }

        // Opening roar and the roar on the first block; during a roar Mothra, the larva and Rodan see themselves silenced,
        // never an ally, an enemy out of reach or the roarer, and not after it; its air wave sends rings out in front.
        [Fact]
        public void G4_RoarSilencesTheKaijuAroundIt()
        {
            Assert.Contains(Ground().Battle.Lines, l => l.Contains("ROAR_START index=1"));
            Assert.Contains(Ground().Battle.Lines, l => l.Contains("ROAR_START index=2"));
            Life run = Lived();
            Assert.True(run.RoaringAtSix);
            Assert.True(run.Silenced["Mothra"] && run.Silenced["larva"] && run.Silenced["Rodan"]);
            Assert.False(run.Silenced["ally"] || run.Silenced["far"] || run.Silenced["self"]);
            Assert.DoesNotContain(true, run.SilencedAfter.Values);
            Assert.True(run.AirWaveReach > 1f, "air wave reach " + run.AirWaveReach);
        }

        // It walks to its enemies with a footfall (step sound, dust ring, shake) every step.
        [Fact]
        public void G5_WalksWithFootfalls()
        {
            GroundRun run = Ground();
            Assert.True(run.Footfalls >= 2, "footfalls " + run.Footfalls);
            Assert.True(run.Walked > 5f, "walked " + run.Walked);
            Assert.True(run.StepSound);
            Assert.Equal(run.Footfalls, run.DustyShakenSteps);
        }

        // Units shorter than the ice giant under a foot take 20,000: each foot hit's health before less after.
        [Fact]
        public void G6_FeetCrushSmallUnits()
        {
            var drops = Ground().Battle.With("FOOT_DAMAGE").Select(l => Regex.Match(l, @"before=(\S+) after=(\S+)"))
                .Select(m => float.Parse(m.Groups[1].Value) - float.Parse(m.Groups[2].Value)).ToList();
            Assert.NotEmpty(drops);
            Assert.All(drops, drop => Assert.Equal(20000f, drop));
        }

        // The heavy stomp deals 40,000 under the foot and its seismic ring 2,000 to grounded enemies once each: no unit
        // takes more ring hits than there were stomps, and the Valkyrie flying in through the rings takes none.
        [Fact]
        public void G7_StompAndSeismicWave()
        {
            GroundRun run = Ground();
            Assert.True(run.StompCount >= 1);
            Assert.Contains(run.Battle.Lines, l => l.Contains("DAMAGE_NUMBER Blue") && l.EndsWith(" 40000"));
            var ringHits = run.Battle.With("DAMAGE_NUMBER Blue").Where(l => l.EndsWith(" 2000")).GroupBy(l => l).ToList();
            Assert.Contains(ringHits, g => g.Key.Contains("Mothra Larva 1961"));
            Assert.InRange(ringHits.Max(g => g.Count()), 1, run.StompCount);
            Assert.DoesNotContain(ringHits, g => g.Key.Contains("UNIT_VIKING_VALKYRIE"));
        }

        // Tail sweep, 48,000.
        [Fact]
        public void G8_TailSweep() => Assert.Contains(Ground().Battle.Lines, l => l.Contains("TAIL_HIT damage=48000"));

        // Ground bite, 100,000.
        [Fact]
        public void G9_GroundBite() => Assert.Contains(Ground().Battle.Lines, l => l.Contains("BITE_HIT damage=100000"));

        // Claws and air bite against Mothra, catch and throw; a stock Valkyrie hovering at 14 m is caught and thrown
        // too (the bite walks in until its contact box reaches).
        [Fact]
        public void G10_AirFightAgainstFlyers()
        {
            foreach (string line in new[] { "AIR_ATTACK_START mode=Claws", "AIR_ATTACK_START mode=Bite", "AIR_CLAW_HIT", "AIR_BITE_CATCH damage=30000", "AIR_THROW speed=39" })
                Assert.Contains(Air.Lines, l => l.Contains(line));
            var stock = StockAir;
            Assert.Contains(stock.Lines, l => l.Contains("AIR_BITE_CATCH damage=30000"));
            Assert.Contains(stock.Lines, l => l.Contains("AIR_THROW"));
            Assert.Contains(stock.Lines, l => l.Contains("UNIT_VIKING_VALKYRIE killed by Red#1 Godzilla 1954 (Impact)"));
        }

        // White Heat after five air attacks (and once below 30% health): a beam that hits every 0.1 s.
        [Fact]
        public void G11_WhiteHeat()
        {
            Assert.Contains(Air.Lines, l => l.Contains("WHITE_HEAT_START reason=five air attacks"));
            Assert.Contains(Air.Ledger, e => e.Attacker == "Red#1 Godzilla 1954" && e.Type == DamageType.Energy && e.Hits >= 10);
            Assert.Contains(Lived().Lines, l => l.Contains("WHITE_HEAT_START reason=low health"));
        }

        // Death makes a jointed ragdoll of one body per box.
        [Fact]
        public void G12_DeathRagdoll()
        {
            Life run = Lived();
            Assert.Contains(run.Lines, l => l.Contains("DEATH_RAGDOLL bodies=28 joints=27"));
            Assert.Equal(run.Boxes, run.DeathBodies);
            Assert.Equal(run.Boxes - 1, run.DeathJoints);
        }

        // Hits on its boxes lower its health by what the attackers dealt.
        [Fact]
        public void G13_HitsOnTheBoxesLowerItsHealth()
        {
            GroundRun run = Ground();
            float dealt = run.Battle.Dealt("Blue");
            Assert.True(dealt > 1000f, "dealt " + dealt);
            Assert.InRange(run.MaxHealth - run.Health, dealt * .999f, dealt * 1.001f);
        }

        // The BGM row in the gameplay settings; turning it off stops the battle music.
        [Fact]
        public void S3_BgmRowStopsTheMusic()
        {
            Life run = Lived();
            Assert.Contains(run.Lines, l => l.Contains("SETTINGS ") && l.Contains("开启bgm = 开启"));
            Assert.Contains(run.Lines, l => l.Contains("SETTING 开启bgm = 关闭"));
            Assert.True(run.MusicInBattle);
            Assert.False(run.MusicAfterOff);
            Assert.True(run.ConfigOffSaved);
            Assert.True(run.MusicAfterOn);
        }

        // The track loops while a battle runs and a live Godzilla exists.
        [Fact]
        public void S4_BattleMusicLoopsWhileGodzillaLives()
        {
            Life run = Lived();
            Assert.False(run.PlacedMusic);
            Assert.True(run.MusicInBattle && run.MusicLoops);
            Assert.False(run.MusicAfterDeath);
        }

        // Enemy melee hits on Godzilla's volumes count with power >= 1 during battle.
        [Fact]
        public void S5_MeleeHitsOnKaijuVolumesCount()
        {
            GroundRun run = Ground();
            Assert.True(run.MeleeContacts > 0, "contacts " + run.MeleeContacts);
            Assert.True(run.SoftContacts > 0, "soft contacts " + run.SoftContacts);
            Assert.Contains(run.Battle.Ledger, e => e.Attacker.Contains("UNIT_DYNASTY_SAMURAI_GIANT") && e.Type == DamageType.Melee && e.Damage >= 260f * e.Hits);
        }

        // ---- the rules these jobs rest on ----

        // Damage gates: the melee power floor acts only on a registered box of a live kaiju in battle; feet crush only
        // units shorter than the ice giant.
        [Fact]
        public void DamageGates()
        {
            Life run = Lived();
            Assert.Equal(1f, run.Power["battle soft"]);
            Assert.Equal(1.6f, run.Power["battle hard"]);
            Assert.Equal(.3f, run.Power["battle unregistered"]);
            Assert.Equal(.3f, run.Power["placement soft"]);
            Assert.Equal(.3f, run.Power["dead soft"]);
            Assert.True(run.Eligible["ally club"]);
            Assert.False(run.Eligible["Godzilla"]);
        }

        // Target choice: a flyer within 100 m comes before ground units, ground units before far flyers; allies and the
        // creature itself are never chosen.
        [Fact]
        public void TargetChoice()
        {
            Life run = Lived();
            Assert.True(run.Flying["Valkyrie"]);
            Assert.False(run.Flying["larva"]);
            Assert.True(run.Flying["far Valkyrie"]);
            Assert.Equal("none", run.Chosen["ally only"]);
            Assert.Equal("UNIT_VIKING_VALKYRIE", run.Chosen["larva or near flyer"]);
            Assert.Equal("Mothra Larva 1961", run.Chosen["far flyer or larva"]);
        }
    }
}
