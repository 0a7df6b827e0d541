// Stands in for the game's code: how unit bodies and weapons are put together (the templates stock blueprints point
// at) and how a spawning unit is equipped.
using System;
using System.Collections.Generic;
using Landfall.TABS.AI;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Landfall.TABS.Spawning
{
    /// <summary>
    /// Unit bodies: a root (Unit, DataHandler, HealthHandler, RigidbodyHolder, TeamHolder, UnitAPI, MovementHandler,
    /// StandingBalance, optional flight) over seven rigs on layer 9 (Hip, Torso, Head, LeftFoot, RightFoot,
    /// LeftHand, RightHand) and a skinned "Body" mesh 2 m tall at size 1. Templates are inactive and kept under
    /// "Unit templates".
    /// </summary>
    public static class UnitAssembler
    {
        public const int UnitLayer = 9;
        public const float BodyHeight = 2f;

        struct PartSpec
        {
            public string Name;
            public Vector3 Position;
            public Vector3 Size;
            public float Mass;
            public int Shape; // 0 box, 1 sphere, 2 capsule (y)
        }

        static readonly PartSpec[] Parts =
        {
            new PartSpec { Name = "Hip", Position = new Vector3(0f, 1f, 0f), Size = new Vector3(0.42f, 0.3f, 0.26f), Mass = 10f, Shape = 0 },
            new PartSpec { Name = "Torso", Position = new Vector3(0f, 1.4f, 0f), Size = new Vector3(0.5f, 0.5f, 0.3f), Mass = 10f, Shape = 0 },
            new PartSpec { Name = "Head", Position = new Vector3(0f, 1.85f, 0f), Size = new Vector3(0.3f, 0.3f, 0.3f), Mass = 4f, Shape = 1 },
            new PartSpec { Name = "LeftFoot", Position = new Vector3(-0.13f, 0.47f, 0f), Size = new Vector3(0.16f, 0.92f, 0.16f), Mass = 5f, Shape = 2 },
            new PartSpec { Name = "RightFoot", Position = new Vector3(0.13f, 0.47f, 0f), Size = new Vector3(0.16f, 0.92f, 0.16f), Mass = 5f, Shape = 2 },
            new PartSpec { Name = "LeftHand", Position = new Vector3(-0.4f, 1.15f, 0.1f), Size = new Vector3(0.14f, 0.14f, 0.14f), Mass = 2f, Shape = 1 },
            new PartSpec { Name = "RightHand", Position = new Vector3(0.4f, 1.15f, 0.1f), Size = new Vector3(0.14f, 0.14f, 0.14f), Mass = 2f, Shape = 1 },
        };

        static Transform s_templates;
        static Material s_material;

        /// <summary>Parent of all templates (kept across scene loads).</summary>
        public static Transform Templates
        {
            get
            {
                if (s_templates == null)
                {
                    var go = new GameObject("Unit templates");
                    Object.DontDestroyOnLoad(go);
                    s_templates = go.transform;
                }
                return s_templates;
            }
        }

        static Material BodyMaterial
        {
            get
            {
                if (s_material == null) s_material = new Material(Shader.Find("Standard")) { name = "Unit body" };
                return s_material;
            }
        }

        /// <summary>
        /// A unit body template. <paramref name="speed"/> is the top speed at size 1 (m/s); ranges are in metres at
        /// size 1; <paramref name="flight"/> (a <see cref="UnitFlight"/> type or null) makes it fly at
        /// <paramref name="flightHeight"/>.
        /// </summary>
        public static GameObject BuildBody(string name, float speed, float attackRange, float preferredRange,
            Type flight = null, float flightHeight = 14f)
        {
            var root = new GameObject(name);
            root.SetActive(false);
            root.transform.SetParent(Templates, false);

            var rigs = new Dictionary<string, Rigidbody>();
            foreach (PartSpec spec in Parts)
            {
                var part = new GameObject(spec.Name);
                part.layer = UnitLayer;
                part.transform.SetParent(root.transform, false);
                part.transform.localPosition = spec.Position;
                Rigidbody rig = part.AddComponent<Rigidbody>();
                rig.mass = spec.Mass;
                rig.drag = spec.Name == "Hip" ? 6f : 1f;
                rig.angularDrag = 5f;
                if (spec.Name == "Hip") rig.constraints = RigidbodyConstraints.FreezeRotation;
                switch (spec.Shape)
                {
                    case 0: part.AddComponent<BoxCollider>().size = spec.Size; break;
                    case 1: part.AddComponent<SphereCollider>().radius = spec.Size.x * 0.5f; break;
                    default:
                        CapsuleCollider capsule = part.AddComponent<CapsuleCollider>();
                        capsule.direction = 1;
                        capsule.radius = spec.Size.x * 0.5f;
                        capsule.height = spec.Size.y;
                        break;
                }
                rigs[spec.Name] = rig;
            }
            BuildSkin(root.transform, rigs);

            Unit unit = root.AddComponent<Unit>();
            DataHandler data = root.AddComponent<DataHandler>();
            HealthHandler health = root.AddComponent<HealthHandler>();
            RigidbodyHolder holder = root.AddComponent<RigidbodyHolder>();
            root.AddComponent<TeamHolder>();
            UnitAPI api = root.AddComponent<UnitAPI>();
            MovementHandler movement = root.AddComponent<MovementHandler>();
            root.AddComponent<StandingBalance>();
            if (flight != null)
            {
                var flying = (UnitFlight)root.AddComponent(flight);
                flying.flightHeight = flightHeight;
                movement.movement.needsGround = false;
            }

            unit.data = data;
            unit.api = api;
            unit.PlacementSquare = new PlacementSquare { Offset = new Vector3(0f, 1f, 0f), Size = new Vector3(0.8f, BodyHeight, 0.8f) };
            data.unit = unit;
            data.healthHandler = health;
            data.mainRig = data.hip = rigs["Hip"];
            data.torso = rigs["Torso"].transform;
            data.head = rigs["Head"].transform;
            data.footLeft = rigs["LeftFoot"].transform;
            data.footRight = rigs["RightFoot"].transform;
            data.leftHand = rigs["LeftHand"].transform;
            data.rightHand = rigs["RightHand"].transform;
            health.data = data;
            holder.data = data;
            holder.Initialize();
            api.AttackRange = attackRange;
            api.PreferredRange = preferredRange;
            movement.speed = speed;
            return root;
        }

        /// <summary>A skinned box per part, each vertex bound to its part's rig.</summary>
        static void BuildSkin(Transform root, Dictionary<string, Rigidbody> rigs)
        {
            var body = new GameObject("Body");
            body.transform.SetParent(root, false);
            var vertices = new List<Vector3>();
            var weights = new List<BoneWeight>();
            var triangles = new List<int>();
            var bones = new Transform[Parts.Length];
            var bindposes = new Matrix4x4[Parts.Length];
            // Corner i has x, y, z on the + side when bit 0, 1, 2 is set.
            int[] faces = { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3 };
            for (int b = 0; b < Parts.Length; b++)
            {
                Transform bone = rigs[Parts[b].Name].transform;
                bones[b] = bone;
                bindposes[b] = bone.worldToLocalMatrix * body.transform.localToWorldMatrix;
                Vector3 half = Parts[b].Size * 0.5f, c = Parts[b].Position;
                int first = vertices.Count;
                for (int i = 0; i < 8; i++)
                {
                    vertices.Add(c + new Vector3((i & 1) != 0 ? half.x : -half.x, (i & 2) != 0 ? half.y : -half.y, (i & 4) != 0 ? half.z : -half.z));
                    weights.Add(new BoneWeight { boneIndex0 = b, weight0 = 1f });
                }
                foreach (int f in faces) triangles.Add(first + f);
            }
            var mesh = new Mesh { name = "Unit body" };
            mesh.vertices = vertices.ToArray();
            mesh.boneWeights = weights.ToArray();
            mesh.bindposes = bindposes;
            mesh.triangles = triangles.ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            SkinnedMeshRenderer skin = body.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = mesh;
            skin.bones = bones;
            skin.rootBone = bones[0];
            skin.sharedMaterial = BodyMaterial;
        }

        /// <summary>A melee weapon template: a rig with a blade/club collider <paramref name="length"/> long, held forward.</summary>
        public static GameObject BuildMeleeWeapon(string name, float length, float damage, float knockback)
        {
            GameObject weapon = WeaponRig(name, new Vector3(0.12f, 0.12f, length), 1f + length * 2f);
            CollisionWeapon melee = weapon.AddComponent<CollisionWeapon>();
            melee.damage = damage;
            melee.knockback = knockback;
            return weapon;
        }

        /// <summary>A ranged weapon template firing projectiles at <paramref name="speed"/> m/s every <paramref name="interval"/> s.</summary>
        public static GameObject BuildRangedWeapon(string name, float damage, float speed, float interval, bool arc, float force)
        {
            GameObject weapon = WeaponRig(name, new Vector3(0.1f, 0.1f, 0.6f), 1.5f);
            RangeWeapon ranged = weapon.AddComponent<RangeWeapon>();
            ranged.damage = damage;
            ranged.projectileSpeed = speed;
            ranged.interval = interval;
            ranged.arc = arc;
            ranged.force = force;
            return weapon;
        }

        static GameObject WeaponRig(string name, Vector3 size, float mass)
        {
            var weapon = new GameObject(name);
            weapon.SetActive(false);
            weapon.layer = UnitLayer;
            weapon.transform.SetParent(Templates, false);
            Rigidbody rig = weapon.AddComponent<Rigidbody>();
            rig.mass = mass;
            rig.drag = 1f;
            rig.angularDrag = 5f;
            BoxCollider box = weapon.AddComponent<BoxCollider>();
            box.size = size;
            box.center = new Vector3(0f, 0f, size.z * 0.5f);
            return weapon;
        }

        /// <summary>Puts the blueprint's weapons in the unit's hands, its props on the torso and its extra children on the root.</summary>
        public static void Equip(Unit unit, UnitBlueprint blueprint)
        {
            DataHandler data = unit.data;
            StandingBalance balance = unit.GetComponent<StandingBalance>();
            Hold(unit, balance, blueprint.RightWeapon, data.rightHand);
            Hold(unit, balance, blueprint.LeftWeapon, data.leftHand);
            if (blueprint.m_props != null)
                foreach (GameObject prop in blueprint.m_props)
                    if (prop != null) Activate(Object.Instantiate(prop, data.torso != null ? data.torso : unit.transform, false), prop.name);
            if (blueprint.objectsToSpawnAsChildren != null)
                foreach (GameObject child in blueprint.objectsToSpawnAsChildren)
                    if (child != null) Activate(Object.Instantiate(child, unit.transform, false), child.name);
        }

        static void Hold(Unit unit, StandingBalance balance, GameObject template, Transform hand)
        {
            if (template == null || hand == null) return;
            GameObject weapon = Object.Instantiate(template, unit.transform, false);
            weapon.transform.SetPositionAndRotation(hand.position, hand.rotation);
            Activate(weapon, template.name);
            Rigidbody rig = weapon.GetComponent<Rigidbody>();
            if (rig != null && balance != null)
                balance.held.Add(new StandingBalance.Held { rig = rig, hand = hand.GetComponent<Rigidbody>() });
        }

        static void Activate(GameObject copy, string name)
        {
            copy.name = name;
            copy.SetActive(true);
        }
    }
}
