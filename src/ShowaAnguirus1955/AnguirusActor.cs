/*
 * Replaces a native TABS unit's body with a custom Anguirus. On spawn it hides the native
 * renderers and waits for the unit's data to exist. It then builds a scaled visual rig, one
 * rigidbody with a compound collider set, and the movement, combat and damage helpers, and swaps
 * them into the unit's DataHandler, RigidbodyHolder and team record. Native behaviours, bodies and
 * colliders are disabled after their prior state is recorded, so RollBackSetup can restore them if
 * setup throws. Each physics step follows the battle state and drives the helpers, and each late
 * update mirrors the custom bones and motion back into the native data that game systems read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Landfall.MonoBatch;
using Landfall.TABS;
using Landfall.TABS.GameState;
using UnityEngine;

namespace ShowaAnguirus1955
{
    /// <summary>
    /// Only one actor per object, since each instance swaps the unit's main rig and the holder
    /// contents.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class AnguirusActor : MonoBehaviour
    {
        private Renderer[] nativeRenderers;
        /// <summary>
        /// nativeVisibility[i] is the enabled state of nativeRenderers[i] captured in Awake before
        /// hiding; RollBackSetup restores it by index.
        /// </summary>
        private bool[] nativeVisibility;
        /// <summary>
        /// These parallel arrays are filled in Attach before anything is changed, and RollBackSetup
        /// reads them back index by index.
        /// </summary>
        private Rigidbody[] nativeBodies;
        private bool[] wasKinematic, usedGravity;
        private Collider[] nativeColliders;
        private bool[] nativeCollisionEnabled;
        private MonoBehaviour[] nativeBehaviours;
        private bool[] nativeBehaviourEnabled;
        private Rigidbody nativeMain;
        private RigidbodyHolder holder;
        /// <summary>
        /// Values of HolderFields in HolderNames order, restored by the same index.
        /// </summary>
        private object[] originalHolder;
        private Vector2[] originalDrags;
        /// <summary>
        /// modified marks that the snapshots exist and native state is being changed; ownsBody
        /// means the Rigidbody was added here and must be destroyed on rollback; battle is the last
        /// seen battle state, used to detect transitions; cached is set once the team record points
        /// at the new body.
        /// </summary>
        private bool originalFall, originalCanFall, modified, ownsBody, battle, cached;
        private GameObject collisionRoot;
        private PhysicMaterial surface;
        private AnguirusDamageRelay bodyRelay;
        private KaijuProject.KaijuDamageVolumes damageVolumes;
        private AnguirusContactDamage contactDamage;
        private DataHandler nativeTargetData;
        /// <summary>
        /// Ground height reported outside battle: the highest support found under the paws at
        /// spawn, or the body's own height if none was found.
        /// </summary>
        private float placementFloor;
        /// <summary>
        /// Reused raycast buffer; hits beyond 32 are dropped.
        /// </summary>
        private readonly RaycastHit[] groundRays = new RaycastHit[32];
        private static readonly string[] HolderNames =
        {
            "allRigs", "allColliders", "allPhysicMats", "allDrags"
        };
        /// <summary>
        /// Kept in HolderNames order, which PublishBody relies on when indexing 0 to 3; an entry is
        /// null when the field is absent, and Attach checks that before any use.
        /// </summary>
        private static readonly FieldInfo[] HolderFields = HolderNames
            .Select(n => AccessTools.Field(typeof(RigidbodyHolder), n)).ToArray();
        /// <summary>
        /// Both reflected fields may be null, and each use checks for that.
        /// </summary>
        private static readonly FieldInfo TeamSystem = AccessTools.Field(typeof(Unit), "m_teamSystem");
        private static readonly FieldInfo Prediction = AccessTools.Field(typeof(Unit), "hasPridictedPos");
        /// <summary>
        /// Resolved lazily from the runtime type of the team system object.
        /// </summary>
        private FieldInfo teamUnits;
        private Transform pelvis, chest, head, frontLeft, frontRight, hindLeft, hindRight;
        /// <summary>
        /// Paw offsets in rig units, ordered fore-left, fore-right, hind-left, hind-right to match
        /// the loop index in BuildCollision (i &lt; 2 is fore, even i is left); SnapToSpawnSupport
        /// scales them by MetresPerUnit.
        /// </summary>
        private static readonly Vector3[] Paws =
        {
            new Vector3(-1.40f, 0.082f, 1.78f), new Vector3(1.40f, 0.082f, 1.78f),
            new Vector3(-1.34f, 0.082f, -0.78f), new Vector3(1.34f, 0.082f, -0.78f)
        };

        public Unit Owner { get; private set; }
        public bool Ready { get; private set; }
        public Rigidbody Body { get; private set; }
        public AnguirusRig Rig { get; private set; }
        public AnguirusPlayer Player { get; private set; }
        internal AnguirusCombat Combat { get; private set; }
        internal AnguirusRollHitboxes RollHitboxes { get; private set; }
        internal AnguirusBattleRoar Roar { get; private set; }
        public AnguirusMovement Movement { get; private set; }
        public Collider[] Colliders { get; private set; }
        /// <summary>
        /// Measures only Attach, not the wait for the native spawn.
        /// </summary>
        public double SetupMilliseconds { get; private set; }

        /// <summary>
        /// Hides the native renderers before the first frame; LateUpdate hides any that come back
        /// on.
        /// </summary>
        private void Awake()
        {
            Owner = GetComponent<Unit>();
            nativeRenderers = GetComponentsInChildren<Renderer>(true);
            nativeVisibility = nativeRenderers.Select(r => r.enabled).ToArray();
            foreach (Renderer r in nativeRenderers) r.enabled = false;
        }

        /// <summary>
        /// Waits one frame, then polls each frame for up to 6 seconds of real time until data and
        /// mainRig exist; the loop also ends if the owner is destroyed.
        /// </summary>
        private IEnumerator Start()
        {
            yield return null;
            for (float deadline = Time.realtimeSinceStartup + 6f;
                Owner && (Owner.data == null || Owner.data.mainRig == null)
                && Time.realtimeSinceStartup < deadline;) yield return null;
            try
            {
                // This one check covers a timeout, a destroyed owner and missing data, and the
                // throw sends all of them to rollback.
                if (!Owner || Owner.data == null || Owner.data.mainRig == null)
                    throw new InvalidOperationException("Native Anguirus spawn did not initialize.");
                Stopwatch setup = Stopwatch.StartNew();
                Attach();
                // The data object is kept so OnDestroy unregisters the same instance that was
                // registered here.
                nativeTargetData = Owner.data;
                AnguirusNativeTargeting.Register(nativeTargetData, this);
                Ready = true;
                SetupMilliseconds = setup.Elapsed.TotalMilliseconds;
            }
            catch (Exception error)
            {
                // Ready stays false and the component is disabled, so FixedUpdate and LateUpdate
                // never drive a half-built actor.
                RollBackSetup();
                AnguirusPlugin.Instance.Report("spawn", error);
                enabled = false;
            }
        }

        /// <summary>
        /// Order matters: the native state is captured before anything is changed, collision is
        /// built before native colliders are disabled, and the body is snapped before it becomes
        /// the unit's main rig.
        /// </summary>
        private void Attach()
        {
            // A uniform scale is required because one scalar correction is used for the visual,
            // the colliders and the centre of mass.
            float lossy = transform.lossyScale.x;
            if (lossy <= 0 || Mathf.Abs(lossy - transform.lossyScale.y) > .001f
                || Mathf.Abs(lossy - transform.lossyScale.z) > .001f)
            {
                throw new InvalidOperationException("Anguirus needs uniform spawn scale.");
            }
            // For example, at lossy scale 2 the local scale becomes MetresPerUnit / 2, which is
            // MetresPerUnit in world space.
            float correction = AnguirusPlugin.MetresPerUnit / lossy;

            nativeMain = Owner.data.mainRig;
            holder = Owner.GetComponentInChildren<RigidbodyHolder>(true);
            // All holder fields are verified before any state is touched, so a failure here leaves
            // nothing to restore.
            if (holder == null || HolderFields.Any(f => f == null))
            {
                throw new InvalidOperationException("The installed game has no compatible native rigidbody holder.");
            }
            nativeBodies = GetComponentsInChildren<Rigidbody>(true);
            nativeColliders = GetComponentsInChildren<Collider>(true);
            nativeBehaviours = GetComponentsInChildren<MonoBehaviour>(true);
            wasKinematic = nativeBodies.Select(b => b.isKinematic).ToArray();
            usedGravity = nativeBodies.Select(b => b.useGravity).ToArray();
            nativeCollisionEnabled = nativeColliders.Select(c => c.enabled).ToArray();
            nativeBehaviourEnabled = nativeBehaviours.Select(b => b.enabled).ToArray();
            originalHolder = HolderFields.Select(f => f.GetValue(holder)).ToArray();
            originalDrags = holder.defaultDrags;
            originalFall = Owner.data.takeFallDamage;
            originalCanFall = Owner.data.canFall;

            // The first solid collider attached to a body outside layers 23 and 24 supplies the
            // layer for every Anguirus collider.
            Collider native = nativeColliders.FirstOrDefault(c =>
                !c.isTrigger && c.attachedRigidbody != null
                && c.gameObject.layer != 23 && c.gameObject.layer != 24);
            if (native == null)
                throw new InvalidOperationException("No native unit collision layer is available.");
            int layer = native.gameObject.layer;

            Rig = AnguirusPlugin.Assets.Instantiate();
            Rig.Visual.transform.SetParent(transform, false);
            Rig.Visual.transform.localScale = Vector3.one * correction;
            Player = new AnguirusPlayer(Rig, AnguirusPlugin.Assets.Animation);
            pelvis = Rig.Bone("Pelvis"); chest = Rig.Bone("Chest"); head = Rig.Bone("Head");
            frontLeft = Rig.Bone("Paw_Front.L"); frontRight = Rig.Bone("Paw_Front.R");
            hindLeft = Rig.Bone("Paw_Hind.L"); hindRight = Rig.Bone("Paw_Hind.R");

            // An existing root Rigidbody is reused; only one added here is owned and removed on
            // rollback.
            Body = GetComponent<Rigidbody>();
            ownsBody = Body == null;
            if (ownsBody) Body = gameObject.AddComponent<Rigidbody>();
            BuildCollision(correction, layer);
            Combat = new AnguirusCombat(this);
            RollHitboxes = new AnguirusRollHitboxes(Rig, Colliders);
            Player.Play("Idle");

            // Set just before native motion is disabled, so any later throw makes RollBackSetup
            // restore the snapshots.
            modified = true;
            DisableNativeMotion();
            // Stays kinematic until FixedUpdate sees the battle state.
            Body.isKinematic = true;
            Body.useGravity = true;
            Body.mass = AnguirusPlugin.Mass;
            Body.drag = AnguirusPlugin.Balance.LinearDrag;
            Body.angularDrag = AnguirusPlugin.Balance.AngularDrag;
            Body.maxDepenetrationVelocity = AnguirusPlugin.Balance.MaxDepenetration;
            Body.constraints = RigidbodyConstraints.FreezeRotation;
            Body.interpolation = RigidbodyInterpolation.Interpolate;
            Body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            // The centre of mass is scaled by the same correction as the collision root.
            Body.centerOfMass = new Vector3(0, 1.46f * correction, .12f * correction);
            SnapToSpawnSupport();
            // The unit's main rig is swapped only after the body has been placed on its support.
            Owner.data.mainRig = Body;
            Owner.data.health = Owner.data.maxHealth = AnguirusPlugin.Health;
            Owner.data.canFall = false;
            Owner.data.takeFallDamage = false;
            PublishBody();
            // A relay is added only when no Damagable is found on the body or its parents.
            if (!Body.GetComponentInParent<Damagable>())
            {
                bodyRelay = Body.gameObject.AddComponent<AnguirusDamageRelay>();
                bodyRelay.Owner = Owner;
            }
            KaijuProject.KaijuDamageVolumes.Register(Owner, Body, Colliders);
            damageVolumes = Body.GetComponent<KaijuProject.KaijuDamageVolumes>();
            Movement = gameObject.AddComponent<AnguirusMovement>();
            Movement.Initialize(this);
            Rig.Visual.SetActive(true);
            Roar = new AnguirusBattleRoar(Owner, head);

            Owner.AddRenderersToShowHide(Rig.Renderers.Cast<Renderer>().ToArray(), false);
            AnguirusPlacement.Refresh(Owner);
            // Syncs once right away, so the native data is valid before the first LateUpdate.
            SyncNativeData();
        }

        /// <summary>
        /// Core unit components for identity, data, health, team, AI API, battle destruction and
        /// the entity bridge stay enabled; every other native behaviour is disabled and taken out
        /// of the batch service.
        /// </summary>
        private void DisableNativeMotion()
        {
            MonoBatchService batcher = ServiceLocator.GetService<MonoBatchService>();
            foreach (MonoBehaviour b in nativeBehaviours)
            {
                if (b == null || b == this || b is Unit || b is DataHandler || b is HealthHandler
                    || b is TeamHolder || b is Landfall.TABS.AI.UnitAPI || b is DestroyOnBattle
                    || b.GetType().FullName == "Unity.Entities.GameObjectEntity") continue;
                b.enabled = false;
                BatchedMonobehaviour batched = b as BatchedMonobehaviour;
                if (batcher != null && batched != null)
                {
                    // A behaviour that was never registered with the batcher throws
                    // KeyNotFoundException, which is ignored.
                    try { batcher.RemoveBatchedBehaviour(batched); }
                    catch (KeyNotFoundException) { }
                }
            }
            // nativeBodies and nativeColliders were captured before BuildCollision, so the new
            // Anguirus colliders are not affected here.
            foreach (Rigidbody b in nativeBodies) { b.isKinematic = true; b.useGravity = false; }
            foreach (Collider c in nativeColliders)
                if (!AnguirusPlacement.NativeMarker(c)) c.enabled = false;
            if (Owner.api != null) Owner.api.SetActive(false);
        }

        /// <summary>
        /// Every offset is in rig units under collisionRoot, which is scaled by the correction. The
        /// Minimum combine means a contact uses the lower friction of the pair, so it is at most
        /// .035 static.
        /// </summary>
        private void BuildCollision(float scale, int layer)
        {
            collisionRoot = new GameObject("Anguirus | standing compound collision");
            collisionRoot.transform.SetParent(transform, false);
            collisionRoot.transform.localScale = Vector3.one * scale;
            surface = new PhysicMaterial("Anguirus ground contact")
            {
                staticFriction = .035f, dynamicFriction = .025f, bounciness = 0,
                frictionCombine = PhysicMaterialCombine.Minimum,
                bounceCombine = PhysicMaterialCombine.Minimum
            };
            List<Collider> list = new List<Collider>();
            // Slots 0 to 3 hold the paw capsules and slots 4 to 7 the toe boxes; they go to
            // contact damage along with the belly.
            Collider[] pawColliders = new Collider[8];

            AddBox(list, "Torso", new Vector3(0, 1.6f, .17f), new Vector3(2.22f, 1.13f, 3.18f), layer);
            AddBox(list, "Shell core", new Vector3(0, 2.47f, -.12f), new Vector3(2.46f, .90f, 3.24f), layer);
            AddCapsule(list, "Neck", new Vector3(0, 1.93f, 1.41f), new Vector3(0, 2.90f, 2.82f), .46f, layer);
            AddBox(list, "Head", new Vector3(0, 3.38f, 3.54f), new Vector3(.64f, .59f, 1.11f), layer);
            AddCapsule(list, "Tail base", new Vector3(0, 1.30f, -1.53f), new Vector3(-.04f, .62f, -3.0f), .33f, layer);
            AddCapsule(list, "Tail middle", new Vector3(-.05f, .62f, -2.95f), new Vector3(-.32f, .36f, -4.27f), .20f, layer);
            AddCapsule(list, "Tail end", new Vector3(-.31f, .36f, -4.23f), new Vector3(-.72f, .49f, -5.52f), .12f, layer);
            for (int i = 0; i < 4; i++)
            {
                bool fore = i < 2;
                string prefix = (fore ? "Fore " : "Hind ") + (i % 2 == 0 ? "left" : "right");
                float side = i % 2 == 0 ? -1f : 1f;
                Vector3 thigh = fore ? new Vector3(1.04f * side, 1.63f, 1.25f) : new Vector3(1.00f * side, 1.45f, -1.13f);
                Vector3 shank = fore ? new Vector3(1.32f * side, 1.11f, 1.10f) : new Vector3(1.25f * side, .84f, -.90f);
                Vector3 paw = fore ? new Vector3(1.39f * side, .30f, 1.52f) : new Vector3(1.33f * side, .34f, -1.06f);
                AddCapsule(list, prefix + " upper", thigh, shank, .28f, layer);
                AddCapsule(list, prefix + " lower", shank, paw, .22f, layer);
                // Paw capsules sit at the Paws x and z at height .14; direction 2 lays the capsule
                // along local Z.
                Transform contact = Contact(prefix + " paw", new Vector3(Paws[i].x, .14f, Paws[i].z), layer);
                CapsuleCollider pc = contact.gameObject.AddComponent<CapsuleCollider>();
                pc.direction = 2; pc.radius = .14f; pc.height = .63f; pc.sharedMaterial = surface;
                list.Add(pc);
                pawColliders[i] = pc;
            }
            BoxCollider bellyCollider = AddBox(list, "Belly", new Vector3(0, .99f, -.15f),
                new Vector3(1.92f, .75f, 2.95f), layer);
            AddBox(list, "Jaw", new Vector3(0, 3.19f, 3.56f), new Vector3(.72f, .44f, 1.18f), layer);
            AddBox(list, "Crown", new Vector3(0, 3.70f, 3.12f), new Vector3(1.14f, .66f, .42f), layer);
            AddBox(list, "Dorsal shell spines", new Vector3(0, 3.28f, -.08f),
                new Vector3(1.66f, .88f, 2.88f), layer);
            AddShellSkirt(list, -1, layer);
            AddShellSkirt(list, 1, layer);
            AddCapsule(list, "Rear shell rim", new Vector3(-.92f, 2.04f, -1.84f),
                new Vector3(.92f, 2.04f, -1.84f), .25f, layer);
            AddCapsule(list, "Tail base spines", new Vector3(0, 1.12f, -2.51f),
                new Vector3(-.06f, .75f, -3.77f), .23f, layer);
            AddCapsule(list, "Tail tip spines", new Vector3(-.12f, .49f, -3.89f),
                new Vector3(-.64f, .43f, -5.27f), .16f, layer);
            pawColliders[4] = AddBox(list, "Fore left toes", new Vector3(-1.39f, .17f, 1.82f),
                new Vector3(.50f, .22f, .60f), layer);
            pawColliders[5] = AddBox(list, "Fore right toes", new Vector3(1.39f, .17f, 1.82f),
                new Vector3(.50f, .22f, .60f), layer);
            pawColliders[6] = AddBox(list, "Hind left toes", new Vector3(-1.34f, .17f, -.81f),
                new Vector3(.50f, .22f, .60f), layer);
            pawColliders[7] = AddBox(list, "Hind right toes", new Vector3(1.34f, .17f, -.81f),
                new Vector3(.50f, .22f, .60f), layer);
            Colliders = list.ToArray();
            contactDamage = new AnguirusContactDamage(Owner, pawColliders, bellyCollider);
        }

        /// <summary>
        /// Each collider gets its own child object, carrying a damage relay and a TeamHolder that
        /// is set directly to the owner's team, with Body as the target and the unit as the
        /// spawner.
        /// </summary>
        private Transform Contact(string label, Vector3 point, int layer)
        {
            GameObject o = new GameObject("Anguirus | " + label);
            o.layer = layer;
            o.transform.SetParent(collisionRoot.transform, false);
            o.transform.localPosition = point;
            o.AddComponent<AnguirusDamageRelay>().Owner = Owner;
            TeamHolder holder = o.AddComponent<TeamHolder>();
            holder.getRootTeamOnAwake = false;
            holder.team = Owner.Team;
            holder.target = Body;
            holder.spawner = gameObject;
            holder.setTeamcolors = false;
            return o.transform;
        }

        private BoxCollider AddBox(List<Collider> list, string label, Vector3 center, Vector3 size, int layer)
        {
            BoxCollider c = Contact(label, center, layer).gameObject.AddComponent<BoxCollider>();
            c.size = size; c.sharedMaterial = surface; list.Add(c);
            return c;
        }

        /// <summary>
        /// side -1 gives the left skirt and +1 the right: the position is mirrored, and the tilt is
        /// +34 degrees about Z on the left and -34 on the right.
        /// </summary>
        private void AddShellSkirt(List<Collider> list, int side, int layer)
        {
            Transform t = Contact(side < 0 ? "Left shell skirt" : "Right shell skirt",
                new Vector3(side * 1.43f, 2.20f, -.23f), layer);
            t.localRotation = Quaternion.Euler(0, 0, -side * 34f);
            BoxCollider c = t.gameObject.AddComponent<BoxCollider>();
            c.size = new Vector3(.41f, .18f, 2.12f);
            c.sharedMaterial = surface;
            list.Add(c);
        }

        /// <summary>
        /// The capsule is centred at the midpoint, and its default Y axis is turned to point from
        /// 'from' to 'to'. The height adds both end caps, so the cap centres land on the endpoints.
        /// For the neck, the distance is about 1.711 and the height about 2.63.
        /// </summary>
        private void AddCapsule(List<Collider> list, string label, Vector3 from, Vector3 to,
            float radius, int layer)
        {
            Transform t = Contact(label, (from + to) * .5f, layer);
            t.localRotation = Quaternion.FromToRotation(Vector3.up, to - from);
            CapsuleCollider c = t.gameObject.AddComponent<CapsuleCollider>();
            c.radius = radius;
            c.height = Vector3.Distance(from, to) + radius * 2f;
            c.sharedMaterial = surface;
            list.Add(c);
        }

        /// <summary>
        /// Casts down through each paw from 5 units above, over 7 units. It keeps hits that face up
        /// (normal y of at least .55), that are not on any unit, and that lie within 2 units of the
        /// body's height. The unit check also skips the Anguirus's own new colliders.
        /// </summary>
        private void SnapToSpawnSupport()
        {
            float floor = float.NegativeInfinity;
            float origin = Body.position.y;
            float scale = AnguirusPlugin.MetresPerUnit;
            // Syncs the transforms so raycasts see the colliders and positions that were just set.
            Physics.SyncTransforms();
            foreach (Vector3 paw in Paws)
            {
                Vector3 p = transform.position + transform.rotation * new Vector3(paw.x, 0, paw.z) * scale;
                int hits = Physics.RaycastNonAlloc(p + Vector3.up * (scale * 5f), Vector3.down,
                    groundRays, scale * 7f, AnguirusCombat.PhysicalLayers, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < hits; i++)
                    if (groundRays[i].normal.y >= .55f
                        && groundRays[i].collider.GetComponentInParent<Unit>() == null
                        && Mathf.Abs(groundRays[i].point.y - origin) <= scale * 2f)
                    floor = Mathf.Max(floor, groundRays[i].point.y);
            }
            // The body is lifted to the highest hit plus .04; for example, hits at 0.1 and 0.3
            // place it at 0.34.
            if (!float.IsInfinity(floor))
            {
                Vector3 p = Body.position; p.y = floor + .04f; Body.position = p;
                placementFloor = floor;
            }
            else
            {
                placementFloor = origin;
            }
        }

        /// <summary>
        /// The holder now reports one body with one drag pair, plus every compound collider and its
        /// material, in HolderFields order.
        /// </summary>
        private void PublishBody()
        {
            Vector2[] drags = { new Vector2(Body.drag, Body.angularDrag) };
            HolderFields[0].SetValue(holder, new[] { Body });
            HolderFields[1].SetValue(holder, Colliders);
            HolderFields[2].SetValue(holder, Colliders.Select(c => c.sharedMaterial).ToArray());
            HolderFields[3].SetValue(holder, drags);
            holder.defaultDrags = drags;
        }

        /// <summary>
        /// Finds the team system's record whose UnitData is this unit's data and points its MainRig
        /// at the current main rig; cached is set only on a match, so SyncNativeData keeps
        /// retrying.
        /// </summary>
        private void CacheTeamBody()
        {
            object system = TeamSystem == null ? null : TeamSystem.GetValue(Owner);
            if (system == null) return;
            if (teamUnits == null)
                teamUnits = AccessTools.Field(system.GetType(), "Units");
            System.Collections.IDictionary units = teamUnits == null
                ? null : teamUnits.GetValue(system) as System.Collections.IDictionary;
            if (units == null) return;
            foreach (DictionaryEntry entry in units)
            {
                object record = entry.Value;
                Type type = record.GetType();
                FieldInfo data = type.GetField("UnitData");
                FieldInfo rig = type.GetField("MainRig");
                if (data == null || rig == null || !ReferenceEquals(data.GetValue(record), Owner.data)) continue;
                rig.SetValue(record, Owner.data.mainRig);
                // Writing the entry back stores the change even when records are value types,
                // where entry.Value is a boxed copy.
                units[entry.Key] = record;
                cached = true;
                break;
            }
        }

        /// <summary>
        /// Null markers and the root are skipped, because moving the root would move the whole
        /// actor; markers with a Rigidbody are moved through the body.
        /// </summary>
        private void MapNative(Transform marker, Transform bone)
        {
            if (marker == null || marker == transform) return;
            Rigidbody body = marker.GetComponent<Rigidbody>();
            if (body != null) { body.position = bone.position; body.rotation = bone.rotation; }
            else marker.SetPositionAndRotation(bone.position, bone.rotation);
        }

        /// <summary>
        /// The ground height comes from movement in battle and from the spawn floor otherwise; the
        /// input direction, last position and prediction flag are cleared each call.
        /// </summary>
        private void SyncNativeData()
        {
            DataHandler d = Owner.data;
            MapNative(d.hip == null ? null : d.hip.transform, pelvis);
            MapNative(d.torso, chest); MapNative(d.head, head);
            MapNative(d.leftHand, frontLeft); MapNative(d.rightHand, frontRight);
            MapNative(d.footLeft, hindLeft); MapNative(d.footRight, hindRight);
            d.centerOfMass = Body.worldCenterOfMass;
            d.centerOfMassWithoutY = Vector3.ProjectOnPlane(d.centerOfMass, Vector3.up);
            d.currentVelocity = Body.velocity;
            Vector3 ground = Body.position;
            ground.y = battle ? Movement.GroundHeight : placementFloor;
            d.groundPosition = ground;
            d.groundMapPosition = ground;
            Unit target = Movement == null ? null : Movement.Target;
            d.targetData = target ? target.data : null;
            d.targetMainRig = target ? target.data.mainRig : null;
            if (d.input != null) d.input.inputDirection = Vector3.zero;
            d.lastPos = Vector3.zero;
            if (Prediction != null) Prediction.SetValue(Owner, false);
            if (!cached) CacheTeamBody();
        }

        /// <summary>
        /// Battle changes are handled only on the step where the state flips.
        /// </summary>
        private void FixedUpdate()
        {
            if (!Ready) return;
            GameStateManager state = ServiceLocator.GetService<GameStateManager>();
            bool inBattle = state != null && state.GameState == GameState.BattleState;
            if (battle != inBattle)
            {
                battle = inBattle;
                // Velocities are zeroed while the body is still dynamic, before it turns
                // kinematic.
                if (!Body.isKinematic && !battle)
                {
                    Body.velocity = Vector3.zero;
                    Body.angularVelocity = Vector3.zero;
                }
                Body.isKinematic = !battle;
                Movement.SetBattle(battle);
                if (!battle) contactDamage.Reset();
            }
            // Movement steps every physics frame, in battle or out of it.
            Movement.Step(Time.fixedDeltaTime);
            if (battle)
            {
                if (Movement.State != AnguirusState.Dead)
                    RollHitboxes.UpdateStanding();
                contactDamage.Step(Time.fixedTime);
            }
            // The roar's active flag is true only in battle while every death and health check
            // shows the unit alive.
            Roar.Tick(Time.fixedDeltaTime, battle && !Owner.dead && !Owner.data.Dead
                && Owner.data.health > 0f);
        }

        /// <summary>
        /// Animation is ticked here only outside battle and while not dead; native renderers are
        /// hidden again each frame after the sync.
        /// </summary>
        private void LateUpdate()
        {
            if (!Ready) return;
            Movement.LimitImpactRise();
            if (!battle && Movement.State != AnguirusState.Dead)
            {
                Player.Tick(Time.deltaTime);
            }
            SyncNativeData();
            foreach (Renderer r in nativeRenderers) if (r && r.enabled) r.enabled = false;
        }

        /// <summary>
        /// Each piece is checked on its own because setup may fail at any step; native state is
        /// restored only when modified was set, while renderers are always restored since Awake
        /// captured them.
        /// </summary>
        private void RollBackSetup()
        {
            if (Movement) Destroy(Movement);
            if (bodyRelay) Destroy(bodyRelay);
            if (damageVolumes) Destroy(damageVolumes);
            // Deactivated first because Destroy takes effect later, so these colliders stop acting
            // at once.
            if (collisionRoot) { collisionRoot.SetActive(false); Destroy(collisionRoot); }
            if (Rig != null) { Rig.Visual.SetActive(false); Destroy(Rig.Visual); }
            if (ownsBody && Body != null) Destroy(Body);
            if (modified && Owner != null && Owner.data != null)
            {
                Owner.data.mainRig = nativeMain;
                Owner.data.takeFallDamage = originalFall;
                Owner.data.canFall = originalCanFall;
                for (int j = 0; j < HolderFields.Length; j++)
                    HolderFields[j].SetValue(holder, originalHolder[j]);
                holder.defaultDrags = originalDrags;
                for (int j = 0; j < nativeBodies.Length; j++)
                {
                    nativeBodies[j].isKinematic = wasKinematic[j];
                    nativeBodies[j].useGravity = usedGravity[j];
                }
                for (int j = 0; j < nativeColliders.Length; j++)
                    nativeColliders[j].enabled = nativeCollisionEnabled[j];
                for (int j = 0; j < nativeBehaviours.Length; j++)
                    if (nativeBehaviours[j] != this) nativeBehaviours[j].enabled = nativeBehaviourEnabled[j];
                if (Owner.api != null) Owner.api.SetActive(true);
                // Runs after mainRig is restored, so the team record points back at the native
                // rig.
                CacheTeamBody();
            }
            for (int j = 0; j < nativeRenderers.Length; j++) nativeRenderers[j].enabled = nativeVisibility[j];
        }

        /// <summary>
        /// Also runs after a failed setup disables the component; an active attack is cancelled,
        /// only vertical velocity is kept, and the rig blends to Idle over .18 seconds.
        /// </summary>
        private void OnDisable()
        {
            if (Roar != null) Roar.Stop();
            if (contactDamage != null) contactDamage.Reset();
            if (!Ready || !Combat.Active) return;
            Combat.Cancel(0);
            if (!Body.isKinematic) Body.velocity = Vector3.up * Body.velocity.y;
            Player.BlendTo("Idle", 0, .18f);
        }

        private void OnCollisionEnter(Collision collision) { ObserveCollision(collision); }
        private void OnCollisionStay(Collision collision) { ObserveCollision(collision); }
        /// <summary>
        /// Used for both enter and stay. Impact rise is limited before combat sees the contact, and
        /// contact damage is counted only in battle.
        /// </summary>
        private void ObserveCollision(Collision collision)
        {
            if (!Ready) return;
            Movement.LimitImpactRise();
            Combat.ObserveCollision(collision);
            if (battle) contactDamage.Observe(collision);
        }

        private void OnDestroy()
        {
            AnguirusNativeTargeting.Unregister(nativeTargetData);
            // The material was created with new in BuildCollision, so it is destroyed explicitly
            // along with the actor.
            if (surface != null) Destroy(surface);
        }
    }
}
