namespace ShowaRodan1956.Motion
{
    /// <summary>
    /// The skeleton and clip set the runtime is built for; Rodan/AnimationManifest.json lists the
    /// same. The .rdanim file must hold exactly this many bones and clips, and the .tabsrig names
    /// its bones in this order.
    /// </summary>
    internal static class RodanRuntimeManifest
    {
        /// <summary>
        /// The 65 rig bones in rig order, parents before children.
        /// </summary>
        public static readonly string[] Bones =
        {
            "Root", "Pelvis", "Spine_01", "Chest", "Neck_01", "Neck_02", "Neck_03", "Head", "Jaw",
            "Tail_01", "Tail_02", "Tail_03", "Tail_04",
            "Thigh.L", "Shin.L", "Foot.L", "Toe_01.L", "ToeClaw_01.L", "Toe_02.L", "ToeClaw_02.L", "Toe_03.L", "ToeClaw_03.L",
            "WingRoot.L", "Membrane_01_A.L", "Membrane_01_B.L", "WingUpper.L", "Membrane_02_A.L", "Membrane_02_B.L",
            "WingForearm.L", "WristClaw_01.L", "Membrane_03_A.L", "Membrane_03_B.L", "WingMain.L", "Membrane_04_A.L",
            "Membrane_04_B.L", "WingFinger.L", "WingTip.L", "Membrane_05_A.L", "Membrane_05_B.L",
            "Thigh.R", "Shin.R", "Foot.R", "Toe_01.R", "ToeClaw_01.R", "Toe_02.R", "ToeClaw_02.R", "Toe_03.R", "ToeClaw_03.R",
            "WingRoot.R", "Membrane_01_A.R", "Membrane_01_B.R", "WingUpper.R", "Membrane_02_A.R", "Membrane_02_B.R",
            "WingForearm.R", "WristClaw_01.R", "Membrane_03_A.R", "Membrane_03_B.R", "WingMain.R", "Membrane_04_A.R",
            "Membrane_04_B.R", "WingFinger.R", "WingTip.R", "Membrane_05_A.R", "Membrane_05_B.R"
        };

        /// <summary>
        /// The 16 clips in file order.
        /// </summary>
        public static readonly string[] Clips =
        {
            "GroundIdle", "Walk", "GroundTurn", "Roar", "WingSpread", "WingFold", "TakeOff", "WingFlap",
            "Glide", "AirTurn", "Accelerate", "Dive", "PullUp", "Land", "BeakAttack", "ClawAttack"
        };
    }
}
