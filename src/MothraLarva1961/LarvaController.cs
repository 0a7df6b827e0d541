using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using KaijuProject;
using Landfall.MonoBatch;
using Landfall.TABS;
using UnityEngine;

namespace MothraLarva1961
{
    /// <summary>
    /// The larva's body on the unit's own GameObject. It replaces the native parts with the
    /// loaded visual, one rigidbody and bone-following hit boxes, and in battle crawls to the
    /// chosen enemy, sprays silk, rushes with its body and bites while both skills cool down.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class LarvaController : MonoBehaviour
    {
        /// <summary>
        /// The fraction of projectile knockback removed; 10% is kept, as for the adult.
        /// </summary>
        const float KnockbackResistance = 0.90f;
        /// <summary>
        /// Crawl turning: one 5 s Turn clip turns the body 90 degrees.
        /// </summary>
        const float TurnDegreesPerSecond = 18f;
        /// <summary>
        /// While the stream reaches its unit, a strand lands every half second, so a full spray
        /// builds the wrap to full coverage (9 strands).
        /// </summary>
        const float SilkStrandSeconds = .5f;
        const float BiteWindup = .55f, BiteStrike = .35f, BiteRecover = .6f;
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        static readonly string[] ClipNames = { "Wriggle", "HeadRaise", "Bend", "Stretch", "Turn", "Impact", "SilkPose" };

        /// <summary>
        /// Delay after the mouth attack recovery; the plugin sets it from the config.
        /// </summary>
        public static float BasicInterval = 1.2f;
        public Unit Owner { get; private set; }
        public Rigidbody Body { get; private set; }
        public LarvaSkill Skill { get; private set; }
        public float GroundHeight { get; private set; }
        public Transform Bone(string name) { Transform t; return name != null && bones.TryGetValue(name, out t) ? t : null; }

        sealed class LiveShape { public Transform Bone; public Transform Shape; public BoxCollider Box; public Bounds Bounds; }
        static LarvaRushSettings Rush { get { return LarvaPlugin.Rush; } }

        readonly Dictionary<string, Transform> bones = new Dictionary<string, Transform>();
        readonly Dictionary<string, AnimationClip> clips = new Dictionary<string, AnimationClip>();
        readonly List<Collider> ownShapes = new List<Collider>();
        readonly List<LiveShape> liveShapes = new List<LiveShape>();
        readonly HashSet<Unit> struck = new HashSet<Unit>(), silked = new HashSet<Unit>();
        readonly RaycastHit[] rays = new RaycastHit[64];
        GameObject visual;
        Transform mouth, head, contact, middle;
        Transform[] posed;
        Vector3[] fromPosition, fromScale, placed;
        Quaternion[] fromRotation;
        float[] along;
        Vector3 visualScale;
        string poseClip;
        bool blendFrom;
        float poseAt, wriggleClock, turnClock, turnRate, support, ceiling = float.MaxValue;
        SilkStreamFx silk;
        LarvaRushEffects rushFx;
        LarvaCallAudio voice;
        Collider[] sweep;
        KaijuGroundGravity gravity;
        Unit target;
        Vector3 launch, rushStart, previousHead, motor;
        float stateTime, chooseAt, silkRemaining, rushRemaining, basicDelay, nextStrand, drive, run, blocked, impactAt = -100f, impulseStep = -1f;
        Vector3 queuedImpulse;
        bool ready, dead, grounded, impacted;

        Rigidbody[] nativeRigs;
        Collider[] nativeColliders;
        Renderer[] nativeRenderers;
        int nativeLayer;
        RigidbodyHolder holder;
        Rigidbody exportedMain;

        /// <summary>
        /// Gives a spawned larva unit its body. A second call returns the controller already
        /// there. If setup throws, the visual and the controller are removed before the exception
        /// goes on.
        /// </summary>
        public static LarvaController Attach(Unit owner)
        {
            if (owner == null || owner.data == null) throw new ArgumentException("A spawned unit with data is required");
            LarvaController existing = owner.GetComponent<LarvaController>();
            if (existing != null) return existing;
            LarvaController controller = owner.gameObject.AddComponent<LarvaController>();
            controller.Owner = owner;
            try { controller.Initialize(); return controller; }
            catch { if (controller.visual != null) Destroy(controller.visual); Destroy(controller); throw; }
        }

        void Initialize()
        {
            // The visual loads first, so a missing or broken asset fails before the unit changes.
            visual = LarvaAssets.CreateVisual(LarvaPlugin.AssetFolder);
            CaptureNative();
            visual.transform.SetParent(transform, false);
            Vector3 hull = transform.lossyScale;
            // Cancels the unit's world scale, so visual space is world metres.
            visualScale = new Vector3(1f / hull.x, 1f / hull.y, 1f / hull.z);
            visual.transform.localPosition = Vector3.zero; visual.transform.localRotation = Quaternion.identity; visual.transform.localScale = visualScale;
            foreach (Transform t in visual.GetComponentsInChildren<Transform>(true)) if (!bones.ContainsKey(t.name)) bones.Add(t.name, t);
            Animation animation = visual.GetComponent<Animation>();
            // The clips are sampled directly, so the component never evaluates them itself.
            animation.Stop(); animation.enabled = false;
            foreach (string name in ClipNames) clips[name] = animation.GetClip(name);
            mouth = Bone("Silk_Emitter"); head = Bone("DEF.Head");
            contact = Bone("Impact_Point") != null ? Bone("Impact_Point") : head;
            Bounds rest = visual.GetComponent<SkinnedMeshRenderer>().sharedMesh.bounds;
            // The root rests this far above the ground: the visual's lowest point meets the floor.
            support = -rest.min.y;
            posed = visual.GetComponentsInChildren<Transform>(true).Where(t => t != visual.transform).ToArray();
            fromPosition = new Vector3[posed.Length]; fromScale = new Vector3[posed.Length]; placed = new Vector3[posed.Length];
            fromRotation = new Quaternion[posed.Length]; along = new float[posed.Length];
            float nearest = float.MaxValue;
            for (int i = 0; i < posed.Length; i++)
            {
                Vector3 local = visual.transform.InverseTransformPoint(posed[i].position);
                // 0 at the head end (+Z), 1 at the tail.
                along[i] = Mathf.InverseLerp(rest.max.z, rest.min.z, local.z);
                float d = (local - rest.center).sqrMagnitude;
                if (posed[i].name.StartsWith("DEF.", StringComparison.Ordinal) && d < nearest) { nearest = d; middle = posed[i]; }
            }

            Body = GetComponent<Rigidbody>();
            if (Body == null) Body = gameObject.AddComponent<Rigidbody>();
            // Kinematic until the battle starts; the first battle step makes it dynamic.
            Body.mass = LarvaReferences.LarvaMass; Body.useGravity = true; Body.isKinematic = true;
            Body.constraints = RigidbodyConstraints.FreezeRotation;
            Body.drag = 0f; Body.angularDrag = 0f;
            Body.interpolation = RigidbodyInterpolation.Interpolate;
            Body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            Body.centerOfMass = Vector3.Scale(rest.center, visualScale);
            foreach (KeyValuePair<string, Bounds> entry in LarvaAssets.BoneBounds)
            {
                Transform bone = Bone(entry.Key);
                if (bone == null) continue;
                var shape = new GameObject("Larva hit volume " + entry.Key); shape.layer = nativeLayer; shape.transform.SetParent(transform, false);
                var box = shape.AddComponent<BoxCollider>();
                shape.AddComponent<LarvaDamageRelay>().Owner = Owner;
                var team = shape.AddComponent<TeamHolder>(); team.getRootTeamOnAwake = false; team.team = Owner.Team;
                team.spawner = gameObject; team.target = Body; team.setTeamcolors = false;
                ownShapes.Add(box); liveShapes.Add(new LiveShape { Bone = bone, Shape = shape.transform, Box = box, Bounds = entry.Value });
            }
            Owner.data.mainRig = Body; Owner.data.takeFallDamage = false; Owner.data.canFall = false;
            // Overrides the blueprint health.
            Owner.data.health = Owner.data.maxHealth = LarvaRules.MaxHealth;
            Pose("Wriggle", 0f);
            SyncLiveHitVolumes();
            PublishNative(new[] { Body }, ownShapes.ToArray());
            KaijuDamageVolumes.Register(Owner, Body, ownShapes);
            SyncNativeCache();
            float ground; Vector3 normal;
            GroundHeight = TerrainAt(Body.position, out ground, out normal) ? ground : Body.position.y;
            sweep = new Collider[Rush.QueryCapacity];

            voice = gameObject.AddComponent<LarvaCallAudio>(); voice.Initialize(this);
            rushFx = gameObject.AddComponent<LarvaRushEffects>(); rushFx.Initialize(this);
            silk = mouth.gameObject.AddComponent<SilkStreamFx>(); silk.Initialize(mouth);
            Owner.AddRenderersToShowHide(visual.GetComponentsInChildren<Renderer>(true), false);
            ready = true;
            SyncNative();
            LarvaPlacement.Refresh(Owner);
            LarvaRoster.Invalidate(Owner);
        }

        #region Native parts
        void CaptureNative()
        {
            nativeRigs = Owner.GetComponentsInChildren<Rigidbody>(true);
            nativeColliders = Owner.GetComponentsInChildren<Collider>(true);
            nativeRenderers = Owner.GetComponentsInChildren<Renderer>(true);
            // Physics layer of the first solid body collider outside layers 23 and 24, else 9.
            nativeLayer = nativeColliders.Where(c => !c.isTrigger && c.attachedRigidbody != null && c.gameObject.layer != 23 && c.gameObject.layer != 24)
                .Select(c => c.gameObject.layer).DefaultIfEmpty(9).First();
            // Core unit, health, data, team and API components stay enabled; everything else the
            // unit runs is switched off.
            foreach (MonoBehaviour behaviour in Owner.GetComponentsInChildren<MonoBehaviour>(true))
                if (behaviour != this && !(behaviour is Unit) && !(behaviour is HealthHandler) && !(behaviour is DataHandler) && !(behaviour is TeamHolder) &&
                    !(behaviour is global::Landfall.TABS.AI.UnitAPI) && !(behaviour is LarvaDeferredSpawn) && behaviour.GetType().FullName != "Unity.Entities.GameObjectEntity")
                {
                    behaviour.enabled = false;
                    var batched = behaviour as BatchedMonobehaviour;
                    // A behaviour that was never batched throws here, and that is ignored.
                    if (batched != null) try { ServiceLocator.GetService<MonoBatchService>().RemoveBatchedBehaviour(batched); }
                        catch (KeyNotFoundException) { }
                }
            foreach (var rig in nativeRigs) { rig.isKinematic = true; rig.useGravity = false; }
            foreach (var col in nativeColliders) if (!LarvaPlacement.IsNativePlacementObject(col)) col.enabled = false;
            foreach (var rend in nativeRenderers) rend.enabled = false;
            holder = Owner.GetComponentInChildren<RigidbodyHolder>(true);
            if (Owner.api != null) Owner.api.SetActive(false);
        }

        void PublishNative(Rigidbody[] bodies, Collider[] shapes)
        {
            if (holder == null) return;
            var drags = bodies.Select(r => new Vector2(r.drag, r.angularDrag)).ToArray();
            foreach (var pair in new Dictionary<string, object> { { "allRigs", bodies }, { "allColliders", shapes }, { "allPhysicMats", shapes.Select(c => c.sharedMaterial).ToArray() }, { "allDrags", drags } })
            { var f = typeof(RigidbodyHolder).GetField(pair.Key, Fields); if (f != null) f.SetValue(holder, pair.Value); }
            holder.defaultDrags = drags;
        }

        void SyncNativeCache()
        {
            // Keeps the team system's cached MainRig identical to UnitData.mainRig.
            if (exportedMain == Owner.data.mainRig) return;
            var ts = typeof(Unit).GetField("m_teamSystem", Fields);
            var system = ts == null ? null : ts.GetValue(Owner); if (system == null) return;
            var units = system.GetType().GetField("Units", Fields); var dict = units == null ? null : units.GetValue(system) as System.Collections.IDictionary;
            if (dict == null) return;
            foreach (System.Collections.DictionaryEntry entry in dict)
            {
                object info = entry.Value; var type = info.GetType();
                var dataField = type.GetField("UnitData"); var rigField = type.GetField("MainRig");
                if (dataField == null || rigField == null || !ReferenceEquals(dataField.GetValue(info), Owner.data)) continue;
                // A struct value arrives as a boxed copy, so the entry is written back; the loop
                // ends at once because the write ends the enumeration.
                rigField.SetValue(info, Owner.data.mainRig); dict[entry.Key] = info; exportedMain = Owner.data.mainRig; break;
            }
        }

        /// <summary>
        /// Moves the game's own body-part references onto the posed bones and publishes motion, so
        /// other game code sees the unit where it is drawn.
        /// </summary>
        void SyncNative()
        {
            Map(Owner.data.hip != null ? Owner.data.hip.transform : null, middle);
            Map(Owner.data.torso, middle); Map(Owner.data.head, head);
            Owner.data.currentVelocity = Body.velocity; Owner.data.centerOfMass = Body.worldCenterOfMass;
            Owner.data.centerOfMassWithoutY = Vector3.ProjectOnPlane(Body.worldCenterOfMass, Vector3.up);
            Owner.data.groundPosition = new Vector3(Body.position.x, GroundHeight, Body.position.z);
            Owner.data.groundMapPosition = Owner.data.groundPosition;
            if (Owner.data.input != null) Owner.data.input.inputDirection = Mathf.Abs(ForwardSpeed) > .1f ? Vector3.forward : Vector3.zero;
            bool live = LarvaRules.Alive(target);
            Owner.data.targetData = live ? target.data : null; Owner.data.targetMainRig = live ? target.data.mainRig : null;
        }

        void Map(Transform t, Transform source)
        {
            if (t == null || t == transform || source == null) return;
            Rigidbody rb = t.GetComponent<Rigidbody>();
            if (rb != null) { rb.position = source.position; rb.rotation = source.rotation; }
            else t.SetPositionAndRotation(source.position, source.rotation);
        }

        void SyncLiveHitVolumes()
        {
            foreach (LiveShape entry in liveShapes)
            {
                if (entry.Shape == null || entry.Bone == null) continue;
                entry.Shape.SetPositionAndRotation(entry.Bone.TransformPoint(entry.Bounds.center), entry.Bone.rotation);
                Vector3 own = entry.Shape.lossyScale, source = entry.Bone.lossyScale;
                // Bone-space bounds in the shape's own scale, shrunk to 94% and never below 0.12
                // in world size.
                Vector3 multiplier = new Vector3(Mathf.Abs(source.x / own.x), Mathf.Abs(source.y / own.y), Mathf.Abs(source.z / own.z));
                entry.Box.center = Vector3.zero;
                entry.Box.size = Vector3.Max(Vector3.Scale(entry.Bounds.size, multiplier) * .94f, new Vector3(.12f / own.x, .12f / own.y, .12f / own.z));
            }
        }
        #endregion

        #region Ground
        static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }
        float ForwardSpeed { get { return Body == null ? 0f : Vector3.Dot(Flat(Body.velocity), Flat(transform.forward).normalized); } }
        static bool MapCollider(Collider c) { return c != null && !c.isTrigger && c.GetComponentInParent<Unit>() == null && c.name != "CursorCollisionCheck" && c.gameObject.layer != 23 && c.gameObject.layer != 24; }

