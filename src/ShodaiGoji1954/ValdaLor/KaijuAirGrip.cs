/*
 * Holds a unit in a kaiju's mouth, and can throw it or let it go. Catch saves every rigidbody's
 * physics settings and its pose relative to the contact point, then turns off flight behaviours.
 * Snap pins the bodies kinematically to the mouth bone in FixedUpdate and LateUpdate. Throw
 * releases them with a velocity, and 2.2 s later the component restores them and removes itself.
 * Restore runs at most once, and Drop or OnDestroy both end in it.
 */
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.AI.Components;
using UnityEngine;
namespace ShodaiGoji1954.ValdaLor;
[DisallowMultipleComponent]
public sealed class KaijuAirGrip : MonoBehaviour {
	Unit target; ShodaiCreature owner; Transform head; Vector3 mouthLocal; Quaternion followRotation;
	BodyState[] bodies; Behaviour[] flight; bool[] flightEnabled; bool originalMainKinematic;
	bool held, thrown, restored; float thrownFor;
	public bool IsHeld { get { return held; } } public bool IsThrown { get { return thrown; } }
	public void Catch(ShodaiCreature source, Transform mouthBone, Vector3 localMouth, Vector3 contact) {
		owner = source; target = GetComponent<Unit>(); head = mouthBone; mouthLocal = localMouth;
		// The unit's own flag would force the main rig kinematic, so the saved value is restored
		// later and the flag is kept false throughout.
		originalMainKinematic = target.data.setMainRigKinematic; target.data.setMainRigKinematic = false;
		// Poses are stored in the body's frame relative to the contact point, so Snap places the
		// contact point on the mouth and turns the unit with the head.
		Quaternion bodyRotation = target.data.mainRig.rotation; followRotation = Quaternion.Inverse(head.rotation) * bodyRotation; Quaternion outside = Quaternion.Inverse(bodyRotation);
		bodies = target.GetComponentsInChildren<Rigidbody>().Select(r => new BodyState { Body = r, Kinematic = r.isKinematic, Gravity = r.useGravity,
			Drag = r.drag, AngularDrag = r.angularDrag, Constraints = r.constraints,
			Position = outside * (r.position - contact), Rotation = outside * r.rotation }).ToArray();
		flight = target.GetComponentsInChildren<MonoBehaviour>(true).Where(b => b is Wings || b is Fly || b is BalloonBackPack).Cast<Behaviour>().ToArray();
		flightEnabled = flight.Select(b => b.enabled).ToArray();
		foreach (Behaviour b in flight) b.enabled = false;
		held = true; Snap();
	}
	void Snap() {
		if (!held || head == null || target == null) return;
		Vector3 mouth = head.TransformPoint(mouthLocal); Quaternion rotation = head.rotation * followRotation;
		target.data.setMainRigKinematic = false;
		foreach (BodyState state in bodies) if (state.Body != null) {
			state.Body.isKinematic = true; state.Body.useGravity = false;
			state.Body.position = mouth + rotation * state.Position; state.Body.rotation = rotation * state.Rotation;
		}
	}
	public void Throw(Vector3 velocity) {
		// Snaps first so that the release starts from the mouth's current pose.
		if (!held) return; Snap(); held = false; thrown = true; thrownFor = 0;
		foreach (BodyState state in bodies) if (state.Body != null) {
			Rigidbody body = state.Body; body.isKinematic = false; body.useGravity = true;
			body.constraints = RigidbodyConstraints.None; body.drag = 0.05f; body.angularDrag = 0.05f;
			body.velocity = velocity; body.angularVelocity = Vector3.up * 2.5f;
		}
	}
	public void Drop() { Restore(); Destroy(this); }
	void FixedUpdate() { if (held) {
        // The hold ends when the owner is gone or at zero health, or when the battle is over.
        if (owner == null || owner.Unit == null || owner.Unit.data.health <= 0 || !ShodaiCreature.Battle) { Drop(); return; }
        Snap();
    }
		if (thrown) { if (target != null) target.data.setMainRigKinematic = false; thrownFor += Time.fixedDeltaTime; if (thrownFor >= 2.2f) { Restore(); Destroy(this); } }
    }
	void LateUpdate() { if (held) Snap(); }
	void Update() { if ((held || thrown) && !ShodaiCreature.Battle) Drop(); }
	/// <summary>
	/// A living unit gets back its saved kinematic, gravity and constraint settings. A dead one is
	/// left non-kinematic, with gravity on and no constraints, so it falls freely. Drag and flight
	/// behaviours are restored in both cases.
	/// </summary>
	void Restore() { if (restored) return; restored = true; held = thrown = false;
        bool alive = target != null && target.data != null && !target.data.Dead && target.data.health > 0;
        if (target != null && target.data != null) target.data.setMainRigKinematic = alive && originalMainKinematic;
        if (bodies != null) foreach (BodyState state in bodies)
            if (state.Body != null) {
                state.Body.isKinematic = alive && state.Kinematic; state.Body.useGravity = !alive || state.Gravity;
                state.Body.drag = state.Drag; state.Body.angularDrag = state.AngularDrag;
                state.Body.constraints = alive ? state.Constraints : RigidbodyConstraints.None;
            }
        if (flight != null)
            for (int i = 0; i < flight.Length; i++)
                if (flight[i] != null) flight[i].enabled = flightEnabled[i];
    }
    void OnDestroy() { Restore(); } sealed class BodyState { public Rigidbody Body; public bool Kinematic, Gravity; public float Drag, AngularDrag; public RigidbodyConstraints Constraints; public Vector3 Position; public Quaternion Rotation; }
}
