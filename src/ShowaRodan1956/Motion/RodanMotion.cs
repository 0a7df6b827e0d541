/*
 * Holds a baked clip as flat per-frame bone arrays and samples a pose by interpolating the two
 * frames around a time, wrapping looped clips and clamping the others.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace ShowaRodan1956.Motion {

public sealed class RodanClip {
	public string Name; public float Duration, ReferenceSpeed; public bool Loop;
	public int Frames;
	internal Vector3[] Positions; internal Quaternion[] Rotations;
	internal void Sample(float time, int bones, Vector3[] p, Quaternion[] q) {
		float at = Loop ? Mathf.Repeat(time, Duration) : Mathf.Clamp(time, 0, Duration);
		// Duration 2 with 5 frames at time 1 gives frame 2.0, so a is 2, b is 3 and the weight is
		// 0.
		float frame = at / Duration * (Frames - 1);
		int a = Mathf.Clamp((int)frame, 0, Frames - 1), b = Mathf.Min(a + 1, Frames - 1);
		float amount = frame - a;
		for (int i = 0; i < bones; i++) {
			p[i] = Vector3.LerpUnclamped(Positions[a * bones + i], Positions[b * bones + i], amount);
			q[i] = Quaternion.SlerpUnclamped(Rotations[a * bones + i], Rotations[b * bones + i], amount);
		}
	}
}
}
