/*
 * Moves a creature's collision volumes to follow its pose bones, lifting them so they stay above
 * the root's local floor at y = 0. The constructor pairs each collider with the bone of the same
 * index in Bones and records the rest pose plus the offset and rotation relative to that bone.
 * UpdateStanding makes a subset of shapes follow their bones while no roll pose is applied. Apply
 * blends every shape from rest toward its bone-driven pose by weight, pulls four shapes onto shape
 * 1, then lifts the whole set; Restore returns all shapes to rest and clears the applied flag.
 */
using System;
using UnityEngine;

namespace ShowaAnguirus1955
{
    internal sealed class AnguirusRollHitboxes
    {
        /// <summary>
        /// Indexed like the collider array, whose length must match; a bone name may repeat so
        /// several volumes follow one bone.
        /// </summary>
        private static readonly string[] Bones = {
            "Spine","Chest","Neck_01","Head","Tail_01","Tail_04","Tail_06",
            "Upper_Front.L","Lower_Front.L","Paw_Front.L","Upper_Front.R","Lower_Front.R","Paw_Front.R",
            "Upper_Hind.L","Lower_Hind.L","Paw_Hind.L","Upper_Hind.R","Lower_Hind.R","Paw_Hind.R",
            "Spine","Jaw","Head","Chest","Chest","Chest","Chest","Tail_02","Tail_06",
            "Paw_Front.L","Paw_Front.R","Paw_Hind.L","Paw_Hind.R"
        };
        /// <summary>
        /// Shape indices that UpdateStanding moves; the other shapes keep their current local pose.
        /// </summary>
        private static readonly int[] ArticulatedWhenStanding = {
            2, 3, 4, 5, 6, 7, 8, 10, 11, 13, 14, 16, 17, 20, 21, 26, 27, 28, 29, 30, 31
        };
        /// <summary>
        /// Shapes 0 through 18 set the shared lift; later shapes are only kept above the floor one
        /// by one.
        /// </summary>
        private const int SupportShapeCount = 19;
        /// <summary>
        /// Shapes 22 through 25, inclusive, are pulled toward shape 1 by the weight.
        /// </summary>
        private const int DorsalSpines = 22;
        private const int RearShellRim = 25;

        private struct Shape
        {
            internal Transform ShapeTransform, Bone;
            internal Vector3 RestPosition, Offset, HalfSize;
            internal Quaternion RestRotation, BoneRotation;
            internal float Radius, HalfAxis;
            internal Vector3 Axis;

            /// <summary>
            /// Distance from the shape's centre down to its lowest point under the rotation.
            /// Example: a capsule with radius 0.5 and height 3 has HalfAxis 1, giving 1.5 when its
            /// axis is vertical and 0.5 when horizontal; an unrotated box with half-size (1, 0.5,
            /// 2) gives 0.5.
            /// </summary>
            internal float LowestPoint(Quaternion rotation)
            {
                if (Radius > 0f)
                    return Radius + HalfAxis * Mathf.Abs((rotation * Axis).y);
                return HalfSize.x * Mathf.Abs((rotation * Vector3.right).y) +
                    HalfSize.y * Mathf.Abs((rotation * Vector3.up).y) +
                    HalfSize.z * Mathf.Abs((rotation * Vector3.forward).y);
            }
        }

        private readonly Transform root;
        private readonly Shape[] shapes;
        private bool applied;

        internal AnguirusRollHitboxes(AnguirusRig rig, Collider[] volumes)
        {
            if (volumes.Length != Bones.Length)
                throw new InvalidOperationException("An Anguirus collision shape has no pose bone.");
            // All computed positions are in this transform's space and are written as each
            // volume's localPosition.
            root = volumes[0].transform.parent;
            shapes = new Shape[volumes.Length];
            for (int i = 0; i < shapes.Length; i++)
            {
                Collider volume = volumes[i];
                Transform shapeTransform = volume.transform, bone = rig.Bone(Bones[i]);
                shapes[i] = new Shape {
                    ShapeTransform = shapeTransform, Bone = bone,
                    RestPosition = shapeTransform.localPosition, RestRotation = shapeTransform.localRotation,
                    Offset = bone.InverseTransformPoint(shapeTransform.position),
                    BoneRotation = Quaternion.Inverse(bone.rotation) * shapeTransform.rotation
                };
                CapsuleCollider capsule = volume as CapsuleCollider;
                if (capsule)
                {
                    shapes[i].Radius = capsule.radius;
                    shapes[i].HalfAxis = Mathf.Max(0f, capsule.height * .5f - capsule.radius);
                    // Capsule direction 2, the Z axis, uses forward; any other value uses up.
                    shapes[i].Axis = capsule.direction == 2 ? Vector3.forward : Vector3.up;
                }
                else
                    shapes[i].HalfSize = ((BoxCollider)volume).size * .5f;
            }
        }