        /// <summary>
        /// The highest walkable map surface (normal.y above 0.45) under p, cast from above the
        /// larva's height and the largest step it may climb.
        /// </summary>
        bool TerrainAt(Vector3 p, out float height, out Vector3 normal)
        {
            height = float.MinValue; normal = Vector3.up;
            float above = LarvaAssets.Height + Rush.MaxStep + 20f;
            int n = Physics.RaycastNonAlloc(new Vector3(p.x, Mathf.Max(p.y, GroundHeight) + above, p.z), Vector3.down, rays, above * 2f + 100f, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
                if (MapCollider(rays[i].collider) && rays[i].normal.y > .45f && rays[i].point.y > height) { height = rays[i].point.y; normal = rays[i].normal; }
            return height > float.MinValue;
        }

        void SolveGround()
        {
            float h; Vector3 normal;
            bool found = TerrainAt(Body.position, out h, out normal);
            if (found) GroundHeight = h;
            if (Body.isKinematic) { grounded = found; ceiling = float.MaxValue; return; }
            grounded = gravity.Step(Body, found, GroundHeight + support);
            // The larva rises only with the ground: a lift from bodies pressing under it is taken
            // back at once, and the ceiling only ratchets down between rises of the floor.
            Vector3 p = Body.position;
            float limit = Mathf.Max(GroundHeight + support, ceiling);
            if (found && p.y > limit + .08f) { p.y = limit; Body.position = p; grounded = true; }
            ceiling = Mathf.Min(ceiling, Body.position.y);
        }

        /// <summary>
        /// The ground one stopping distance (at least TerrainLookAheadMetres) beyond the head must
        /// exist, and must not step up by more than MaxStep, drop by more than MaxDrop or slope
        /// beyond Slope.
        /// </summary>
        bool TerrainSafe(Vector3 forward)
        {
            float look = Mathf.Max(Rush.SafetyDistance, drive * drive / (2f * Rush.Braking));
            float h; Vector3 normal;
            if (!TerrainAt(Body.position + forward * (LarvaAssets.Length * .5f + look), out h, out normal)) return false;
            return h - GroundHeight <= Rush.MaxStep && GroundHeight - h <= Rush.MaxDrop && Vector3.Angle(normal, Vector3.up) <= Rush.Slope;
        }

        /// <summary>
        /// The crawl motor eases toward goal at accel and sets the horizontal velocity; vertical
        /// velocity is left to gravity. The press of small units is absorbed, but a change of more
        /// than 1 m/s in one step (a blow, a wall; 50 m/s²) carries over into the motor.
        /// Off the ground there is no steering.
        /// </summary>
        void Move(Vector3 goal, float accel, float dt)
        {
            Vector3 v = Body.velocity, flat = Flat(v);
            if (Body.isKinematic || !grounded) { motor = flat; return; }
            if ((flat - motor).sqrMagnitude > 1f) motor = flat;
            motor = Vector3.MoveTowards(motor, Flat(goal), accel * dt);
            Body.velocity = new Vector3(motor.x, v.y, motor.z);
        }

        float YawTo(Vector3 direction) { direction = Flat(direction); return direction.sqrMagnitude < 1e-4f ? 0f : Vector3.SignedAngle(Flat(transform.forward), direction, Vector3.up); }

        void Turn(float yaw, float rate, float dt)
        {
            float step = Mathf.Clamp(yaw, -rate * dt, rate * dt);
            turnRate = step / dt;
            if (Mathf.Abs(step) > 1e-4f) Body.MoveRotation(Quaternion.AngleAxis(step, Vector3.up) * Body.rotation);
        }
        #endregion

        #region Battle
        Vector3 Mouth { get { return mouth.position; } }
        float BiteReach { get { return LarvaAssets.Width * .5f + 2f; } }
        bool Enemy(Unit u) { return LarvaRules.Enemy(Owner, u) && LarvaRules.Finite(LarvaRules.Position(u)); }
        float Reach(Unit u) { return Vector3.Distance(Mouth, LarvaRoster.Surface(u, Mouth)); }
        void Change(LarvaSkill skill) { Skill = skill; stateTime = 0f; }
        static bool Silk(LarvaSkill s) { return s == LarvaSkill.SilkWindup || s == LarvaSkill.SilkSpray || s == LarvaSkill.SilkRecover; }
        static bool Bite(LarvaSkill s) { return s == LarvaSkill.BasicWindup || s == LarvaSkill.BasicStrike || s == LarvaSkill.BasicRecover; }
        static bool Rushing(LarvaSkill s) { return s >= LarvaSkill.RushPrepare && s <= LarvaSkill.RushRecover; }

        /// <summary>
        /// The enemy nearest the mouth, where every skill starts, kept while it lives unless
        /// another is within 65% of its distance.
        /// </summary>
        void ChooseTarget()
        {
            chooseAt = Time.time + .35f;
            Vector3 from = Mouth;
            Unit best = null; float bestSq = float.MaxValue;
            foreach (Unit u in LarvaRoster.Units)
                if (Enemy(u)) { float s = (LarvaRules.Position(u) - from).sqrMagnitude; if (s < bestSq) { bestSq = s; best = u; } }
            if (!Enemy(target)) target = null;
            if (best != null && best != target && (target == null || bestSq <= (LarvaRules.Position(target) - from).sqrMagnitude * .65f * .65f)) target = best;
            // Shapes cached before the target switched them all off (a kaiju replacing its native
            // parts) are measured afresh.
            if (target != null && !LarvaRoster.Info(target).Shapes.Any(c => c != null && c.enabled && c.gameObject.activeInHierarchy)) LarvaRoster.Invalidate(target);
        }

        void FixedUpdate()
        {
            if (!ready) return;
            // Native rigs and colliders are forced off each step, not only at capture.
            foreach (var rig in nativeRigs) if (rig && rig != Body) { rig.isKinematic = true; rig.useGravity = false; }
            foreach (var col in nativeColliders) if (col && !LarvaPlacement.IsNativePlacementObject(col)) col.enabled = false;
            if (dead) return;
            if (!LarvaRules.Alive(Owner) || Owner.data.health <= 0f) { Die(); return; }
            float dt = Time.fixedDeltaTime;
            if (!LarvaRules.Battle || dt <= 0f)
            {
                // Before the battle only the placement pose is shown and the body stays
                // kinematic; nothing advances, cooldowns included.
                if (Skill != LarvaSkill.None) Cancel();
                Body.isKinematic = true; gravity.Reset(); drive = 0f; motor = Vector3.zero;
                SolveGround(); Pose("Wriggle", 0f); SyncLiveHitVolumes(); SyncNative();
                return;
            }
            if (Body.isKinematic) { Body.isKinematic = false; Body.useGravity = true; }
            // Rotation is held upright every step.
            if (Vector3.Angle(Body.rotation * Vector3.up, Vector3.up) > .5f) Body.MoveRotation(Quaternion.Euler(0f, Body.rotation.eulerAngles.y, 0f));
            stateTime += dt; turnRate = 0f;
            silkRemaining = Mathf.Max(0f, silkRemaining - dt); rushRemaining = Mathf.Max(0f, rushRemaining - dt); basicDelay = Mathf.Max(0f, basicDelay - dt);
            SolveGround();
            LarvaRoster.Refresh();
            if (!Enemy(target) || Skill == LarvaSkill.None && Time.time >= chooseAt) ChooseTarget();
            bool silenced = LarvaReferences.Silenced(Owner);
            if (silenced) Silence();
            if (Skill == LarvaSkill.None) Decide(silenced, dt);
            else if (Silk(Skill)) StepSilk(dt);
            else if (Bite(Skill)) StepBite(dt);
            else StepRush(dt);
            bool trail = Skill == LarvaSkill.RushCharge || Skill == LarvaSkill.RushAccelerate || Skill == LarvaSkill.RushDrive || Skill == LarvaSkill.RushImpact || Skill == LarvaSkill.RushCoast;
            rushFx.Tick(trail, Mathf.Abs(ForwardSpeed), Skill == LarvaSkill.RushCharge);
            Animate(dt);
            SyncLiveHitVolumes();
            SyncNative();
            SyncNativeCache();
        }

        /// <summary>
        /// Silk first when it is ready and the target's surface is within SilkRange of the mouth;
        /// while silk cools, the body rush when the target is within StartRange and StartAngle;
        /// while both cool, the bite at mouth reach. Otherwise it crawls toward the target's
        /// surface (backwards when it lies alongside the body) and stops at bite reach or once it
        /// is under it.
        /// </summary>
        void Decide(bool silenced, float dt)
        {
            float brake = Mathf.Max(1f, LarvaPlugin.CrawlSpeed);
            if (!Enemy(target)) { Move(Vector3.zero, brake, dt); return; }
            // Heads for the nearest point of the target's surface; one right above the mouth (a
            // tall unit) gives way to its centre. The body turns about its middle toward that point.
            Vector3 aim = LarvaRoster.Surface(target, Mouth), forward = Flat(transform.forward).normalized;
            float reach = Vector3.Distance(Mouth, aim), near = Flat(aim - Mouth).magnitude;
            float yaw = YawTo(near < 1f ? LarvaRules.Position(target) - Body.position : aim - Body.position);
            bool rushReady = Rush.Enabled && rushRemaining <= 0f;
            if (!silenced && grounded)
            {
                if (silkRemaining <= 0f && reach <= LarvaRules.SilkRange) { Change(LarvaSkill.SilkWindup); return; }
                // The rush sweeps the ground ahead, so a target above the larva's height is left to
                // silk and bite.
                if (silkRemaining > 0f && rushReady && reach <= Rush.StartRange && Mathf.Abs(YawTo(aim - Mouth)) <= Rush.StartAngle && aim.y - GroundHeight <= LarvaAssets.Height) { Change(LarvaSkill.RushPrepare); return; }
                if (silkRemaining > 0f && !rushReady && basicDelay <= 0f && reach <= BiteReach) { Change(LarvaSkill.BasicWindup); return; }
            }
            Turn(yaw, TurnDegreesPerSecond, dt);
            // Full speed when facing the target, none beyond 60 degrees off. A unit alongside the
            // body, behind the mouth, is brought in front of it by crawling backwards.
            float align = Mathf.Clamp01((Mathf.Cos(yaw * Mathf.Deg2Rad) - .5f) / .5f);
            float ahead = Vector3.Dot(Flat(aim - Mouth), forward);
            float wanted = reach > BiteReach * .8f && near > BiteReach * .5f ? LarvaPlugin.CrawlSpeed * align * (ahead < 0f ? -1f : 1f) : 0f;
            Move(forward * wanted, brake, dt);
        }

        /// <summary>
        /// Wind-up and recovery each take a quarter of the SilkPose clip; the spray between them
        /// lasts SpraySeconds. The stream itself is fed every frame from Update.
        /// </summary>
        void StepSilk(float dt)
        {
            Move(Vector3.zero, Mathf.Max(1f, LarvaPlugin.CrawlSpeed), dt);
            float quarter = ClipLength("SilkPose") * .25f;
            if (Enemy(target)) Turn(YawTo(LarvaRules.Position(target) - Body.position), TurnDegreesPerSecond, dt);
            if (Skill == LarvaSkill.SilkWindup)
            {
                if (!Enemy(target)) Finish();
                else if (stateTime >= quarter) { Change(LarvaSkill.SilkSpray); nextStrand = 0f; silked.Clear(); }
            }
            else if (Skill == LarvaSkill.SilkSpray)
            {
                if (stateTime >= LarvaPlugin.SpraySeconds || !Enemy(target) || Reach(target) > LarvaRules.SilkRange) Change(LarvaSkill.SilkRecover);
            }
            else if (stateTime >= quarter) Finish();
        }

        void Update()
        {
            // A frame without UpdateStream releases the stream, so only the spray feeds it.
            if (!ready || dead || Skill != LarvaSkill.SilkSpray) return;
            bool enemy = Enemy(target);
            Vector3 from = Mouth;
            Vector3 end = enemy ? LarvaRoster.Surface(target, from) : from + mouth.forward * LarvaRules.SilkRange;
            Vector3 normal = (from - end).sqrMagnitude > 1e-6f ? (from - end).normalized : Vector3.up;
            bool hit = enemy && (end - from).sqrMagnitude <= LarvaRules.SilkRange * LarvaRules.SilkRange;
            silk.UpdateStream(true, end, normal, hit);
            if (!hit || !silk.ReachedEnd || Time.time < nextStrand || LarvaReferences.Silenced(Owner)) return;
            nextStrand = Time.time + SilkStrandSeconds;
            LarvaVictimInfo info = LarvaRoster.Info(target);
            SilkStatus status = LarvaSilkStatus.ApplyHit(target, Owner, info.Mass, info.Height, LarvaReferences.KingMass, LarvaReferences.KingHeight, end, normal);
            // The first strand of a spray on each unit is logged with the status's slow and time left.
            if (status != null && silked.Add(target))
                Debug.Log("LARVA_SILK target=" + target.Team + " " + target.name + "#" + target.GetInstanceID() + " slow=" + status.SlowFraction.ToString("F2") + " seconds=" + status.Remaining.ToString("F1"));
        }

        void StepBite(float dt)
        {
            Move(Vector3.zero, Mathf.Max(1f, LarvaPlugin.CrawlSpeed), dt);
            bool enemy = Enemy(target);
            if (enemy) Turn(YawTo(LarvaRules.Position(target) - Body.position), TurnDegreesPerSecond, dt);
            if (Skill == LarvaSkill.BasicWindup)
            {
                if (!enemy) Finish();
                else if (stateTime >= BiteWindup)
                {
                    Change(LarvaSkill.BasicStrike);
                    // The bite lands once, at the start of the strike, if the mouth still reaches.
                    if (Reach(target) <= BiteReach * 1.25f && target.data.healthHandler != null)
                    {
                        Vector3 direction = Flat(LarvaRules.Position(target) - Body.position).normalized;
                        target.data.healthHandler.TakeDamage(LarvaRules.BaseDamage * UnityEngine.Random.Range(.9f, 1.35f), direction, Owner, DamageType.Flesh);
                    }
                }
            }
            else if (Skill == LarvaSkill.BasicStrike) { if (stateTime >= BiteStrike) Change(LarvaSkill.BasicRecover); }
            else if (stateTime >= BiteRecover) Finish();
        }

        void StepRush(float dt)
        {
            bool enemy = Enemy(target);
            Vector3 forward = Flat(transform.forward).normalized;
            switch (Skill)
            {
                case LarvaSkill.RushPrepare:
                case LarvaSkill.RushCharge:
                    if (!enemy) { Interrupt(); return; }
                    Turn(YawTo(LarvaRules.Position(target) - Body.position), Rush.PrepareTurnRate, dt);
                    // Slows to PrepareSpeed while preparing and to a stop while charging.
                    drive = Skill == LarvaSkill.RushPrepare ? Mathf.Min(Mathf.Max(0f, ForwardSpeed), Rush.PrepareSpeed) : 0f;
                    Move(forward * drive, Rush.Braking, dt);
                    if (Skill == LarvaSkill.RushPrepare && stateTime >= Rush.Prepare) Change(LarvaSkill.RushCharge);
                    else if (Skill == LarvaSkill.RushCharge && stateTime >= Rush.Charge)
                    {
                        launch = forward; rushStart = Body.position; drive = Rush.MinimumHitSpeed; run = blocked = 0f;
                        struck.Clear(); impacted = false; previousHead = contact.position;
                        Change(LarvaSkill.RushAccelerate);
                    }
                    return;
                case LarvaSkill.RushAccelerate:
                case LarvaSkill.RushDrive:
                    run += dt;
                    // Steering toward the target is limited in rate and to TurnCone around the
                    // launch heading.
                    float current = Vector3.SignedAngle(launch, forward, Vector3.up);
                    float wanted = enemy ? YawTo(LarvaRules.Position(target) - Body.position) : -current;
                    Turn(Mathf.Clamp(current + wanted, -Rush.TurnCone, Rush.TurnCone) - current, Rush.TurnRate, dt);
                    drive = Mathf.Max(Rush.MinimumHitSpeed, Mathf.MoveTowards(drive, Rush.MaximumSpeed, Rush.Acceleration * dt));
                    if (Skill == LarvaSkill.RushAccelerate && stateTime >= Rush.AccelerationStage) Change(LarvaSkill.RushDrive);
                    Move(forward * drive, Rush.Acceleration + Rush.Braking, dt);
                    Sweep(forward);
                    if (Skill == LarvaSkill.RushImpact) return;
                    // Movement that stays below 35% of the commanded speed counts as blocked.
                    blocked = ForwardSpeed < drive * .35f ? blocked + dt : 0f;
                    if (run >= Rush.RunLimit || Flat(Body.position - rushStart).magnitude >= Rush.MaxDistance || blocked >= Rush.BlockedSeconds || !TerrainSafe(forward))
                        Change(LarvaSkill.RushCoast);
                    return;
                case LarvaSkill.RushImpact:
                case LarvaSkill.RushCoast:
                    drive = Mathf.MoveTowards(drive, 0f, Rush.CoastBraking * dt);
                    Move(forward * drive, Rush.Acceleration + Rush.Braking, dt);
                    if (Skill == LarvaSkill.RushImpact && stateTime >= Rush.Impact) Change(LarvaSkill.RushCoast);
                    else if (Skill == LarvaSkill.RushCoast && stateTime >= Rush.Coast && Mathf.Abs(drive) < .05f) { rushFx.StopTrail(); Change(LarvaSkill.RushRecover); }
                    return;
                default:
                    drive = Mathf.MoveTowards(drive, 0f, Rush.Braking * dt);
                    Move(forward * drive, Rush.Braking, dt);
                    if (stateTime >= Rush.Recovery) Finish();
                    return;
            }
        }

        /// <summary>
        /// Sweeps the head's path since the last step. Each enemy is hit once per rush, up to
        /// MaxVictims, and only while the larva moves at MinimumHitSpeed or more. Reaching the
        /// target ends the drive with the impact.
        /// </summary>
        void Sweep(Vector3 forward)
        {
            Vector3 now = contact.position;
            float speed = ForwardSpeed;
            if (speed >= Rush.MinimumHitSpeed && !LarvaReferences.Silenced(Owner))
            {
                int count = Physics.OverlapCapsuleNonAlloc(previousHead, now, LarvaAssets.Width * .5f + Rush.SweepPadding, sweep, ~0, QueryTriggerInteraction.Ignore);
                bool main = false;
                for (int i = 0; i < count; i++)
                {
                    Unit u = sweep[i] == null ? null : sweep[i].GetComponentInParent<Unit>();
                    if (!Enemy(u) || struck.Contains(u) || struck.Count >= Rush.MaxVictims) continue;
                    struck.Add(u);
                    Hit(u, forward, speed);
                    if (u == target) main = true;
                }
                if (main && !impacted)
                {
                    impacted = true; impactAt = Time.time;
                    rushFx.Impact(now, forward, GroundHeight, speed);
                    // The larva is thrown back by at most Recoil.
                    drive = -Rush.Recoil;
                    Change(LarvaSkill.RushImpact);
                }
            }
            previousHead = now;
        }

        /// <summary>
        /// Damage is BaseDamage times DamageMin..DamageMax. The kick shares the larva's momentum:
        /// a light victim gets up to SmallTargetPush/Lift, one of the larva's mass half-way, a far
        /// heavier one LargeTargetPush/Lift, all scaled by the speed against MaximumSpeed.
        /// </summary>
        void Hit(Unit u, Vector3 forward, float speed)
        {
            if (u.data.healthHandler != null)
                u.data.healthHandler.TakeDamage(LarvaRules.BaseDamage * UnityEngine.Random.Range(Rush.DamageMin, Rush.DamageMax), forward, Owner, DamageType.Impact);
            LarvaVictimInfo info = LarvaRoster.Info(u);
            float share = LarvaReferences.LarvaMass / (LarvaReferences.LarvaMass + Mathf.Max(1f, info.Mass));
            float pace = Mathf.Clamp01(speed / Rush.MaximumSpeed);
            Vector3 direction = (Flat(LarvaRules.Position(u) - Body.position).normalized + forward).normalized;
            Vector3 kick = direction * (Mathf.Lerp(Rush.PushLarge, Rush.PushSmall, share) * pace) + Vector3.up * (Mathf.Lerp(Rush.LiftLarge, Rush.LiftSmall, share) * pace);
            foreach (Rigidbody rb in info.Shapes.Where(c => c != null).Select(c => c.attachedRigidbody).Where(r => r != null && !r.isKinematic).Distinct())
            {
                // Only adds what is needed to reach the kick along its direction.
                float extra = Mathf.Max(0f, kick.magnitude - Vector3.Dot(rb.velocity, kick.normalized));
                if (extra > 0f) rb.AddForce(kick.normalized * extra, ForceMode.VelocityChange);
            }
        }

        /// <summary>
        /// Silence ends silk and the bite at once, starting their cooldowns; a rush still preparing
        /// is broken off and one already moving coasts out.
        /// </summary>
        void Silence()
        {
            if (Skill == LarvaSkill.RushPrepare || Skill == LarvaSkill.RushCharge) Interrupt();
            else if (Skill == LarvaSkill.RushAccelerate || Skill == LarvaSkill.RushDrive) Change(LarvaSkill.RushCoast);
            else if (Silk(Skill) || Bite(Skill)) Finish();
        }

        /// <summary>
        /// Ends the skill; its cooldown starts now.
        /// </summary>
        void Finish()
        {
            if (Silk(Skill)) silkRemaining = LarvaRules.SilkCooldown;
            else if (Bite(Skill)) basicDelay = BasicInterval;
            else if (Rushing(Skill)) { rushRemaining = Rush.Cooldown; rushFx.StopTrail(); }
            Change(LarvaSkill.None);
            chooseAt = 0f;
        }

        void Interrupt() { Finish(); drive = 0f; }

        /// <summary>
        /// Leaving the battle drops a skill without its cooldown.
        /// </summary>
        void Cancel() { rushFx.StopTrail(); Change(LarvaSkill.None); drive = 0f; }

        void Die()
        {
            dead = true; Change(LarvaSkill.Dead); drive = 0f; target = null;
            if (silk != null) silk.StopImmediate();
            if (rushFx != null) rushFx.StopImmediate();
            if (voice != null) voice.Stop();
            LarvaSilkStatus.ReleaseCaster(Owner);
            visual.transform.localScale = visualScale;
            // The body keeps falling under gravity but stops crawling.
            if (!Body.isKinematic) { Vector3 v = Body.velocity; Body.velocity = new Vector3(0f, Mathf.Min(0f, v.y), 0f); }
            Owner.data.currentVelocity = Vector3.zero;
            Owner.data.targetData = null; Owner.data.targetMainRig = null;
        }

        void LateUpdate()
        {
            if (!ready) return;
            // Native renderers are hidden again every frame.
            foreach (var renderer in nativeRenderers) if (renderer) renderer.enabled = false;
            if (!dead && !Body.isKinematic) gravity.LimitRise(Body);
        }

        internal void ResistProjectile(ProjectileHit projectile, Vector3 point, float multiplier)
        {
            if (Body == null || Body.isKinematic) return;
            // Impulses are pooled per physics step, so several hits in one step share one 2 m/s
            // cap.
            if (impulseStep != Time.fixedTime) { impulseStep = Time.fixedTime; queuedImpulse = Vector3.zero; }
            float mass = Mathf.Max(.01f, Body.mass), cap = Mathf.Max(1, projectile.lowMassCap);
            float size = Mathf.Clamp(mass / 2.0f, .2f, 1), low = Mathf.Clamp01(mass / cap);
            // Velocity change in m/s: the stock force scaled to what the larva keeps.
            float delta = projectile.force * multiplier * (1 - KnockbackResistance) * size * low / mass;
            if (float.IsNaN(delta) || float.IsInfinity(delta)) return;
            Vector3 next = Vector3.ClampMagnitude(queuedImpulse + projectile.transform.forward * delta, 2f);
            Vector3 add = next - queuedImpulse; queuedImpulse = next;
            // Only the growth of the pool is applied, times mass so velocity changes by exactly
            // that amount.
            if (add.sqrMagnitude > 1e-8f) Body.AddForceAtPosition(add * mass, point, ForceMode.Impulse);
        }
        #endregion

        #region Pose
        float ClipLength(string name) { AnimationClip clip; return clips.TryGetValue(name, out clip) && clip != null ? clip.length : 1f; }

        /// <summary>
        /// Samples one clip; after a change of clip the pose blends from the last one over
        /// PoseBlendSeconds.
        /// </summary>
        void Pose(string name, float time)
        {
            AnimationClip clip;
            if (!clips.TryGetValue(name, out clip) || clip == null) return;
            if (name != poseClip)
            {
                blendFrom = poseClip != null; poseClip = name; poseAt = Time.time;
                for (int i = 0; i < posed.Length; i++) { fromPosition[i] = posed[i].localPosition; fromRotation[i] = posed[i].localRotation; fromScale[i] = posed[i].localScale; }
            }
            clip.SampleAnimation(visual, Mathf.Clamp(time, 0f, clip.length));
            float w = blendFrom && Rush.BlendSeconds > 0f ? Mathf.Clamp01((Time.time - poseAt) / Rush.BlendSeconds) : 1f;
            if (w < 1f)
                for (int i = 0; i < posed.Length; i++)
                {
                    posed[i].localPosition = Vector3.Lerp(fromPosition[i], posed[i].localPosition, w);
                    posed[i].localRotation = Quaternion.Slerp(fromRotation[i], posed[i].localRotation, w);
                    posed[i].localScale = Vector3.Lerp(fromScale[i], posed[i].localScale, w);
                }
        }

        /// <summary>
        /// Wriggle plays at the crawl's pace (rate 1 at CrawlSpeed) and during the rush at up to
        /// RushGaitMultiplier at MaximumSpeed; turning in place plays Turn. Silk runs through
        /// SilkPose, the bite through HeadRaise, the charge through Bend, the impact through
        /// Impact and the recovery through Stretch. On top come the charge compression, the body
        /// wave and the impact reaction, passed from head to tail over HeadToTailDelaySeconds.
        /// </summary>
        void Animate(float dt)
        {
            float speed = Mathf.Abs(ForwardSpeed), wriggle = ClipLength("Wriggle");
            bool rushing = Rushing(Skill);
            float rate = rushing ? Rush.GaitMultiplier * speed / Rush.MaximumSpeed : speed / Mathf.Max(.1f, LarvaPlugin.CrawlSpeed);
            wriggleClock += dt * rate;
            turnClock += dt * Mathf.Abs(turnRate) / TurnDegreesPerSecond;
            float silkQuarter = ClipLength("SilkPose") * .25f;
            switch (Skill)
            {
                case LarvaSkill.SilkWindup: Pose("SilkPose", stateTime); break;
                case LarvaSkill.SilkSpray: Pose("SilkPose", silkQuarter + 2f * silkQuarter * Mathf.Clamp01(stateTime / LarvaPlugin.SpraySeconds)); break;
                case LarvaSkill.SilkRecover: Pose("SilkPose", 3f * silkQuarter + stateTime); break;
                case LarvaSkill.BasicWindup: Pose("HeadRaise", ClipLength("HeadRaise") * stateTime / (BiteWindup + BiteStrike + BiteRecover)); break;
                case LarvaSkill.BasicStrike: Pose("HeadRaise", ClipLength("HeadRaise") * (BiteWindup + stateTime) / (BiteWindup + BiteStrike + BiteRecover)); break;
                case LarvaSkill.BasicRecover: Pose("HeadRaise", ClipLength("HeadRaise") * (BiteWindup + BiteStrike + stateTime) / (BiteWindup + BiteStrike + BiteRecover)); break;
                case LarvaSkill.RushCharge: Pose("Bend", ClipLength("Bend") * Mathf.Clamp01(stateTime / Rush.Charge)); break;
                case LarvaSkill.RushImpact: case LarvaSkill.RushCoast:
                    if (impacted) Pose("Impact", Time.time - impactAt); else Pose("Wriggle", Mathf.Repeat(wriggleClock, wriggle));
                    break;
                case LarvaSkill.RushRecover: Pose("Stretch", ClipLength("Stretch") * Mathf.Clamp01(stateTime / Rush.Recovery)); break;
                default:
                    if (speed < .1f && Mathf.Abs(turnRate) > 1f) Pose("Turn", Mathf.PingPong(turnClock, ClipLength("Turn")));
                    else Pose("Wriggle", Mathf.Repeat(wriggleClock, wriggle));
                    break;
            }
            // Axial compression builds through the charge and is released from head to tail as
            // the rush sets off.
            float squeeze = Skill == LarvaSkill.RushCharge ? Rush.Compression * Mathf.SmoothStep(0f, 1f, stateTime / Rush.Charge)
                : Skill == LarvaSkill.RushAccelerate ? Rush.Compression * (1f - Mathf.SmoothStep(0f, 1f, stateTime / Rush.FollowDelay)) : 0f;
            visual.transform.localScale = new Vector3(visualScale.x, visualScale.y, visualScale.z * (1f - squeeze));
            float wave = rushing && Skill != LarvaSkill.RushRecover ? Rush.BodyWave * Mathf.Clamp01(speed / Rush.MaximumSpeed) : 0f;
            float since = Time.time - impactAt;
            if (wave <= 0f && since > 2f + Rush.FollowDelay) return;
            Vector3 right = transform.right, back = -transform.forward;
            for (int i = 0; i < posed.Length; i++) placed[i] = posed[i].position;
            for (int i = 0; i < posed.Length; i++)
            {
                float delay = along[i] * Rush.FollowDelay;
                Vector3 offset = right * (wave * Mathf.Sin(2f * Mathf.PI * (wriggleClock - delay * rate) / wriggle));
                float t = since - delay;
                // A damped push back along the body, rising and dying out within about a second.
                if (t > 0f && t < 2f) offset += back * (Rush.Reaction * Mathf.Exp(-4f * t) * Mathf.Sin(12f * t));
                // Parents come first, so each bone lands on its own offset however its parent moved.
                posed[i].position = placed[i] + offset;
            }
        }
        #endregion
    }
}
