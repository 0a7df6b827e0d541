// Stand-in for the SLMA modding library's BepInEx plugin (org.bepinex.plugins.SLMAcore), which the kaiju plugins
// name as a hard dependency.
using BepInEx;

namespace SLMA
{
    [BepInPlugin(Guid, "SLMA", "1.0.0")]
    public sealed class SLMAcore : BaseUnityPlugin
    {
        public const string Guid = "org.bepinex.plugins.SLMAcore";
    }
}