        internal void UpdateStanding()
        {
            // While a roll pose is applied, standing updates are suspended.
            if (applied) return;
            Quaternion inverseRoot = Quaternion.Inverse(root.rotation);
            foreach (int i in ArticulatedWhenStanding)
            {
                Shape shape = shapes[i];
                Vector3 position = root.InverseTransformPoint(shape.Bone.TransformPoint(shape.Offset));
                Quaternion rotation = inverseRoot * shape.Bone.rotation * shape.BoneRotation;
                // Keeps the shape's lowest point at or above the root's local floor.
                position.y = Mathf.Max(position.y, shape.LowestPoint(rotation));
                shape.ShapeTransform.localPosition = position;
                shape.ShapeTransform.localRotation = rotation;
            }
        }

        internal void Apply(float weight)
        {
            // A weight at or below zero restores the rest pose instead.
            if (weight <= 0f) { Restore(); return; }
            float supportSeparation = float.PositiveInfinity;
            Quaternion inverseRoot = Quaternion.Inverse(root.rotation);
            for (int i = 0; i < shapes.Length; i++)
            {
                Shape shape = shapes[i];
                Vector3 position = root.InverseTransformPoint(shape.Bone.TransformPoint(shape.Offset));
                Quaternion rotation = inverseRoot * shape.Bone.rotation * shape.BoneRotation;
                Transform shapeTransform = shape.ShapeTransform;
                shapeTransform.localPosition = Vector3.Lerp(shape.RestPosition, position, weight);
                shapeTransform.localRotation = Quaternion.Slerp(shape.RestRotation, rotation, weight);
                // Shape 1 was already set earlier in this loop, so these shapes follow its pose
                // for this call.
                if (i >= DorsalSpines && i <= RearShellRim)
                {
                    Transform shell = shapes[1].ShapeTransform;
                    shapeTransform.localPosition = Vector3.Lerp(shapeTransform.localPosition, shell.localPosition, weight);
                    shapeTransform.localRotation = Quaternion.Slerp(shapeTransform.localRotation, shell.localRotation, weight);
                }
                // Tracks how far the lowest support shape's bottom sits above the floor.
                if (i < SupportShapeCount)
                    supportSeparation = Mathf.Min(supportSeparation, shapeTransform.localPosition.y - shape.LowestPoint(shapeTransform.localRotation));
            }
            float clearance = .005f * weight;
            // Example: if the lowest support bottom is at -0.1 and weight is 1, clearance is 0.005
            // and lift is 0.105, so every shape rises until that bottom sits at 0.005; a positive
            // separation gives a negative lift that lowers the set.
            float lift = clearance - supportSeparation;
            for (int i = 0; i < shapes.Length; i++)
            {
                Shape shape = shapes[i];
                Transform shapeTransform = shape.ShapeTransform;
                Vector3 liftedPosition = shapeTransform.localPosition + Vector3.up * lift;
                // Non-support shapes also get their own floor clamp after the shared shift.
                if (i >= SupportShapeCount)
                    liftedPosition.y = Mathf.Max(liftedPosition.y, shape.LowestPoint(shapeTransform.localRotation) + clearance);
                shapeTransform.localPosition = liftedPosition;
            }
            // Any positive-weight Apply sets the flag, which suspends UpdateStanding until
            // Restore.
            applied = true;
        }

        internal void Restore()
        {
            // Does nothing unless a roll pose is applied; the rest pose comes from the
            // constructor.
            if (!applied) return;
            foreach (Shape shape in shapes)
            {
                shape.ShapeTransform.localPosition = shape.RestPosition;
                shape.ShapeTransform.localRotation = shape.RestRotation;
            }
            applied = false;
        }
    }
}
