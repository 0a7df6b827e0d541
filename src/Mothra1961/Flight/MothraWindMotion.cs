/*
 * Layers a procedural wing-beat pose onto the moth rig each frame while the wind effect is active,
 * and fades it out afterward. The constructor looks up bones by name through the flight
 * controller: four wing sets, each with three wing bones, three edge bones and their rest
 * rotations, plus nine abdomen bones. Apply samples MothraWindBeat at the last active age and bobs
 * the root. It tilts the thorax, head and abdomen on top of their current local rotations. It then
 * slerps each wing and edge bone toward a target built from its rest rotation.
 */
using BepInEx;
using HarmonyLib;
using Pathfinding;
using Landfall.TABS;
using Landfall.TABS.GameState;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine.Networking;
using TFBGames;
using UnityEngine;
using UnityEngine.Audio;
using Object = UnityEngine.Object;

namespace Mothra1961.Flight {
    public sealed class MothraWindMotion {
        public float Blend { get { return blend; } }
        public float CurrentAngle { get; private set; }

        private readonly Transform[,] wings = new Transform[4, 3], edges = new Transform[4, 3];
        private readonly Quaternion[,] wingRest = new Quaternion[4, 3], edgeRest = new Quaternion[4, 3];
        private readonly Transform[] abdomen = new Transform[9];
        private readonly MothraFlightController flight;
        private float blend, lastAge;

        public MothraWindMotion(MothraFlightController controller) {
            flight = controller;
            int set = 0;
            // Sets are numbered in loop order: 0 fore L, 1 fore R, 2 hind L, 3 hind R; bone names
            // look like Wing.fore.L.01.
            foreach (string side in new[] { "fore", "hind" }) foreach (string body in new[] { "L", "R" }) {
                for (int position = 0; position < 3; position++) {
                    string suffix = side + "." + body + "." + (position + 1).ToString("00");
                    wings[set, position] = flight.Bone("Wing." + suffix);
                    edges[set, position] = flight.Bone("Edge." + suffix);
                    wingRest[set, position] = flight.RestRotation("Wing." + suffix);
                    edgeRest[set, position] = flight.RestRotation("Edge." + suffix);
                }
                set++;
            }
            for (int i = 0; i < 9; i++)
                abdomen[i] = flight.Bone("Abdomen." + (i + 1).ToString("00"));
        }

        public void Apply(bool active, float age, float dt) {
            // The pose takes 0.65 s to reach full strength and 0.70 s to fade. lastAge stays
            // frozen while the pose fades, so it holds its last beat.
            blend = Mathf.MoveTowards(blend, active ? 1f : 0f, dt / (active ? .65f : .70f));
            if (active) lastAge = age;
            if (blend <= 0f) return;
            WindBeatSample beat = MothraWindBeat.Sample(lastAge);
            float wingAngle = beat.Angle;
            float terrainHeight = Mathf.Max(0f, flight.Body.position.y - flight.GroundHeight);
            // Near the ground the downstroke is limited to -asin((height + 2) / 70), capped at -16
            // degrees. At height 0 that is about -1.6 degrees; from about 17.3 units up, the full
            // -16 is allowed.
            float minimumTerrainAngle = -Mathf.Min(16f,
                Mathf.Asin(Mathf.Clamp01((terrainHeight + 2f) / 70f)) * Mathf.Rad2Deg);
            wingAngle = Mathf.Max(wingAngle, minimumTerrainAngle);
            CurrentAngle = wingAngle;
            Transform root = flight.Bone("Root");
            float phase = beat.Phase * Mathf.PI * 2f;
            root.localPosition += Vector3.up * (Mathf.Sin(phase - .4f) * .55f +
                beat.DownPower * .35f) * blend * beat.Envelope;
            Transform thorax = flight.Bone("Thorax");
            thorax.localRotation *= Quaternion.Euler((-2.4f * beat.DownPower +
                1f * Mathf.Sin(phase - .4f)) * blend, 0f, 0f);
            thorax.localScale = Vector3.Scale(thorax.localScale,
                new Vector3(1f + .012f * beat.Envelope * blend, 1f,
                1f + .016f * Mathf.Sin(phase - .3f) * blend));
            Transform head = flight.Bone("Head");
            head.localRotation *= Quaternion.Euler((1.5f * beat.DownPower -
                1f * Mathf.Sin(phase - .6f)) * blend, 0f, 0f);
            for (int i = 0; i < 9; i++) {
                abdomen[i].localRotation *= Quaternion.Euler((.5f + i * .14f) *
                    Mathf.Sin(phase - i * .23f - .65f) * blend, 0f,
                    .30f * Mathf.Sin(phase - i * .2f) * blend);
            }
            Vector3 spanwise = flight.transform.forward;
            for (int set = 0; set < 4; set++) {
                // Even sets are the left wings, so side mirrors every rotation between left and
                // right.
                float side = set % 2 == 0 ? -1f : 1f;
                for (int i = 0; i < 3; i++) {
                    // Segment 0 follows the clamped angle. Outer segments take 0.3 of the
                    // difference between the beat sampled 0.065 s per step earlier and the current
                    // beat, plus a ripple, so the tips trail the root. Hind roots sit 1.2 degrees
                    // lower.
                    float priorAge = Mathf.Max(0f, lastAge - i * .065f);
                    float supportAngle = MothraWindBeat.Sample(priorAge).Angle;
                    float armAngle = i == 0
                        ? wingAngle
                        : (supportAngle - beat.Angle) * .30f +
                          (1.5f + i * .6f) * Mathf.Sin(phase - i * .55f);
                    if (set >= 2 && i == 0) armAngle -= 1.2f;
                    // The target is the rest rotation placed under the parent's current world
                    // rotation and turned about the body's forward axis. Slerping by blend eases
                    // it in and out.
                    Quaternion arm = Quaternion.AngleAxis(side * armAngle, spanwise) *
                        (wings[set, i].parent.rotation * wingRest[set, i]);
                    wings[set, i].rotation = Quaternion.Slerp(
                        wings[set, i].rotation, arm, blend);
                    // Edge flex grows toward the tip, adding 2 + i degrees per unit of DownPower
                    // during the downstroke.
                    float edgeAngle = side * (2.2f * Mathf.Sin(
                        phase - i * .45f - .8f) + beat.DownPower * (2 + i));
                    Quaternion edge = Quaternion.AngleAxis(edgeAngle, spanwise) *
                        (edges[set, i].parent.rotation * edgeRest[set, i]);
                    edges[set, i].rotation = Quaternion.Slerp(
                        edges[set, i].rotation, edge, blend);
                }
            }
        }
    }
}
