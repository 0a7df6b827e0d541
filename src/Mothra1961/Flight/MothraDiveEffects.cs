/*
 * Plays the effects of a dive hitting something: a thin ring mesh that widens and fades over 0.65
 * s, a burst of dust particles near the ground, and pushes on nearby screen shakes scaled by
 * distance and speed. A static list of live instances lets every instance share one dust particle
 * budget. Push gives a struck unit's rigidbodies an instant velocity change sized by its mass and
 * height. Collisions are forwarded to MothraCombat only while it is in a dive skill. Awake must
 * run before Impact or Update, since it builds the ring, mesh and particle system they use.
 */
using System.Reflection;
using Landfall.TABS;
using UnityEngine;

namespace Mothra1961.Flight
{
    // An air-gun burst: a quick pressure ring and spray at the hit point.
    public sealed class MothraDiveEffects : MonoBehaviour
    {
        /// <summary>
        /// Looked up once by reflection; Impact skips every shake when the field is missing, or any
        /// shake whose curve value is null.
        /// </summary>
        static readonly FieldInfo curveField = typeof(ScreenShake).GetField("dropOffCurve", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
        /// <summary>
        /// Every live instance, added in Awake and removed in OnDestroy, so Impact can total
        /// particles across all of them.
        /// </summary>
        static readonly System.Collections.Generic.List<MothraDiveEffects> all = new System.Collections.Generic.List<MothraDiveEffects>();
        /// <summary>
        /// Ring vertices form 65 columns of 2 rows (130 entries), refilled every frame. A life
        /// value of -1 means the ring is idle.
        /// </summary>
        Mesh mesh; GameObject ring; ParticleSystem dust; readonly Vector3[] vertices = new Vector3[65 * 2]; readonly Color[] colors=new Color[130]; float life = -1f; Vector3 hit, forward;
        void Awake()
        {
            all.Add(this);
            ring = new GameObject("Mothra pooled dive air impact"); ring.AddComponent<MeshFilter>().sharedMesh = mesh = new Mesh(); mesh.MarkDynamic(); var mr = ring.AddComponent<MeshRenderer>(); mr.sharedMaterial = MothraWindAssets.Haze; mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; mr.receiveShadows = false;

            var uv = new Vector2[130]; var tris = new int[64*6];
            // Vertex k = i*2 + j. Each of the 64 columns adds a quad, which is two triangles
            // joining it to the next column. Column 64 lies on the same angle as column 0 but
            // carries u = 1, so the strip closes without bending the texture back.
            for (int i = 0; i <= 64; i++) { for (int j = 0; j < 2; j++) { int k = i * 2 + j; uv[k] = new Vector2(i / 64f, j == 0 ? .3f : .7f); if(i<64&&j==0){int t=i*6;tris[t]=k;tris[t+1]=k+2;tris[t+2]=k+1;tris[t+3]=k+1;tris[t+4]=k+2;tris[t+5]=k+3;} } }
            // The mesh takes copies of the arrays here, so Update must assign them again after
            // editing. The ring stays hidden until Impact.
            mesh.vertices = vertices; mesh.uv = uv; mesh.colors = colors; mesh.triangles = tris; ring.SetActive(false);

            // Emission and shape are off, so particles appear only through Emit calls in Impact.
            // World simulation space leaves them where they were emitted when this object moves.
            var go = new GameObject("Mothra dive ground impact dust"); go.transform.SetParent(transform, false); dust = go.AddComponent<ParticleSystem>(); dust.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); var m = dust.main; m.playOnAwake = false; m.loop = true; m.simulationSpace = ParticleSystemSimulationSpace.World; m.maxParticles = 64; m.startSpeed = 0; m.gravityModifier = .15f; var em = dust.emission; em.enabled = false; var sh = dust.shape; sh.enabled = false; var cg = dust.colorOverLifetime; cg.enabled = true; 
            // Alpha drops from 1 to 0.6 by 40% of a particle's lifetime, then to 0.
            Gradient gradient = new Gradient(); gradient.SetKeys(new[]{new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1)}, new[]{new GradientAlphaKey(1, 0), new GradientAlphaKey(.6f, .4f), new GradientAlphaKey(0, 1)}); cg.color = gradient; 
            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = MothraWindAssets.Dust; dust.Play();
        }
        public int Bursts { get; private set; } public int ShakeCalls { get; private set; } public float LastKick { get; private set; }
        public void Impact(Vector3 p, Vector3 heading, float ground, float speed)
        {
            // A heading shorter than 0.1 falls back to this object's forward. Resetting life
            // restarts the ring animation even if one is already running.
            Bursts++; hit = p; forward = heading.sqrMagnitude > .01f ? heading.normalized : transform.forward; life = 0f; ring.SetActive(true); ring.transform.SetPositionAndRotation(p, Quaternion.LookRotation(forward, Vector3.up));
            int total=0; foreach(var d in all) if(d != null && d.dust != null) total += d.dust.particleCount;
            // The budget is shared across all instances. With 230 live particles it is min(40, 26)
            // = 26, and at 256 or more no dust is emitted.
            int budget = Mathf.Min(40, Mathf.Max(0, 256 - total));
            // Dust appears only when the hit is less than 26 above the ground. Each particle is
            // turned by a fixed angle step and sits 0.4 above the ground at radius i%4. Speeds
            // cycle with i, and every particle drifts 8 along the flattened heading.
            if (p.y - ground < 26f) for (int i = 0; i < budget; i++) { float a=i*2.399963f; Vector3 r=new Vector3(Mathf.Cos(a),0,Mathf.Sin(a)); dust.Emit(new ParticleSystem.EmitParams{position=new Vector3(p.x,ground+.4f,p.z)+r*(i%4),velocity=r*(8+i%11)+Vector3.up*(3+i%7)+Vector3.ProjectOnPlane(forward,Vector3.up)*8,startLifetime=1.1f+(i%7)*.11f,startSize=4+i%9,startColor=new Color(.49f,.44f,.35f,.38f)},1); }

            foreach (var shake in FindObjectsOfType<ScreenShake>())
            {
                if (!shake.enabled || shake.transform.parent == null || curveField==null || curveField.GetValue(shake)==null) continue;
                float distance = Vector3.Distance(shake.transform.position, p);
                // For example, at distance 225 and speed 55: (1 - 0.5) * Lerp(0.25, 0.8, 0.5) =
                // 0.2625. Beyond 450 the amount is 0, so the shake is skipped and not counted.
                float amount = Mathf.Clamp01(1f - distance / 450f) * Mathf.Lerp(.25f, .8f, Mathf.Clamp01(speed / 110f));
                if(amount>0f){shake.AddForce(-forward*amount,p);ShakeCalls++;}
            }
        }
        void Update()
        {
            // The ring lives 0.65 s, then hides and returns to idle.
            if (life < 0f) return; life += Time.deltaTime; if (life >= .65f) { life=-1; ring.SetActive(false); return; }
            // The radius grows 90 per second from 3. The fade follows a half sine that peaks at
            // 0.24 midway, e.g. life 0.325 gives radius 32.25 and alpha 0.24.
            float rr = 3f + life * 90f, fade = Mathf.Sin(Mathf.Clamp01(life / .65f) * Mathf.PI) * .24f;
            for (int i = 0; i <= 64; i++) {
                float a=i*Mathf.PI*2/64f; 
                // The inner and outer rows sit ±(2 + 5*life) from the radius. Z adds a ±0.5 wobble
                // with three waves around the ring.
                for(int j=0;j<2;j++){ int k=i*2+j; float rr2 = rr+(j==0?-1:1)*(2+life*5); vertices[k]=new Vector3(Mathf.Cos(a)*rr2,Mathf.Sin(a)*rr2,Mathf.Sin(a*3+life*8)*.5f); colors[k]=new Color(.85f,.94f,1f,fade); }
            }
            // Bounds are recomputed because the ring keeps growing; stale bounds would cull it at
            // its starting size.
            mesh.vertices=vertices;mesh.colors=colors;mesh.RecalculateBounds();
        }
        public void Push(Unit victim, Vector3 direction, float speed)
        {
            MothraUnitInfo info = MothraRoster.Info(victim);
            // Bodies at or above the tree mass get 0. For example, one eighth of the tree mass
            // gives 1 - 0.125^0.35 ≈ 0.52.
            float area = Mathf.Clamp01(1f - Mathf.Pow(info.Mass / Mathf.Max(1f, MothraReferences.TreeMass), .35f));
            // Reaches 0 at twice the samurai height, so only shorter units gain from this term.
            float small = Mathf.Clamp01(1f - info.Height / (MothraReferences.SamuraiHeight * 2f));
            float scale = area * .65f + small * .35f;
            // For example, scale 0.5 at speed 50 gives Lerp(2.5, 42, 0.5) * Lerp(0.6, 1, 0.5) =
            // 22.25 * 0.8 = 17.8.
            float kick = Mathf.Lerp(2.5f,42f,scale)*Mathf.Lerp(.6f,1f,Mathf.Clamp01(speed/100f)); LastKick = kick;
            // If the direction is vertical, normalizing yields a zero vector, and only the upward
            // part of the force remains.
            Vector3 flat = Vector3.ProjectOnPlane(direction, Vector3.up).normalized;
            Vector3 f = flat * kick + Vector3.up * Mathf.Lerp(.5f,16f,scale);
            // VelocityChange ignores mass, so every non-kinematic body part gets the same velocity
            // change.
            foreach (Rigidbody b in info.Bodies) if (b != null && !b.isKinematic) b.AddForce(f, ForceMode.VelocityChange);
            Rigidbody main = victim.data.mainRig;
            // The torque spins the main body about the horizontal axis square to the push, capped
            // at 1.8.
            if (main != null && !main.isKinematic) main.AddTorque(Vector3.Cross(Vector3.up, flat) * Mathf.Min(1.8f,scale*2f), ForceMode.VelocityChange);
        }
        void OnCollisionEnter(Collision c) { ReportCollision(c); }
        public void ReportCollision(Collision c)
        {
            MothraCombat combat = GetComponent<MothraCombat>();
            // Contacts count only during DiveStrike or DiveAlign.
            if (combat == null || (combat.Skill != MothraSkill.DiveStrike && combat.Skill != MothraSkill.DiveAlign)) return;
            Unit unit = c.collider.GetComponentInParent<Unit>();
            // The point comes from the first contact, or else from the collider's point closest to
            // this transform.
            Vector3 point = c.contactCount>0?c.GetContact(0).point:c.collider.ClosestPoint(transform.position);
            // Some units' collider hierarchy differs; fall back to the other side of contact.
            if (unit == null || unit == combat.Flight.Owner)
            {
                if (c.contactCount > 0)
                {
                    ContactPoint cp = c.GetContact(0);
                    Unit a = cp.thisCollider != null ? cp.thisCollider.GetComponentInParent<Unit>() : null;
                    Unit other = cp.otherCollider != null ? cp.otherCollider.GetComponentInParent<Unit>() : null;
                    // Prefers the unit on this side of the contact unless it is the owner,
                    // otherwise takes the other side's unit.
                    unit = a != combat.Flight.Owner ? a : other;
                }
            }
            if (unit != null) combat.DiveContact(unit, point);
        }
        void OnDisable()
        {
            if(ring) ring.SetActive(false);
            // Hides the ring and clears live dust so nothing lingers while the component is
            // disabled.
            if(dust) dust.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
        void OnDestroy()
        {
            // The ring and mesh were created in Awake without a parent, so they are destroyed here
            // by hand.
            all.Remove(this);
            if (ring) Destroy(ring); if (mesh) Destroy(mesh);
        }
    }
}
