/*
 * Checks the Anguirus custom unit end to end in the fixture's simulated world: registration,
 * spawn, movement and detours, attacks, hit reactions, patched stock AI, roars, placement, and the
 * binary readers for balance, attack and gait data. Battles run through World and EngineLoop. A
 * Watch hooks EngineLoop.FixedStepping and samples every physics step into a Record until it is
 * disposed. The shared battle is run once and cached in a static Record that later tests only
 * read. Private members are reached by reflection through Call and the Private flags. The data
 * readers are fed byte streams built in memory by Reader, Vec and Profile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Host;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.UnitPlacement;
using ShowaAnguirus1955;
using UnityEngine;
using Xunit;

namespace KaijuProject.Tests
{
    /// <summary>
    /// Every class in the "world" collection shares one WorldFixture, and xUnit never runs them in
    /// parallel, so one test at a time uses the World, the static cache and EngineLoop's static
    /// event.
    /// </summary>
    [Collection("world")]
    public class AnguirusTests
    {
        /// <summary>
        /// Blueprint key of the Anguirus unit; the registration log line reports the same number as
        /// unit=.
        /// </summary>
        const string Anguirus = "54195551";
        const string Stock = "UNIT_TRIBAL_CLUB*8,UNIT_TRIBAL_MAMMOTH,UNIT_MEDIEVAL_ARCHER*4";
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// Static on purpose: xUnit builds a new AnguirusTests for each test, so only a static
        /// field lets the shared battle run once for all of them.
        /// </summary>
        static Record standard;

        readonly WorldFixture fixture;
        public AnguirusTests(WorldFixture fixture) { this.fixture = fixture; }
        World World => fixture.World;

        // The start's own battle (light and heavy, melee and ranged stock units), watched step by step.
        Record Standard()
        {
            // The first caller runs the battle under a Watch; every later caller gets that same
            // Record. Tests reading it must therefore not depend on which test ran it, and must
            // not change it.
            if (standard == null)
                using (var watch = new Watch(World))
                    standard = watch.Finish(fixture.Shared(Anguirus, Stock, 20f));
            return standard;
        }

        /// <summary>
        /// Clears the field first, so each call leaves this Anguirus as the only unit (Red#1).
        /// Three frames let the actor finish its setup, and the test fails here if it is not Ready
        /// by then.
        /// </summary>
        AnguirusActor PlaceAnguirus(Vector3? at = null)
        {
            World.ClearField();
            PlacedUnit placed = World.PlaceOne(Team.Red, World.FindBlueprint(Anguirus), at);
            EngineLoop.Frames(3);
            var actor = placed.Unit.GetComponent<AnguirusActor>();
            Assert.True(actor.Ready);
            return actor;
        }

        /// <summary>
        /// Places the blue units, then runs the battle for the given simulated seconds while a
        /// Watch samples it. The Watch is disposed after Finish, unhooking it from the fixed step.
        /// </summary>
        Record Fight(AnguirusActor actor, float seconds, params (string Name, Vector3 At)[] blue)
        {
            foreach (var unit in blue) World.PlaceOne(Team.Blue, World.FindBlueprint(unit.Name), unit.At);
            using (var watch = new Watch(World))
            {
                // Counts the log lines already written (placements included) before the battle
                // starts; the count goes to Battle as its starting mark.
                int mark = World.Lines.Count;
                World.StartBattle();
                World.RunSeconds(seconds);
                World.Report();
                return watch.Finish(new Battle(World, mark));
            }
        }

        // The unit, its icon (rendered into a RenderTexture and read back) and the nine patches registration installs.
        [Fact]
        public void RegistersTheUnitWithItsIconAndPatches()
        {
            Assert.Contains(World.Lines, l => l.Contains("ANGUIRUS_REGISTERED unit=54195551 faction=54195410"));
            UnitBlueprint blueprint = World.FindBlueprint(Anguirus);
            Assert.Same(AnguirusPlugin.Blueprint, blueprint);
            Assert.Contains(blueprint, AnguirusPlugin.Faction.Units);
            // The blueprint itself carries 500 health, unlike the 50000 that a spawned unit
            // reports in SpawnReplacesTheNativeBody.
            Assert.True(AnguirusPlugin.Faction.Entity.GUID.Value == 54195410 && blueprint.health == 500f && blueprint.forceCost == 550000u);
            Sprite icon = blueprint.Entity.GetSpriteIcon();
            Assert.Equal(256, icon.texture.width);
            // The icon camera clears to its background colour (0.15, 0.18, 0.21); ReadPixels brought it into the sprite.
            Color32 pixel = ((Texture2D)icon.texture).GetPixels32()[256 * 3 + 3];
            Assert.InRange((int)pixel.r, 37, 39); Assert.InRange((int)pixel.g, 45, 47); Assert.InRange((int)pixel.b, 53, 55);
            // Counts every prefix, postfix, transpiler and finalizer owned by the plugin's Harmony
            // id across all patched methods. A method carrying two of them counts twice.
            int patches = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo).Sum(p =>
                new[] { p.Prefixes, p.Postfixes, p.Transpilers, p.Finalizers }.SelectMany(x => x).Count(x => x.owner == AnguirusPlugin.Id));
            Assert.Equal(9, patches);
        }

        // A placed Anguirus becomes the actor body: 32 relayed colliders, one rigidbody, balance health.
        [Fact]
        public void SpawnReplacesTheNativeBody()
        {
            AnguirusActor actor = PlaceAnguirus();
            Unit unit = actor.Owner;
            // Last picks this placement's line, because World.Lines keeps the lines of earlier
            // tests in the same fixture.
            Assert.EndsWith("health=50000", World.Lines.Last(l => l.StartsWith("PLACE Red#1 ")));
            Assert.Equal(32, actor.Colliders.Length);
            Assert.All(actor.Colliders, c => Assert.Same(unit, c.GetComponent<AnguirusDamageRelay>().Owner));
            Assert.All(actor.Colliders, c => Assert.Same(actor.Body, c.GetComponent<TeamHolder>().target));
            Assert.Same(actor.Body, unit.data.mainRig);
            Assert.True(actor.Body.isKinematic && actor.Body.mass == AnguirusPlugin.Mass && unit.data.maxHealth == 50000f);
            // The holder's private allRigs list must hold exactly the actor's single body.
            Assert.Equal(new[] { actor.Body }, AccessTools.Field(typeof(RigidbodyHolder), "allRigs").GetValue(unit.GetComponent<RigidbodyHolder>()));
            // The search includes inactive children. Any renderer still enabled must be one of the
            // actor rig's skinned meshes.
            Assert.DoesNotContain(unit.GetComponentsInChildren<Renderer>(true), r => r.enabled && !actor.Rig.Renderers.Contains(r as SkinnedMeshRenderer));
            Assert.False(unit.api.Active);
        }

        // Seeks a far enemy, runs, routes around a wall in the way and turns back onto its enemy.
        [Fact]
        public void SeeksRunsAndDetoursAroundAWall()
        {
            AnguirusActor actor = PlaceAnguirus();
            // The enemy is placed at z 160. This wall, 50 m wide, 24 m high and 4 m deep, is
            // centred at z 60 on the same x = 0 line, so it stands on the way.
            var wall = new GameObject("Test wall").AddComponent<BoxCollider>();
            wall.transform.position = new Vector3(0f, 12f, 60f);
            wall.size = new Vector3(50f, 24f, 4f);
            try
            {
                Vector3 start = actor.Body.position;
                Record run = Fight(actor, 24f, ("UNIT_TRIBAL_CLUB", new Vector3(0f, 0f, 160f)));
                Assert.Superset(new HashSet<string> { "Run", "Turn", "Walk" }, run.States);
                Assert.True(actor.Movement.TargetSearches > 0 && actor.Movement.Detours >= 1);
                Assert.Contains(wall.name, run.Obstacles);
                Assert.True((actor.Body.position - start).magnitude > 60f);
            }
            finally { UnityEngine.Object.Destroy(wall.gameObject); }
        }

        // A wall already within the detour's clearance is passed at its side; the route never leads back.
        [Fact]
        public void DetoursFromCloseToAWallWithoutGoingBack()
        {
            AnguirusActor actor = PlaceAnguirus();
            Vector3 start = actor.Body.position;
            var wall = new GameObject("Close wall").AddComponent<BoxCollider>();
            // The wall is centred 20 m ahead of the body and the enemy 100 m ahead, so the wall
            // lies between them from the start.
            wall.transform.position = new Vector3(start.x, 12f, start.z + 20f);
            wall.size = new Vector3(50f, 24f, 4f);
            // back keeps the largest distance the body ever stood behind its start along z,
            // sampled at every physics step. The handler is removed in finally, or it would keep
            // running in later tests.
            float back = 0f;
            Action step = () => back = Math.Max(back, start.z - actor.Body.position.z);
            EngineLoop.FixedStepping += step;
            try
            {
                Record run = Fight(actor, 12f, ("UNIT_TRIBAL_CLUB", new Vector3(start.x, 0f, start.z + 100f)));
                Assert.Contains(wall.name, run.Obstacles);
                // Turning in place sets the body back under 2 m; a first corner left behind it lies some 18 m back.
                Assert.InRange(back, 0f, 3f);
            }
            finally { EngineLoop.FixedStepping -= step; UnityEngine.Object.Destroy(wall.gameObject); }
        }

        // Bite, Claw and Headbutt land on heavy stock units (a hit counts only when health really drops).
        [Fact]
        public void BasicAttacksLandOnStockUnits()
        {
            Record run;
            using (var watch = new Watch(World))
                run = watch.Finish(fixture.Fight(Anguirus, "UNIT_TRIBAL_MAMMOTH*2", 20f));
            // Landed gets the current attack name whenever the combat's DamageEvents count
            // changes, so an attack that never raises it is missing here.
            Assert.Superset(new HashSet<string> { "Bite", "Claw", "Headbutt" }, run.Landed);
            Assert.True(run.Battle.Dealt("Red#1", DamageType.Direct) > 0f);
            Assert.True(run.Battle.Dealt("Red#1", DamageType.Impact) > 0f);
            Assert.Contains(run.Battle.Units, u => u.Team == Team.Blue && u.Dead);
        }

        // With enemies on its right, RollAttack and ShellRam run their course and strike them.
        [Fact]
        public void SpecialsStrikeEnemiesOnTheRight()
        {
            AnguirusActor actor = PlaceAnguirus();
            Vector3 root = actor.Body.position;
            // Both mammoths stand 30 m along world +x from the body, 5 m and 1 m back along z, and
            // the battle lasts 7 simulated seconds.
            Record run = Fight(actor, 7f, ("UNIT_TRIBAL_MAMMOTH", root + new Vector3(30f, 0f, -5f)),
                ("UNIT_TRIBAL_MAMMOTH", root + new Vector3(30f, 0f, -1f)));
            Assert.Contains("RollAttack", run.Attacks);
            Assert.Contains("ShellRam", run.Attacks);
            Assert.Contains("Complete", run.SkillEnds);
            Assert.True(run.SkillVictims >= 1);
            Assert.True(run.Battle.Dealt("Red#1", DamageType.Direct) > 0f);
        }

        // An enemy under the belly starts the emergency roll, which strikes it; the roll's cooldown stays unspent.
        [Fact]
        public void BellyRollClearsAnEnemyUnderneath()
        {
            AnguirusActor actor = PlaceAnguirus();
            // The club is placed 60 m to the side first, then moved to 2 m left and 1 m forward in
            // the body's own frame. SyncTransforms pushes that move into physics before the battle
            // starts.
            PlacedUnit club = World.PlaceOne(Team.Blue, World.FindBlueprint("UNIT_TRIBAL_CLUB"), actor.Body.position + new Vector3(-60f, 0f, 0f));
            club.Unit.transform.position = actor.Body.position + actor.Body.rotation * new Vector3(-2f, 0f, 1f);
            Physics.SyncTransforms();
            Record run = Fight(actor, 2f);
            // Watch appends "(belly)" when the combat's private clearingBelly flag is set as an
            // attack starts, so the very first attack must be the belly roll.
            Assert.Equal("RollAttack(belly)", run.Attacks.First());
            Assert.True(club.Dead);
            Assert.True(run.Battle.Dealt("Red#1", DamageType.Direct) > 0f);
            // Finds the one entry in AnguirusCombat's private specials array whose profile Rolls.
            // Single fails if there are none or more than one. A ReadyAt still at 0 means the
            // roll's cooldown was never started.
            object roll = ((Array)typeof(AnguirusCombat).GetField("specials", Private).GetValue(actor.Combat)).Cast<object>()
                .Single(a => ((AnguirusAttackProfile)a.GetType().GetField("Profile", Private).GetValue(a)).Rolls);
            Assert.Equal(0f, (float)roll.GetType().GetField("ReadyAt", Private).GetValue(roll));
        }

        // Paws and belly hurt enemies they touch: 1000 a foot contact (a 100-health club is left at -900), 550 the belly.
        [Fact]
        public void FeetAndBellyHurtWhatTheyTouch()
        {
            Record run = Standard();
            // Comes from the cached shared battle: a club's 100 health less one 1000 foot contact
            // gives the -900 in the log line.
            Assert.Contains(run.Battle.Lines, l => l.Contains("killed by Red#1") && l.Contains("(Impact) health=-900"));
            AnguirusActor actor = PlaceAnguirus();
            PlacedUnit mammoth = World.PlaceOne(Team.Blue, World.FindBlueprint("UNIT_TRIBAL_MAMMOTH"), actor.Body.position + new Vector3(-60f, 0f, 0f));
            // This offset is in world axes, unlike the belly-roll test, which turns it by the
            // body's rotation.
            mammoth.Unit.transform.position = actor.Body.position + new Vector3(-2f, 0f, 1f);
            Physics.SyncTransforms();
            Battle belly = Fight(actor, 0.3f).Battle;
            // 0.3 s of battle must deal exactly one belly contact's 550 Impact damage, no more.
            Assert.Equal(550f, belly.Dealt("Red#1", DamageType.Impact));
        }

        // Light, heavy and knockdown hits play their reactions and end; a lethal hit plays Death and drops later hits.
        [Fact]
        public void HitsPlayReactionsThenDeath()
        {
            AnguirusActor actor = PlaceAnguirus();
            // The club stands 400 m away, so the battle can run without the club reaching the
            // actor; it only serves as the damage source.
            PlacedUnit club = World.PlaceOne(Team.Blue, World.FindBlueprint("UNIT_TRIBAL_CLUB"), actor.Body.position + new Vector3(0f, 0f, 400f));
            World.StartBattle();
            EngineLoop.RunSeconds(1f);
            // All hits go through the Damagable on collider 3, one of the relayed colliders,
            // rather than to the unit directly.
            Damagable relay = actor.Colliders[3].GetComponent<Damagable>();
            // The three hits total 9100 damage. The lethal hit that follows is sized from whatever
            // health remains, plus 1, so it kills regardless.
            foreach (var (damage, clip, state) in new[] { (600f, "LightHit", AnguirusState.Hit), (2500f, "HeavyHit", AnguirusState.Hit), (6000f, "Fall", AnguirusState.Down) })
            {
                relay.TakeDamage(damage, Vector3.back, club.Unit, DamageType.Normal);
                EngineLoop.Frames(2);
                Assert.Equal(state, actor.Movement.State);
                Assert.Equal(clip, actor.Player.Current.Name);
                // The reaction clips do not loop: each ends, a knockdown through GetUp.
                if (state == AnguirusState.Down)
                    Assert.True(EngineLoop.RunUntil(() => actor.Movement.State == AnguirusState.GetUp, 4f));
                Assert.True(EngineLoop.RunUntil(() => actor.Movement.State != state && actor.Movement.State != AnguirusState.GetUp, 4f));
                EngineLoop.RunSeconds(1.6f);
            }
            relay.TakeDamage(actor.Owner.data.health + 1f, Vector3.back, club.Unit, DamageType.Normal);
            EngineLoop.Frames(2);
            Assert.Equal(AnguirusState.Dead, actor.Movement.State);
            Assert.Equal("Death", actor.Player.Current.Name);
            float health = actor.Owner.data.health;
            // No frame runs between this hit and the check, so a dead actor must ignore the damage
            // straight away.
            relay.TakeDamage(500f, Vector3.back, club.Unit, DamageType.Normal);
            Assert.Equal(health, actor.Owner.data.health);
        }

        // Stock melee and ranged units measure and aim at Anguirus's surface through the transpiled AI code.
        [Fact]
        public void StockUnitsAimAtTheSurface()
        {
            Record run = Standard();
            Assert.True(run.SurfaceAims > 0);
            // OtherAims counts every aim at the Anguirus that is off its solid colliders, or
            // within 1 m of its torso; one such aim fails the test.
            Assert.Equal(0, run.OtherAims);
            Assert.Contains(run.Battle.Ledger, e => e.Attacker.StartsWith("Blue") && e.Type == DamageType.Melee && e.Damage > 0f);
            // Both a Melee and a Normal damage entry must come from a Blue attacker.
            Assert.Contains(run.Battle.Ledger, e => e.Attacker.StartsWith("Blue") && e.Type == DamageType.Normal && e.Damage > 0f);
        }

        // One battle roar after 15 s alive in battle; selecting the unit's button plays a roar instead of the vocal.
        [Fact]
        public void RoarsInBattleAndOnSelection()
        {
            Record run = Standard();
            // The shared battle lasts 20 s, and the Anguirus must roar exactly once in it.
            Assert.Equal(1, run.BattleRoars);
            World.ClearField();
            // A blue club placed first must leave the counter unchanged; only the Anguirus
            // placement may add one play.
            int before = AnguirusSelectionRoar.PlayCount;
            World.PlaceOne(Team.Blue, World.FindBlueprint("UNIT_TRIBAL_CLUB"));
            Assert.Equal(before, AnguirusSelectionRoar.PlayCount);
            World.PlaceOne(Team.Red, World.FindBlueprint(Anguirus));
            Assert.Equal(before + 1, AnguirusSelectionRoar.PlayCount);
            Assert.StartsWith("Anguirus_", AnguirusSelectionRoar.Source.clip.name);
        }

        // The cursor and the unit's placement box take the footprint; a spot overlapping a placed unit is refused.
        // The box is read right after PlaceUnitBox, as the actor resizes it again once it is ready.
        [Fact]
        public void PlacementUsesTheFootprint()
        {
            Bounds footprint = AnguirusPlugin.Footprint;
            World.ClearField();
            // The unit is spawned straight from the blueprint and boxed by the brush, so the box
            // is measured before any actor resizes it. It is destroyed before the real placement
            // below.
            AnguirusPlugin.Blueprint.Spawn(Vector3.zero, Quaternion.identity, Team.Red, out Unit spawned);
            World.Brush.PlaceUnitBox(spawned);
            BoxCollider box = spawned.GetComponentsInChildren<BoxCollider>(true).Single(c => c.name == "UnitBox");
            // The last argument is xUnit's precision: both sizes are rounded to 2 decimals before
            // comparing.
            Assert.Equal(footprint.size.z, box.bounds.size.z, 2);
            UnityEngine.Object.Destroy(spawned.gameObject);
            AnguirusActor actor = PlaceAnguirus();
            World.Cursor.ChangedUnitBrush(AnguirusPlugin.Blueprint);
            World.Cursor.Update();
            var cursor = (Transform)AccessTools.Field(typeof(PlacementCursor), "m_cursorObject").GetValue(World.Cursor);
            Assert.Equal(footprint.size.x, cursor.localScale.x, 2);
            Vector3 here = actor.transform.position;
            // With W the footprint width, centres 0.8 W apart leave the two Anguirus boxes
            // overlapping by 0.2 W. A club fits there, but a second Anguirus is refused. At W + 2
            // apart a 2 m gap remains, and the placement is allowed.
            Vector3 beside = here + new Vector3(footprint.size.x * 0.8f, 0f, 0f);
            Assert.False(World.Brush.CanPlace(AnguirusPlugin.Blueprint, Team.Red, beside, Quaternion.identity));
            Assert.True(World.Brush.CanPlace(World.FindBlueprint("UNIT_TRIBAL_CLUB"), Team.Red, beside, Quaternion.identity));
            Assert.True(World.Brush.CanPlace(AnguirusPlugin.Blueprint, Team.Red, here + new Vector3(footprint.size.x + 2f, 0f, 0f), Quaternion.identity));
        }

        // Balance and attack data (ShowaAnguirus1955.Attacks): ranges and orders every job above relies on.
        [Fact]
        public void AttackProfilesAndBalanceAreValidated()
        {
            // 34 balance values in the order the reader takes them. ReadBalance writes each one as
            // a float, plus a false flag after indices 6 and 17 where the reader expects one.
            float[] balance = { 50000, 1000, 0.5f, 100000, 0, 0, 3, 1, 1, 1, 0.5f, 0.3f, 0.01f, 0.04f, 0.1f, 1, 1.5f, 0.5f,
                0.5f, 0.05f, 2, 3, 4, 0.8f, 0.25f, 0.5f, 0.3f, 3, 0.5f, 0.1f, 0.25f, 0.1f, 0.5f, 3 };
            AnguirusBalance ReadBalance(params (int Index, float Value)[] changes)
            {
                float[] values = (float[])balance.Clone();
                foreach (var change in changes) values[change.Index] = change.Value;
                return new AnguirusBalance(Reader(w =>
                {
                    for (int i = 0; i < values.Length; i++) { w.Write(values[i]); if (i == 6 || i == 17) w.Write(false); }
                }));
            }
            // Index 13 is read back as HeavyStagger.
            Assert.Equal(0.04f, ReadBalance().HeavyStagger);
            // Each case changes one value. Setting 0.05 at index 12 or 0.2 at index 13 breaks the
            // rising order 0.01, 0.04, 0.1 of indices 12 to 14. The others are a zero at index 0,
            // NaN, a negative value and values pushed out of range.
            foreach (var bad in new[] { (0, 0f), (1, float.NaN), (12, 0.05f), (13, 0.2f), (11, -1f), (25, 2.5f), (33, 3.5f), (23, 1.2f) })
                Assert.Throws<InvalidDataException>(() => ReadBalance(bad));

            // Basic: clip, cooldown, radius, aim, push (equal mass, maximum, speed cap), rate, damage, marks, closes once.
            AnguirusAttackProfile Basic(string clip = "Claw", float aim = 35, float push = 2, float minimum = 0.8f, float recovery = 1.2f,
                bool closes = false, string bone = "Paw_Front.R", int points = 1, int path = 1)
                => Profile(w =>
                {
                    // Layout: clip name, then 14 floats, the closes flag and the point count. Each
                    // point is a bone name and a vector. Then one more vector, and either a
                    // closing vector or a path count with path vectors.
                    w.Write(clip);
                    foreach (float v in new[] { 2.5f, 0.6f, aim, push, 4, 6, 1, minimum, 1.2f, 0.35f, 0.5f, 0.65f, 0.8f, recovery }) w.Write(v);
                    w.Write(closes); w.Write(points);
                    for (int i = 0; i < points; i++) { w.Write(bone); Vec(w, 1, 0.5f, 2.75f); }
                    Vec(w, 1, 0.5f, 2.75f);
                    if (closes) { Vec(w, 1, 0.25f, 2.75f); return; }
                    w.Write(path);
                    for (int i = 0; i < path; i++) Vec(w, 1 - i, 0.5f, 3);
                }, false);
            AnguirusAttackProfile claw = Basic(path: 2);
            // One contact point and two path points give three planning points.
            Assert.Equal(3, claw.PlanningPoints.Length);
            Assert.False(claw.Rolls);
            Assert.Equal(new Vector3(1, 0.5f, 2.75f), Basic(closes: true, points: 2).PlanningPoints[1]);
            // closes is refused with one point, and two points are refused without closes, so a
            // closing profile needs two points and two points need closing. recovery is refused at
            // 0.7 and 1.5 either side of the accepted 1.2.
            foreach (Func<AnguirusAttackProfile> bad in new Func<AnguirusAttackProfile>[] {
                () => Basic(clip: "Idle"), () => Basic(recovery: 1.5f), () => Basic(recovery: 0.7f), () => Basic(aim: 0),
                () => Basic(push: 5), () => Basic(minimum: 1.3f), () => Basic(bone: "Tail_09"), () => Basic(closes: true),
                () => Basic(points: 2), () => Basic(path: 0) })
                Assert.Throws<InvalidDataException>(() => bad());

            // Special: the drive keys must match the contact window, start at the current pose and stay in range.
            AnguirusAttackProfile Special(string clip = "RollAttack", float firstKey = 0, int driveFirst = 6, float range = 6)
                => Profile(w =>
                {
                    w.Write(clip);
                    foreach (float v in new[] { 12f, 0.6f, 0, 5, 10, 12, 1, 1.5f, 2.5f, 0.4f, 0.6f, 1.0f, 2.0f, 2.5f }) w.Write(v);
                    w.Write(false); w.Write(2);
                    w.Write("Spine"); Vec(w, 1.25f, 0.75f, 0.25f); w.Write("Chest"); Vec(w, 1.25f, 0.75f, 1.25f);
                    // Two contact points (Spine and Chest), then 31 motion keys with the drive
                    // window starting at key driveFirst and lasting 15 keys. Only keys inside the
                    // window carry a pose for each contact point.
                    w.Write(1); w.Write(8); w.Write(range); w.Write(1f); w.Write(31); w.Write(driveFirst); w.Write(15);
                    for (int key = 0; key < 31; key++)
                    {
                        // The x displacement stays 0 up to key 6, then climbs to 3 at key 20 and
                        // holds there: (key - 6) / 14 clamped to 0..1, times 3.
                        Vec(w, key == 0 ? firstKey : 3f * Mathf.Clamp01((key - 6) / 14f), 0, 0);
                        if (key >= driveFirst && key < driveFirst + 15) { Vec(w, 1.25f, 0.75f, 0.25f); Vec(w, 1.25f, 0.75f, 1.25f); }
                    }
                }, true);
            AnguirusAttackProfile roll = Special();
            Assert.True(roll.Rolls);
            // Both contact points sit at x 1.25, and the 0.6 radius pads them on each side. The 3
            // m of drive along x widens the box to 0.65..4.85.
            Assert.Equal(1.25f - 0.6f, roll.ContactBounds.min.x, 3);
            Assert.Equal(1.25f + 3f + 0.6f, roll.ContactBounds.max.x, 3);
            Assert.Equal(3f, roll.MotionAt(2.0f).Displacement.x, 3);
            // Only the clip changes here, yet the profile no longer rolls.
            Assert.False(Special(clip: "ShellRam").Rolls);
            foreach (Func<AnguirusAttackProfile> bad in new Func<AnguirusAttackProfile>[] {
                () => Special(driveFirst: 7), () => Special(firstKey: 0.5f), () => Special(range: 25f) })
                Assert.Throws<InvalidDataException>(() => bad());
        }

        // Target choice: nearest on the ground wins, height above 3.7 model units costs; a locked or kept target holds
        // until another scores under RetainTargetScore of it; a deferred (blocked) target is only a last resort.
        [Fact]
        public void TargetScoringPrefersNearGroundEnemiesAndHoldsTargets()
        {
            AnguirusActor actor = PlaceAnguirus();
            Vector3 root = actor.Body.position;
            UnitBlueprint club = World.FindBlueprint("UNIT_TRIBAL_CLUB");
            Unit near = World.PlaceOne(Team.Blue, club, root + new Vector3(-60f, 0f, 0f)).Unit;
            Unit far = World.PlaceOne(Team.Blue, club, root + new Vector3(-60f, 0f, 6f)).Unit;
            AnguirusMovement movement = actor.Movement;
            // Score and Select are private and are called by reflection. A lower score is better.
            Func<Unit, float> score = u => (float)Call(movement, "Score", u);
            // Moves the unit's rigidbody so that its world centre of mass lands at root + offset.
            void Put(Unit unit, Vector3 offset) { unit.data.mainRig.position += root + offset - unit.data.mainRig.worldCenterOfMass; }
            Put(near, new Vector3(0f, 0f, 30f));
            Put(far, new Vector3(40f, 0f, 0f));
            // 30 m away on the ground gives 30² = 900.
            Assert.Equal(900f, score(near), 0);
            Put(far, new Vector3(0f, 3.7f * 6f + 10f, 20f));
            // The height above 3.7 × 6 = 22.2 is 10, so the score is the ground term 20² = 400
            // plus 5 × 10² = 500, tying with the near club.
            Assert.Equal(400f + 5f * 100f, score(far), 0);
            var both = new List<Unit> { near, far };
            // far at 40, 10 (locked until 13 s), 28 (784 > 0.8 x 900), 26 (676): only the last takes over.
            foreach (var (x, time, expected) in new[] { (40f, 10f, near), (10f, 11f, near), (28f, 20f, near), (26f, 20f, far) })
            {
                Put(far, new Vector3(x, 0f, 0f));
                Call(movement, "Select", both, time, false);
                Assert.Same(expected, movement.Target);
            }
            // Once far is deferred at 21 s, it is still chosen when it is the only candidate.
            // Alongside near it loses, although its 676 beats near's 900.
            Call(movement, "DeferBlockedTarget", 21f);
            Call(movement, "Select", new List<Unit> { far }, 21f, false);
            Assert.Same(far, movement.Target);
            Call(movement, "Select", both, 21f, false);
            Assert.Same(near, movement.Target);
        }

        // Special path safety: floor under the end pose, no obstacle or ally in the end box or along the way; enemies
        // never block; rolling wants flatter floor.
        [Fact]
        public void SpecialPathsNeedFloorAndAClearWay()
        {
            AnguirusActor actor = PlaceAnguirus();
            // The guide is built directly for this actor, so its checks can be called without a
            // battle.
            var guide = new AnguirusGroundGuide(actor, AnguirusPlugin.MetresPerUnit);
            Vector3 from = actor.Body.position;
            Quaternion facing = actor.Body.rotation;
            Vector3 right = facing * Vector3.right;
            // Tests a straight move of the given metres along the body's right, ending with the
            // same facing.
            Func<float, bool, bool> safe = (metres, rolling) => guide.SpecialSegmentSafe(from, facing, from + right * metres, facing, rolling);
            Assert.True(safe(18f, false) && safe(18f, true));
            var made = new List<GameObject>();
            try
            {
                BoxCollider Box(Vector3 at, Vector3 size)
                {
                    var box = new GameObject("Test box").AddComponent<BoxCollider>();
                    box.transform.position = at; box.size = size;
                    made.Add(box.gameObject);
                    Physics.SyncTransforms();
                    return box;
                }
                // A 1.9 m step under the end pose: within the plain move's floor tolerance, beyond the roll's.
                BoxCollider step = Box(from + right * 18f + Vector3.up * 0.95f, new Vector3(20f, 1.9f, 24f));
                Assert.True(safe(18f, false));
                Assert.False(safe(18f, true));
                Assert.Equal("Unsupported ground", guide.SkillObstruction);
                UnityEngine.Object.DestroyImmediate(step.gameObject);
                // A 2 m thick, 20 m high, 60 m long wall centred 40 m to the right. A 30 m move
                // ends with the body's box reaching it, and a 60 m move passes through it.
                BoxCollider wall = Box(from + right * 40f + Vector3.up * 10f, new Vector3(2f, 20f, 60f));
                Assert.False(safe(30f, false));
                Assert.Equal("Occupied end position", guide.SkillObstruction);
                Assert.False(safe(60f, false));
                Assert.Equal("Obstacle in path", guide.SkillObstruction);
                UnityEngine.Object.DestroyImmediate(wall.gameObject);
                Physics.SyncTransforms();
                // An enemy mammoth at the end of a 30 m move does not make the move unsafe.
                World.PlaceOne(Team.Blue, World.FindBlueprint("UNIT_TRIBAL_MAMMOTH"), from + right * 30f);
                Physics.SyncTransforms();
                Assert.True(safe(30f, false));
                // An allied mammoth 6 m from the end pose fills the end box.
                World.PlaceOne(Team.Red, World.FindBlueprint("UNIT_TRIBAL_MAMMOTH"), from + right * 30f + facing * Vector3.forward * 30f);
                Physics.SyncTransforms();
                Assert.False(guide.SpecialSegmentSafe(from, facing, from + right * 24f + facing * Vector3.forward * 30f, facing, false));
                Assert.Equal("Occupied end position", guide.SkillObstruction);
            }
            finally { foreach (GameObject o in made) if (o != null) UnityEngine.Object.DestroyImmediate(o); }
        }

        // Gait curves (GaitProfile.bin): one per clip in order, spanning the clip at the sample rate, rising from zero;
        // At and TimeAt are inverse and Rate is travel per clip second.
        [Fact]
        public void GaitCurvesSpanTheirClipsAndRise()
        {
            AnguirusAnimationBank bank = AnguirusPlugin.Assets.Animation;
            AnguirusGait Gait(int walkSamples = 61, float walkFirst = 0f, float walkDip = 0f)
            {
                // Every call overwrites the same file under the fixture root.
                string path = Path.Combine(fixture.Root, "gait-test.bin");
                using (var w = new BinaryWriter(File.Create(path)))
                {
                    // Layout: the 8-byte ASCII tag, the sample rate (30 per second), then for
                    // Walk, Run, Turn_L and Turn_R in that order, a sample count and that many
                    // travel samples.
                    w.Write(System.Text.Encoding.ASCII.GetBytes("ANGGAIT1"));
                    w.Write(30);
                    foreach (var (clip, travel) in new[] { ("Walk", 1.6f), ("Run", 2.4f), ("Turn_L", 90f), ("Turn_R", 90f) })
                    {
                        // Other clips get one sample per 1/30 s of their real duration, plus one
                        // for the end. Walk's count comes from walkSamples, so 61 fits a 2 s clip.
                        int count = clip == "Walk" ? walkSamples : (int)Math.Round(bank.Clip(clip).Duration * 30) + 1;
                        w.Write(count);
                        for (int i = 0; i < count; i++)
                            w.Write(clip == "Walk" && i == 0 ? walkFirst : travel * i / (count - 1) - (clip == "Walk" && i == 30 ? walkDip : 0f));
                    }
                }
                return AnguirusGait.Load(path, bank);
            }
            AnguirusGait gait = Gait();
            // Walk covers 1.6 over 2 s: Rate 0.8, At(1) 0.8, and TimeAt(1.2) 1.5 s. TimeAt(9) asks
            // past the 1.6 total and gives the clip end, 2 s. Turn_L's 90 over 2 s gives 45.
            Assert.Equal(new[] { 0.8f, 0.8f, 1.5f, 2f, 45f }, new[] { gait.Walk.Rate, gait.Walk.At(1f), gait.Walk.TimeAt(1.2f),
                gait.Walk.TimeAt(9f), gait.TurnLeft.Rate }.Select(v => (float)Math.Round(v, 3)));
            // 60 samples do not span the 2 s Walk clip, and a first sample of 0.1 does not start
            // from zero. A 0.2 dip makes sample 30 (0.8 - 0.2 = 0.6) fall below sample 29 (about
            // 0.773).
            foreach (Func<AnguirusGait> bad in new Func<AnguirusGait>[] { () => Gait(walkSamples: 60), () => Gait(walkFirst: 0.1f), () => Gait(walkDip: 0.2f) })
                Assert.Throws<InvalidDataException>(() => bad());
        }

        /// <summary>
        /// Looks up a private instance method by name and invokes it. Exceptions come back wrapped
        /// in TargetInvocationException, and an overloaded name makes GetMethod throw.
        /// </summary>
        static object Call(object target, string method, params object[] args)
            => target.GetType().GetMethod(method, Private).Invoke(target, args);

        static BinaryReader Reader(Action<BinaryWriter> write)
        {
            var stream = new MemoryStream();
            // The writer leaves the stream open, so disposing it flushes without closing the
            // MemoryStream. The stream is then rewound so the reader starts at byte 0.
            using (var w = new BinaryWriter(stream, System.Text.Encoding.UTF8, true)) write(w);
            stream.Position = 0;
            return new BinaryReader(stream);
        }

        /// <summary>
        /// Writes x, y and z in that order, as three floats.
        /// </summary>
        static void Vec(BinaryWriter w, float x, float y, float z) { w.Write(x); w.Write(y); w.Write(z); }

        /// <summary>
        /// Calls AnguirusAttackProfile's private constructor with the test bytes and the plugin's
        /// assets. It unwraps the reflection wrapper so that Assert.Throws sees the
        /// InvalidDataException itself, since xUnit matches the exact type.
        /// </summary>
        static AnguirusAttackProfile Profile(Action<BinaryWriter> write, bool special)
        {
            ConstructorInfo make = typeof(AnguirusAttackProfile).GetConstructor(Private, null,
                new[] { typeof(BinaryReader), typeof(AnguirusAssets), typeof(bool) }, null);
            try { return (AnguirusAttackProfile)make.Invoke(new object[] { Reader(write), AnguirusPlugin.Assets, special }); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        /// <summary>What a battle left, with what was seen of the Anguirus (Red#1) and its enemies at each physics step.</summary>
        sealed class Record
        {
            public Battle Battle;
            public readonly HashSet<string> States = new HashSet<string>();
            /// <summary>
            /// Attacks is a list so that the order attacks started in is kept, and tests can read
            /// the first one. The rest only record what was seen.
            /// </summary>
            public readonly List<string> Attacks = new List<string>();
            public readonly HashSet<string> SkillEnds = new HashSet<string>();
            public readonly HashSet<string> Obstacles = new HashSet<string>();
            public readonly HashSet<string> Landed = new HashSet<string>();
            /// <summary>
            /// SkillVictims holds the largest count seen at any step, and BattleRoars the last
            /// PlayCount read.
            /// </summary>
            public int SkillVictims, BattleRoars, SurfaceAims, OtherAims;
        }

        sealed class Watch : IDisposable
        {
            static readonly FieldInfo ClearingBelly = typeof(AnguirusCombat).GetField("clearingBelly", Private);
            readonly World world;
            readonly Record record = new Record();
            /// <summary>
            /// The last Starts and DamageEvents values seen. A change between steps marks a new
            /// attack start or a new landed hit.
            /// </summary>
            int starts, hits;

            /// <summary>
            /// Hooks the static fixed-step event as it is built. Dispose must unhook it, or
            /// sampling goes on into later tests.
            /// </summary>
            public Watch(World world) { this.world = world; EngineLoop.FixedStepping += Step; }

            void Step()
            {
                foreach (PlacedUnit placed in world.Units)
                {
                    Unit unit = placed.Unit;
                    if (unit == null) continue;
                    var actor = unit.GetComponent<AnguirusActor>();
                    // A ready Anguirus is sampled for states, attacks, skill ends, roars and
                    // detour obstacles. Every other unit falls through to the aim check below.
                    if (actor != null && actor.Ready)
                    {
                        AnguirusCombat combat = actor.Combat;
                        record.States.Add(actor.Movement.State.ToString());
                        if (combat.Starts != starts)
                        {
                            starts = combat.Starts;
                            record.Attacks.Add(combat.LastAttack + ((bool)ClearingBelly.GetValue(combat) ? "(belly)" : ""));
                        }
                        if (combat.LastSkillEnd != null) record.SkillEnds.Add(combat.LastSkillEnd);
                        record.SkillVictims = Math.Max(record.SkillVictims, combat.LastSkillVictims);
                        if (combat.DamageEvents != hits) { hits = combat.DamageEvents; record.Landed.Add(combat.LastAttack); }
                        record.BattleRoars = actor.Roar.PlayCount;
                        if (actor.Movement.DetourObstacle != null) record.Obstacles.Add(actor.Movement.DetourObstacle.name);
                        continue;
                    }
                    UnitAPI api = unit.api;
                    if (placed.Dead) continue;
                    // Only living units whose UnitAPI is attacking an Anguirus are checked.
                    AnguirusActor target = api != null && api.Attacking && api.AttackTarget != null ? api.AttackTarget.GetComponent<AnguirusActor>() : null;
                    if (target == null) continue;
                    Vector3 aim = api.AttackPosition;
                    // An aim counts as on the surface when it lies within 0.1 m (squared distance
                    // under 0.01) of the closest point on one of the actor's solid colliders.
                    bool onSurface = target.Colliders.Any(c => AnguirusCombat.IsSolid(c) && (c.ClosestPoint(aim) - aim).sqrMagnitude < 0.01f);
                    // An aim on the surface but within 1 m of the torso counts with the others, so
                    // a surface aim must be away from the torso.
                    if (onSurface && (aim - api.AttackTarget.torso.position).magnitude > 1f) record.SurfaceAims++;
                    else record.OtherAims++;
                }
            }

            public Record Finish(Battle battle) { record.Battle = battle; return record; }
            /// <summary>
            /// Unhooks the step handler from the static event.
            /// </summary>
            public void Dispose() { EngineLoop.FixedStepping -= Step; }
        }
    }
}
