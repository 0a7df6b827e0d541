/*
 * Poses Mothra's bones by hand rather than letting the Animation component play. The constructor
 * stops and disables that component and records every transform under the visual by name, with its
 * rest local rotation. Sample picks one clip from the flight state and samples it at a single
 * time. It then overrides the root and body and, near the ground, the wing bones. Bank angle is
 * the only value carried between calls, and it is smoothed with Time.fixedDeltaTime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Mothra1961.Flight
{
    internal sealed class MothraAnimationDriver
    {
        private readonly GameObject visual;
        private readonly Animation animation;
        private readonly Dictionary<string, Quaternion> rest;
        private float bank;
        public readonly Dictionary<string, Transform> Bones;

        public MothraAnimationDriver(GameObject v)
        {
            visual = v;
            animation = v.GetComponent<Animation>();
            animation.Stop();
            animation.enabled = false;
            // ToDictionary throws if two transforms share a name, and the result includes the
            // visual's own transform. Sample later requires entries named Root and Body.
            Bones = v.GetComponentsInChildren<Transform>().ToDictionary(t => t.name);
            rest = Bones.ToDictionary(p => p.Key, p => p.Value.localRotation);
        }

        public Quaternion RestRotation(string name) { return rest[name]; }

        public void Sample(FlightState state, float age, float clock, float yawRate,
            float ground, float altitude, FlightSettings cfg)
        {
            string clip = state == FlightState.Placement || state == FlightState.Grounded
                ? "Idle"
                : state == FlightState.Takeoff ? "Takeoff"
                : state == FlightState.Landing ? "Landing"
                : state == FlightState.Attacking ? "Attack"
                : Mathf.Abs(yawRate) > 0.08f ? "AirTurn" : "Flight";
            var c = animation.GetClip(clip);
            // Idle, Flight and AirTurn wrap on the shared clock, so clock 5.5 on a 2-second clip
            // samples time 1.5. Takeoff, Landing and Attack play once from age and hold their last
            // frame.
            float time = clip == "Flight" || clip == "AirTurn" || clip == "Idle"
                ? clock % c.length
                : Mathf.Min(age, c.length);
            c.SampleAnimation(visual, time);

            var root = Bones["Root"];
            // Takeoff fades the root drop in between age 0.9 and 6.4, and Landing fades it out
            // between age 0.1 and 6.2. At takeoff age 3.65, InverseLerp gives 0.5 and SmoothStep
            // keeps 0.5, so the next step lowers y by 45 before clamping it to ±1.2.
            float blend = clip == "Flight" || clip == "AirTurn" || clip == "Attack" ? 1f
                : clip == "Takeoff" ? 1f * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.9f, 6.4f, age))
                : clip == "Landing" ? 1f * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.1f, 6.2f, age)))
                : 0f;
            root.localPosition = new Vector3(0f, Mathf.Clamp(root.localPosition.y - blend * 90f, -1.2f, 1.2f), 0f);
            root.localRotation = rest["Root"];

            // Aerial is 0 up to 13.75 above ground and 1 from 38.5 up. Body pitch, bank and wing
            // motion therefore all fade out as Mothra nears the ground.
            float aerial = Mathf.InverseLerp(13.75f, 38.5f, altitude - ground);
            float targetBank = Mathf.Clamp(-yawRate * Mathf.Rad2Deg / cfg.TurnSpeed * cfg.MaximumBank,
                -cfg.MaximumBank, cfg.MaximumBank) * aerial;
            // With fixedDeltaTime at 0.02, each call moves bank about 7.7% of the remaining way to
            // targetBank.
            bank = Mathf.Lerp(bank, targetBank, 1f - Mathf.Exp(-Time.fixedDeltaTime * 4f));

            var body = Bones["Body"];
            // DeltaAngle maps the sampled pitch into -180..180, so 350 becomes -10 before it is
            // scaled by aerial. The sampled yaw and roll of the body are dropped.
            float pitch = Mathf.DeltaAngle(0f,
                (Quaternion.Inverse(rest["Body"]) * body.localRotation).eulerAngles.x);
            body.localRotation = rest["Body"] * Quaternion.Euler(pitch * aerial, 0f, bank);

            if (aerial < 0.999f && clip != "Idle")
                foreach (var p in Bones)
                    if (p.Key.StartsWith("Wing.") || p.Key.StartsWith("Edge."))
                    {
                        p.Value.localRotation = Quaternion.Slerp(rest[p.Key], p.Value.localRotation, aerial);
                        if (p.Key.StartsWith("Wing.") && p.Key.EndsWith(".01"))
                            p.Value.rotation = Quaternion.AngleAxis(
                                (p.Key.Contains(".L.") ? -1f : 1f) * 10f * (1f - aerial), visual.transform.forward)
                                * p.Value.rotation;
                    }
        }
    }
}
