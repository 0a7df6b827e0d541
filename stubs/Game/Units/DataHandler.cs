// Stands in for the game's code: DataHandler, the per-unit record of health, body parts and derived motion data.
using Landfall.TABS.AI.Inputs;
using UnityEngine;

namespace Landfall.TABS
{
    /// <summary>
    /// Holds a unit's health and body references. The unit's own systems fill the derived fields each physics step:
    /// its balance the centre of mass, velocity and ground data, its movement the input, the AI the target.
    /// </summary>
    public class DataHandler : MonoBehaviour
    {
        /// <summary>Vertical landing speed (m/s) above which a unit that takes fall damage is hurt.</summary>
        public const float FallDamageSpeed = 12f;

        public Unit unit;
        public HealthHandler healthHandler;

        public float health;
        public float maxHealth;
        public bool Dead;

        public Rigidbody mainRig;
        public Rigidbody hip;
        public Transform torso;
        public Transform head;
        public Transform leftHand;
        public Transform rightHand;
        public Transform footLeft;
        public Transform footRight;

        public Vector3 centerOfMass;
        public Vector3 centerOfMassWithoutY;
        public Vector3 currentVelocity;
        public Vector3 groundPosition;
        public Vector3 groundMapPosition;
        public bool isGrounded;
        /// <summary>Main rig position at the previous physics step.</summary>
        public Vector3 lastPos;

        public DataHandler targetData;
        public Rigidbody targetMainRig;
        public UnitInput input = new UnitInput();

        public bool takeFallDamage = true;
        public bool canFall = true;
        /// <summary>While set, the main rig is held kinematic (units standing on fixed posts).</summary>
        public bool setMainRigKinematic;
        /// <summary>Seconds left during which attackers leave this unit alone; counts down.</summary>
        public float immunityForSeconds;
        /// <summary>Seconds since the unit was spawned.</summary>
        public float lifeTime;

        float m_lastVerticalSpeed;

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            lifeTime += dt;
            if (immunityForSeconds > 0f) immunityForSeconds = Mathf.Max(0f, immunityForSeconds - dt);
            if (mainRig == null) return;
            if (setMainRigKinematic) mainRig.isKinematic = true;

            // A hard landing: falling faster than FallDamageSpeed and stopped within one step.
            float vertical = mainRig.isKinematic ? 0f : mainRig.velocity.y;
            if (takeFallDamage && !Dead && healthHandler != null && m_lastVerticalSpeed < -FallDamageSpeed
                && vertical > m_lastVerticalSpeed * 0.4f)
            {
                float excess = -m_lastVerticalSpeed - FallDamageSpeed;
                healthHandler.TakeDamage(excess * excess * 0.02f * maxHealth, Vector3.up, null, DamageType.Impact);
            }
            m_lastVerticalSpeed = vertical;
        }
    }
}
