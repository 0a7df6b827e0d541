// Stand-in for the Unity engine's physics: UnityEngine.PhysicMaterial (friction and bounce of a collider surface).
namespace UnityEngine
{
    public class PhysicMaterial : Object
    {
        public PhysicMaterial() { }

        public PhysicMaterial(string name) { this.name = name; }

        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
        public PhysicMaterialCombine frictionCombine { get; set; } = PhysicMaterialCombine.Average;
        public PhysicMaterialCombine bounceCombine { get; set; } = PhysicMaterialCombine.Average;

        /// <summary>Friction of a contact between two surfaces (no material: the defaults), combined as PhysX does:
        /// the mode with the higher value (Average &lt; Multiply &lt; Minimum &lt; Maximum) decides.</summary>
        internal static float CombinedFriction(PhysicMaterial a, PhysicMaterial b)
        {
            float fa = a != null ? a.dynamicFriction : 0.6f, fb = b != null ? b.dynamicFriction : 0.6f;
            var ma = a != null ? a.frictionCombine : PhysicMaterialCombine.Average;
            var mb = b != null ? b.frictionCombine : PhysicMaterialCombine.Average;
            switch ((PhysicMaterialCombine)System.Math.Max((int)ma, (int)mb))
            {
                case PhysicMaterialCombine.Multiply: return fa * fb;
                case PhysicMaterialCombine.Minimum: return Mathf.Min(fa, fb);
                case PhysicMaterialCombine.Maximum: return Mathf.Max(fa, fb);
                default: return (fa + fb) * 0.5f;
            }
        }
    }
}
