/*
 * Holds the tuning for the supersonic pass and its gale, lava and heatwave groups, read from a
 * BepInEx config file. Load binds each value with its default, description and allowed range. The
 * constants are fixed and are not read from the config. The field initialisers equal the config
 * defaults, so an instance made with new instead of Load carries the defaults.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Landfall.TABS;
using ShowaRodan1956.Rigging;

namespace ShowaRodan1956.Mvp
{
    public sealed class RodanSpecialSettings
    {
        public const float PulseMultiplier = 0.75f;
        public const int MinimumPulses = 6;
        public const int MaximumPulses = 8;
        public const float BasicHitReduction = 0.05f;
        public const float AdditionalCooldownScale = 0.5f;
        /// <summary>
        /// Equals the 22.5% named in the Cooldown description: the default 45 s gives 10.125 s
        /// before basic-hit refunds.
        /// </summary>
        public const float EffectiveCooldownScale = 0.225f;
        public bool SupersonicEnabled = true;
        public bool AwakeningEnabled = true;
        public float Cooldown = 45f;
        public float Radius = 52f;
        public float MaximumSpeed = 360f;
        public float Acceleration = 78f;
        public float Braking = 95f;
        public float MinimumPassSpeed = 130f;
        public float PulseInterval = 0.075f;
        public float KnockbackSpeed = 24f;
        public RodanGaleSettings Gale = new RodanGaleSettings();
        public RodanLavaSettings Lava = new RodanLavaSettings();
        public RodanHeatwaveSettings Heatwave = new RodanHeatwaveSettings();

        /// <summary>
        /// Bind writes an entry with its default when the file lacks it and otherwise returns the
        /// stored value. The two Enabled flags sit in their own sections, and every numeric value
        /// sits under Supersonic.
        /// </summary>
        public static RodanSpecialSettings Load(ConfigFile config)
        {
            return new RodanSpecialSettings
            {
                SupersonicEnabled = config.Bind("Supersonic", "Enabled", true,
                    "Allow automatic use of the supersonic pass.").Value,
                AwakeningEnabled = config.Bind("Awakening", "Enabled", true,
                    "Allow a 120-second window per trigger: first below 40% health and fourth released special. Overlapping windows extend, not stack.").Value,
                Cooldown = Number(config, "Cooldown", 45f, 1f, 300f,
                    "Nominal seconds after leaving the pass. Rodan uses 22.5% of this value before basic-hit refunds."),
                Radius = Number(config, "PressureRadius", 52f, 38f, 90f,
                    "Metres around the actual flight path."),
                MaximumSpeed = Number(config, "MaximumSpeed", 360f, 155f, 400f,
                    "Maximum requested speed in metres per second. Terrain can limit it."),
                Acceleration = Number(config, "Acceleration", 78f, 30f, 100f,
                    "Maximum forward acceleration request."),
                Braking = Number(config, "Braking", 95f, 35f, 120f,
                    "Maximum braking request during the exit."),
                PulseInterval = Number(config, "PulseInterval", 0.075f, 0.04f, 0.15f,
                    "Game seconds between pressure damage ticks."),
                KnockbackSpeed = Number(config, "KnockbackSpeed", 24f, 1f, 30f,
                    "Scale of the single pressure impulse."),
                Gale = RodanGaleSettings.Load(config),
                Lava = RodanLavaSettings.Load(config),
                Heatwave = RodanHeatwaveSettings.Load(config)
            };
        }

        static float Number(ConfigFile config, string key, float initial,
            float min, float max, string description)
        {
            // The range is attached through ConfigDescription, so BepInEx clamps out-of-range
            // entries. For example, 500 for MaximumSpeed comes back as 400.
            var range = new AcceptableValueRange<float>(min, max);
            float value = config.Bind("Supersonic", key, initial,
                new ConfigDescription(description, range)).Value;
            // NaN fails every range comparison and so can pass the clamp. This check sends NaN and
            // infinities back to the default.
            return float.IsNaN(value) || float.IsInfinity(value) ? initial : value;
        }
    }
}
