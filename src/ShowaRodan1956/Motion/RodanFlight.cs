/*
 * Holds a flight order that other motion code fills and reads, and layers a whole-body flight pose
 * onto an already animated rig. RodanFlightOrder is a mutable record whose setters switch optional
 * envelopes on and whose Clear switches them off again. RodanFlightPosture works each frame in two
 * calls. Begin blends toward the requested pose, pitches torso, neck, legs and tail, then applies
 * the attack pose. Finish takes the body pitch back out of the wing bones and shifts the root so
 * the body centre stays where Begin found it, using the pivot and active flag that Begin stored,
 * so Begin must come first.
 */
namespace ShowaRodan1956.Motion {
using System;
using System.Collections.Generic;
using Rigging;
using UnityEngine;

public sealed class RodanFlightOrder {
	public bool Active, Glide;
	public Vector3 Waypoint;
	public float Speed=75, Altitude, MinimumRootAltitude=55, MaximumBank=35, MaximumYawRate=20, TurnDirection;
	public bool HasSpeedEnvelope { get; private set; }
	public float SpeedCeiling { get; private set; }
	public float Acceleration { get; private set; }
	public float Braking { get; private set; }
	internal bool GroundAim { get; private set; }
	internal float PoweredAirMinimum { get; private set; }
	internal float TakeoffSpeed { get; private set; }
	internal float TakeoffAltitude { get; private set; }
	internal bool DiveEnvelope { get; private set; }
	internal float DiveAcceleration { get; private set; }
	internal float DiveDescent { get; private set; }
	internal float DivePose { get; private set; }
	internal void SetSpeedEnvelope(float speedCeiling, float acceleration, float braking) {
		HasSpeedEnvelope = true;
		SpeedCeiling = speedCeiling;
		Acceleration = acceleration;
		Braking = braking;
	}
	internal void FaceOnGround(Vector3 waypoint) {
		Active = GroundAim = true;
		Waypoint = waypoint;
	}
	internal void AllowPoweredAirSpeed(float minimum) { PoweredAirMinimum = minimum; }
	internal void SetTakeoffGuide(float speed, float altitude) { TakeoffSpeed = speed; TakeoffAltitude = altitude; }
	internal void SetDiveEnvelope(float verticalAcceleration, float descent, float pose) {
		DiveEnvelope = true; DiveAcceleration = verticalAcceleration; DiveDescent = descent; DivePose = pose;
	}
	/// <summary>
	/// Only the switches, PoweredAirMinimum, TakeoffSpeed and DivePose are reset. Waypoint, Speed,
	/// Altitude, the bank, yaw and root-altitude limits, TurnDirection and the other envelope
	/// values keep their last contents until written again.
	/// </summary>
	public void Clear() {
		Active = GroundAim = Glide = false;
		HasSpeedEnvelope = false;
		PoweredAirMinimum = TakeoffSpeed = 0;
		DiveEnvelope = false; DivePose = 0;
	}
}
/// One flight pose layer for the entire body.
public sealed class RodanFlightPosture {
	readonly RodanLoadedRig rig; readonly Quaternion[] restWorld; readonly Dictionary<string,int> ids;
	readonly int root, pelvis, spine, chest, neck1, neck2, neck3, head, tail1, tail2;
	readonly int[] wings; float requested, pathPitch, tailBlend, diveRequested, diveBlend;
	Vector3 pivot; bool active;
	public float Blend { get; private set; }
	public float BodyPitch { get; private set; }
	public float HeadPitch { get; private set; }
	public float WingAxisCorrection { get; private set; }
	public RodanAttackPose Attack { get; private set; }
	/// <summary>
	/// Each fixed bone is resolved by name once, and a rig missing one of these names makes the
	/// dictionary lookup throw here. Wing bones are gathered by their Wing, Membrane_ and
	/// WristClaw_ prefixes for use in Finish.
	/// </summary>
	public RodanFlightPosture(RodanLoadedRig asset, Quaternion[] worldRest, Dictionary<string,int> index) {
		rig=asset; restWorld=worldRest; ids=index;
		root=ids["Root"]; pelvis=ids["Pelvis"]; spine=ids["Spine_01"]; chest=ids["Chest"];
		neck1=ids["Neck_01"]; neck2=ids["Neck_02"]; neck3=ids["Neck_03"]; head=ids["Head"];
		tail1=ids["Tail_01"]; tail2=ids["Tail_02"];
		var bones=new List<int>();
		for(int i=0;i<rig.BoneNames.Length;i++){string n=rig.BoneNames[i];
			if(n.StartsWith("Wing",StringComparison.Ordinal)||n.StartsWith("Membrane_",StringComparison.Ordinal)||n.StartsWith("WristClaw_",StringComparison.Ordinal))bones.Add(i);}
		wings=bones.ToArray(); Attack=new RodanAttackPose(rig,restWorld,ids);
	}
	/// <summary>
	/// Path pitch is clamped to -48..30 degrees, and negative values drive the dive terms in Begin.
	/// </summary>
	public void SetTarget(float amount,float flightPathPitch){requested=Mathf.Clamp01(amount);pathPitch=Mathf.Clamp(flightPathPitch,-48,30);}
	internal void SetDivePose(float amount){diveRequested=Mathf.Clamp01(amount);}
	Quaternion Frame=>rig.Bones[root].rotation*Quaternion.Inverse(restWorld[root]);
	Vector3 Centre=>Vector3.Lerp(rig.Bones[pelvis].position,rig.Bones[chest].position,.55f);
	/// <summary>
	/// Gives the angle of the pelvis-to-first-neck line, tilted from the root frame's up axis
	/// toward its forward axis: 0 when upright, 90 when level.
	/// </summary>
	float TorsoPitch(){Vector3 neck=Quaternion.Inverse(Frame)*(rig.Bones[neck1].position-rig.Bones[pelvis].position);return Mathf.Atan2(neck.z,neck.y)*Mathf.Rad2Deg;}
	/// <summary>
	/// Gives the pitch of the head's rest forward direction in the root frame, positive when it
	/// points below forward.
	/// </summary>
	float MuzzlePitch(){Vector3 d=rig.Bones[head].rotation*(Quaternion.Inverse(restWorld[head])*Vector3.forward);Vector3 local=Quaternion.Inverse(Frame)*d;return Mathf.Atan2(-local.y,local.z)*Mathf.Rad2Deg;}
	/// <summary>
	/// Conjugating by the bone's world rest rotation turns a turn about the rest-space right axis
	/// into the bone's local space, so every bone pitches about the same shared axis.
	/// </summary>
	void Pitch(int id,float angle){var delta=Quaternion.Inverse(restWorld[id])*Quaternion.AngleAxis(angle,Vector3.right)*restWorld[id];rig.Bones[id].localRotation=(rig.Bones[id].localRotation*delta).normalized;}
	public void Begin(float dt,float speed) {
		// Blend changes by at most 0.35 per second, so a full switch takes about 2.9 s. The dive
		// blend needs about 0.44 s, the tail trails Blend with a 0.6 s exponential lag, and a
		// negative dt counts as zero.
		Blend=Mathf.MoveTowards(Blend,requested,Mathf.Max(0,dt)*.35f);
		diveBlend=Mathf.MoveTowards(diveBlend,diveRequested,Mathf.Max(0,dt)*2.25f);
		tailBlend=Mathf.Lerp(tailBlend,Blend,1-Mathf.Exp(-Mathf.Max(0,dt)/.6f));
		active=Blend>1e-5f;WingAxisCorrection=0;
		if(!active){BodyPitch=TorsoPitch();HeadPitch=MuzzlePitch();return;}
		pivot=Centre;
		float currentBody=TorsoPitch(),currentHead=MuzzlePitch();
		// For example, at speed 65 the cruise body pitch is 68+6*0.5=71, and with a full dive at
		// path pitch -30 it becomes 71+8+19.5=98.5 degrees.
		float cruiseBody=68+6*Mathf.Clamp01((speed-35)/60);
		float diveBody=cruiseBody+diveBlend*(8+Mathf.Clamp(-pathPitch*.65f,0,23));
		float body=Mathf.Lerp(currentBody,diveBody,Blend);
		// The pelvis correction is measured after spine and chest are pitched, so it absorbs their
		// effect and the torso lands on the target angle.
		Pitch(spine,3*Blend);Pitch(chest,2*Blend);Pitch(pelvis,Mathf.DeltaAngle(TorsoPitch(),body));
		// At path pitch -30, cruiseHead is 2+10=12 because -16.5 clamps to -10, and diveHead is
		// 27.3+3=30.3.
		float cruiseHead=2-Mathf.Clamp(pathPitch*.55f,-10,18);
		float diveHead=Mathf.Clamp(-pathPitch*.91f+3,-8,40);
		float headTarget=Mathf.Lerp(cruiseHead,diveHead,diveBlend);
		float totalHead=Mathf.Lerp(currentHead,headTarget,Blend);
		float headDelta=Mathf.DeltaAngle(MuzzlePitch(),totalHead);
		// The head correction is split 25, 30, 25 and 20 percent over three neck bones and the
		// head, which adds up to the full delta.
		Pitch(neck1,headDelta*.25f);Pitch(neck2,headDelta*.30f);Pitch(neck3,headDelta*.25f);Pitch(head,headDelta*.20f);
		foreach(string side in new[]{"L","R"}){
			Pitch(ids["Thigh."+side],8*Blend);Pitch(ids["Shin."+side],40*Blend);Pitch(ids["Foot."+side],36*Blend);
			for(int d=1;d<=3;d++)Pitch(ids["Toe_"+d.ToString("D2")+"."+side],8*Blend);
		}
		Pitch(tail1,-20*tailBlend);Pitch(tail2,-8*tailBlend);
		Attack.Apply();
	}
	/// Removes the body pitch from the wing bones again and keeps the body centre in place.
	public void Finish() {
		if(!active)return;
		// The chest's up axis in the root frame gives the body pitch, scaled by Blend, that is
		// removed from the wings.
		var bodyUp=Quaternion.Inverse(Frame)*(rig.Bones[chest].rotation*(Quaternion.Inverse(restWorld[chest])*Vector3.up));
		float body=Mathf.Atan2(bodyUp.z,bodyUp.y)*Mathf.Rad2Deg*Blend;
		var inverse=Quaternion.AngleAxis(-body,Vector3.right);var forward=Quaternion.Inverse(inverse);
		foreach(int id in wings){
			var rest=restWorld[id];var inv=Quaternion.Inverse(rest);
			// Each wing's authored offset from its local rest is moved into world-rest space,
			// conjugated by the inverse body pitch and written back as a local rotation.
			var authoredDelta=Quaternion.Inverse(rig.Rest[id].rotation)*rig.Bones[id].localRotation;
			var worldDelta=rest*authoredDelta*inv;
			// Flight pitch belongs to the thorax/neck, not the wing membrane basis.
			rig.Bones[id].localRotation=(rig.Rest[id].rotation*inv*(inverse*worldDelta*forward)*rest).normalized;
		}
		WingAxisCorrection=body;
		// The root is moved by however far the body centre drifted since Begin, converted into the
		// parent's space when there is a parent.
		var delta=pivot-Centre;var parent=rig.Bones[root].parent;rig.Bones[root].localPosition+=parent==null?delta:parent.InverseTransformVector(delta);
		BodyPitch=TorsoPitch();HeadPitch=MuzzlePitch();
	}
}
}
