/*
 * Plugin version and its four-part assembly form, held as constants.
 */
namespace KaijuProject.Unified
{
    internal static class KaijuVersion
    {
        internal const string Plugin="0.3.0";internal const string Assembly="0.3.0.0";
    }
}
