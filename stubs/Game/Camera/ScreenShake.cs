// Stands in for the game's code: the camera shake, which sways the camera from impulses that fade with distance.
using UnityEngine;

namespace Landfall.TABS
{
    /// <summary>
    /// On the camera (under its rig). <see cref="AddForce"/> kicks the camera's local offset, scaled by
    /// <c>dropOffCurve</c> over the distance to the source; a spring brings it back.
    /// </summary>
    public class ScreenShake : MonoBehaviour
    {
        public static ScreenShake Instance;

        public float spring = 60f;
        public float damping = 8f;
        /// <summary>Share of a kick that arrives at a given distance (m).</summary>
        AnimationCurve dropOffCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(500f, 0f));

        Vector3 m_rest;
        Vector3 m_offset;
        Vector3 m_velocity;

        void Awake()
        {
            Instance = this;
            m_rest = transform.localPosition;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        public void AddForce(Vector3 force, Vector3 point)
        {
            float share = dropOffCurve != null ? Mathf.Max(0f, dropOffCurve.Evaluate(Vector3.Distance(transform.position, point))) : 1f;
            m_velocity += force * share;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            m_velocity += (-m_offset * spring - m_velocity * damping) * dt;
            m_offset += m_velocity * dt;
            transform.localPosition = m_rest + m_offset;
        }
    }
}
