/*
 * Loads the gale attack's settings from the "Gale" section of a BepInEx config file. Timing, tick,
 * range and damage values are fixed constants, while the toggles, cooldown and cone angle are
 * bound on each Load into a new instance. Numeric entries go through Number, which attaches a
 * min–max range to the entry and falls back to the default if the stored value is NaN or infinite.
 */
using System;
using BepInEx.Configuration;

namespace ShowaRodan1956.Mvp
{
    public sealed class RodanGaleSettings
    {
        public const float Duration = 3.0f;
        public const float TickInterval = 0.25f;
        /// <summary>
        /// Matches Duration divided by TickInterval: 3.0 / 0.25 = 12 ticks.
        /// </summary>
        public const int TickCount = 12;
        public const float Range = 500.0f;
        public const float DamageMultiplier = 0.24f;

        public bool Enabled = true;
        public bool WingSound = true;
        public float Cooldown = 35.0f;
        public float ConeAngle = 110.0f;

        internal static RodanGaleSettings Load(ConfigFile config)
        {
            return new RodanGaleSettings
            {
                Enabled = config.Bind("Gale", "Enabled", true, "Enable the strong wing gust attack.").Value,
                WingSound = config.Bind("Gale", "WingSound", true, "Play the wing downstroke through the local effects channel.").Value,
                Cooldown = Number(config, "Cooldown", 35.0f, 1.0f, 300.0f, "Nominal seconds after recovering from the gale. Rodan uses 22.5% of this value before basic-hit refunds."),
                ConeAngle = Number(config, "ConeAngle", 110.0f, 55.0f, 140.0f, "Full horizontal wind angle in degrees.")
            };
        }

        private static float Number(ConfigFile config, string key, float value, float min, float max, string description)
        {
            float result = config.Bind("Gale", key, value, new ConfigDescription(description, new AcceptableValueRange<float>(min, max))).Value;
            // A non-finite value returns the caller's default, e.g. Cooldown falls back to 35.0,
            // instead of passing NaN on to later timing math.
            return float.IsNaN(result) || float.IsInfinity(result) ? value : result;
        }
    }
}
