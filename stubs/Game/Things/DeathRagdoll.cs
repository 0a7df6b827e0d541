// Stands in for the game's code: letting a dead unit's body go limp.
using UnityEngine;

namespace Landfall.TABS.Things.Health
{
    public static class DeathRagdoll
    {
        /// <summary>
        /// Frees every rig of the body (gravity on, no locked axes, default drags) and tips it over along
        /// <paramref name="direction"/> (the last hit), so it falls where it stands.
        /// </summary>
        public static void Release(RigidbodyHolder holder, Vector3 direction)
        {
            if (holder == null) return;
            holder.ResetDrag();
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.0001f) direction = holder.transform.forward;
            direction.Normalize();
            Vector3 tip = Vector3.Cross(Vector3.up, direction) * 3f;
            foreach (Rigidbody rig in holder.AllRigs)
            {
                if (rig == null || rig.isKinematic) continue;
                rig.useGravity = true;
                rig.constraints = RigidbodyConstraints.None;
                rig.AddForce(direction * 1.5f, ForceMode.VelocityChange);
                rig.angularVelocity += tip;
            }
        }
    }
}
