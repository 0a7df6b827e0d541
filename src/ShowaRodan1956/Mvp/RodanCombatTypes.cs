/*
 * Combinable awakening trigger flags, gale and heatwave phase enums, and a struct recording one
 * damage roll's amount, multiplier, health values and two flags.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace ShowaRodan1956.Mvp
{
    /// <summary>
    /// Values are bit flags, so LowHealth|FourSpecials is 3.
    /// </summary>
    [Flags]
    public enum RodanAwakeningTrigger { None = 0, LowHealth = 1, FourSpecials = 2 }
    public enum RodanGalePhase { Ready, Face, Spread, Wind, Recover }
    public enum RodanHeatwavePhase { Ready, Aim, Discharge, Recover }
    public struct RodanDamageRoll
    {
        public float Amount,Multiplier,HealthBefore,HealthFraction;
        public bool Exposed,HealthyFlyby;
    }
}
