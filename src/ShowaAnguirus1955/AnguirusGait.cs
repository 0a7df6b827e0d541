/*
 * Loads cumulative travel curves for the walk, run and two turn clips from a binary asset, and
 * converts between clip time and distance travelled. Load checks the "ANGGAIT1" header and reads
 * the sample rate. The private constructor then reads four curves in a fixed order, and Load
 * checks that the stream ends. Each Curve rejects data whose sample count does not match its
 * clip's duration, or whose values do not rise steadily from 0 to a positive total.
 */
using System;
using System.IO;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace ShowaAnguirus1955
{
    internal sealed class AnguirusGait
    {
        internal sealed class Curve
        {
            internal readonly AnguirusClip Clip;
            /// <summary>
            /// Cumulative distance at evenly spaced times; samples[0] is 0 and the last sample is
            /// the total travel.
            /// </summary>
            private readonly float[] samples;
            internal float Travel { get { return samples[samples.Length - 1]; } }
            /// <summary>
            /// Average speed over the clip; for example, a travel of 3 over 1.5 s gives 2.
            /// </summary>
            internal float Rate { get { return Travel / Clip.Duration; } }

            internal Curve(BinaryReader reader, int sampleRate, AnguirusClip clip)
            {
                Clip = clip;
                int count = AssetReader.Count(reader, 2, 720);
                // count − 1 intervals at sampleRate must span the clip's duration to within 1 ms.
                // At 30 samples per second, a 1 s clip needs 31 samples.
                if (Mathf.Abs((count - 1f) / sampleRate - clip.Duration) > .001f)
                    throw new InvalidDataException("Gait curve duration differs from " + clip.Name);
                samples = new float[count];
                for (int index = 0; index < count; ++index)
                {
                    float value = reader.ReadSingle();
                    // Each value must be finite and no smaller than the one before it. TimeAt's
                    // binary search depends on this ordering.
                    if (float.IsNaN(value) || float.IsInfinity(value) || value < (index == 0 ? 0f : samples[index - 1]))
                        throw new InvalidDataException("Non-monotone gait curve for " + clip.Name);
                    samples[index] = value;
                }
                // A zero start and a positive total keep At(0) at 0 and keep Rate above zero.
                if (samples[0] != 0f || Travel <= 0f)
                    throw new InvalidDataException("Invalid gait curve endpoints for " + clip.Name);
            }

            internal float At(float seconds)
            {
                // Time is clamped to the clip, so At never extrapolates. Example: 5 samples,
                // duration 2 and seconds 1.25 give frame 2.5, which lies halfway between
                // samples[2] and samples[3].
                float frame = Mathf.Clamp01(seconds / Clip.Duration) * (samples.Length - 1);
                // Capping first at Length − 2 keeps first + 1 in range when frame lands on the
                // last sample: frame 4 gives first 3 and a fraction of 1.
                int first = Mathf.Min((int)frame, samples.Length - 2);
                return Mathf.LerpUnclamped(samples[first], samples[first + 1], frame - first);
            }

            internal float TimeAt(float distance)
            {
                // BinarySearch returns the index of a matching sample, or the complement of the
                // index of the first larger sample.
                int exact = Array.BinarySearch(samples, distance);
                if (exact >= 0) return Clip.Duration * exact / (samples.Length - 1);
                // Clamping the insertion point, together with InverseLerp's clamped fraction,
                // keeps the result within 0…Duration for distances outside the curve. Example:
                // samples 0, 1, 3 and distance 2 give above 2, fraction 0.5, and a time of
                // Duration × 1.5 / 2.
                int above = Mathf.Clamp(~exact, 1, samples.Length - 1);
                float fraction = Mathf.InverseLerp(samples[above - 1], samples[above], distance);
                return Clip.Duration * (above - 1 + fraction) / (samples.Length - 1);
            }
        }

        internal readonly Curve Walk, Run, TurnLeft, TurnRight;

        /// <summary>
        /// The file holds a header, one sample rate from 1 to 120, then four curves. Each curve is
        /// a count from 2 to 720 followed by that many floats.
        /// </summary>
        internal static AnguirusGait Load(string path, AnguirusAnimationBank animation)
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
            {
                AssetReader.Header(reader, "ANGGAIT1");
                int sampleRate = AssetReader.Count(reader, 1, 120);
                AnguirusGait gait = new AnguirusGait(reader, sampleRate, animation);
                AssetReader.End(reader);
                return gait;
            }
        }

        /// <summary>
        /// Curves are read one after another from the stream, so this order must match the file:
        /// Walk, Run, Turn_L, Turn_R.
        /// </summary>
        private AnguirusGait(BinaryReader reader, int sampleRate, AnguirusAnimationBank animation)
        {
            Walk = new Curve(reader, sampleRate, animation.Clip("Walk"));
            Run = new Curve(reader, sampleRate, animation.Clip("Run"));
            TurnLeft = new Curve(reader, sampleRate, animation.Clip("Turn_L"));
            TurnRight = new Curve(reader, sampleRate, animation.Clip("Turn_R"));
        }

    }
}
