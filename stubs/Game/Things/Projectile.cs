// Stands in for the game's code: a flying projectile (arrow, stone, bullet) that hits the first solid collider in its
// path that is not on the shooter's side.
using UnityEngine;

namespace Landfall.TABS.Things
{
    public class Projectile : MonoBehaviour
    {
        public Vector3 velocity;
        public bool useGravity = true;
        public float lifetime = 6f;

        static readonly RaycastHit[] s_hits = new RaycastHit[16];
        const int HitMask = ~((1 << 23) | (1 << 24));

        ProjectileHit m_hit;
        float m_age;

        /// <summary>Launches a projectile from <paramref name="from"/> that reaches <paramref name="aim"/> after distance/speed seconds.</summary>
        public static Projectile Launch(Vector3 from, Vector3 aim, float speed, bool arc, Unit shooter,
            float damage, DamageType damageType, float force, float lowMassCap)
        {
            var go = new GameObject("Projectile");
            go.transform.position = from;
            ProjectileHit hit = go.AddComponent<ProjectileHit>();
            hit.damage = damage; hit.damageType = damageType; hit.force = force; hit.lowMassCap = lowMassCap; hit.shooter = shooter;
            Projectile projectile = go.AddComponent<Projectile>();
            projectile.useGravity = arc;
            float time = Mathf.Max(0.05f, Vector3.Distance(from, aim) / Mathf.Max(0.1f, speed));
            projectile.velocity = (aim - from) / time - (arc ? 0.5f * Physics.gravity * time : Vector3.zero);
            projectile.Face();
            return projectile;
        }

        void Awake() { m_hit = GetComponent<ProjectileHit>(); }

        void Face()
        {
            if (velocity.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(velocity);
        }

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            m_age += dt;
            if (m_age > lifetime) { Destroy(gameObject); return; }
            if (useGravity) velocity += Physics.gravity * dt;
            Vector3 from = transform.position;
            Vector3 step = velocity * dt;
            float length = step.magnitude;
            Face();
            if (length > 0f && TryHit(from, step / length, length, out RaycastHit hit))
            {
                transform.position = hit.point;
                if (m_hit != null) m_hit.Hit(hit.collider, hit.point, hit.rigidbody);
                Destroy(gameObject);
                return;
            }
            transform.position = from + step;
        }

        /// <summary>Nearest solid hit along the step, skipping the shooter's own side.</summary>
        bool TryHit(Vector3 from, Vector3 direction, float length, out RaycastHit best)
        {
            best = default;
            int count = Physics.RaycastNonAlloc(from, direction, s_hits, length, HitMask, QueryTriggerInteraction.Ignore);
            float nearest = float.PositiveInfinity;
            Unit shooter = m_hit != null ? m_hit.shooter : null;
            for (int i = 0; i < count; i++)
            {
                Collider collider = s_hits[i].collider;
                if (collider == null || s_hits[i].distance >= nearest) continue;
                if (shooter != null && TeamHolder.TryGetTeam(collider, out Team side) && side == shooter.Team) continue;
                nearest = s_hits[i].distance;
                best = s_hits[i];
            }
            System.Array.Clear(s_hits, 0, count);
            return nearest < float.PositiveInfinity;
        }
    }
}
