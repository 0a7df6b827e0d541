/*
 * Retints a suit material by slot index and sets its bump and gloss strength. Slots 0, 1, 2, 4 and
 * 5 get their own tints. Any other slot, including 3, gets the strongest tint and keeps
 * originalBump. When Enabled is false, the material is put back to white, originalBump, gloss 1
 * and no emission.
 */
using UnityEngine;

namespace ShowaRodan1956.Rigging
{
    public static class RodanSuitMaterial
    {
        public static bool Enabled = true;

        public static void Apply(Material material, int slot, float originalBump)
        {
            if (!Enabled)
            {
                material.color = Color.white;
                material.SetFloat("_BumpScale", originalBump);
                material.SetFloat("_GlossMapScale", 1.0f);
                // Only the keyword is turned off here; _EmissionColor is left as it was.
                material.DisableKeyword("_EMISSION");
                return;
            }

            bool skin = slot == 0;
            bool eye = slot == 1;
            bool teeth = slot == 2;
            bool gloss = slot == 4;
            bool nails = slot == 5;
            
            material.color = skin ? new Color(1.05f, 1.01f, 0.96f) :
                eye ? new Color(1.02f, 1.0f, 0.97f) :
                teeth ? new Color(1.08f, 1.02f, 0.94f) :
                gloss ? new Color(1.18f, 1.13f, 1.02f) :
                nails ? new Color(1.12f, 1.05f, 1.0f) :
                new Color(1.28f, 1.24f, 1.16f);
            // Only slots 0–2 override bump; gloss and nails keep the caller's originalBump.
            material.SetFloat("_BumpScale", skin ? 0.9f : eye ? 0.82f : teeth ? 0.9f : originalBump);
            material.SetFloat("_GlossMapScale", gloss ? 1.35f : nails ? 1.05f : 1.0f);
            material.SetColor("_EmissionColor", Color.black);
            material.DisableKeyword("_EMISSION");
        }
    }
}
