// Stands in for the game's code: ranged weapons, which fire projectiles at the AI's attack aim.
using Landfall.TABS.AI;
using Landfall.TABS.Things;
using UnityEngine;

namespace Landfall.TABS
{
    public class RangeWeapon : MonoBehaviour
    {
        public float damage = 40f;
        public DamageType damageType = DamageType.Normal;
        public float projectileSpeed = 40f;
        /// <summary>Projectiles fly in an arc (under gravity) rather than straight.</summary>
        public bool arc = true;
        public float interval = 2f;
        public float force = 60f;
        public float lowMassCap = 20f;

        Unit m_owner;
        UnitAPI m_api;
        float m_next;

        public int Shots { get; private set; }

        void Start()
        {
            m_owner = GetComponentInParent<Unit>();
            m_api = m_owner != null ? m_owner.api : null;
            m_next = Time.time + Random.Range(0f, interval);
        }

        void FixedUpdate()
        {
            if (m_owner == null || m_owner.dead || m_api == null || !m_api.Active || !m_api.Attacking) return;
            if (Time.time < m_next) return;
            m_next = Time.time + interval;
            Shots++;
            Projectile.Launch(transform.position, m_api.AttackPosition, projectileSpeed, arc, m_owner, damage, damageType, force, lowMassCap);
        }
    }
}
