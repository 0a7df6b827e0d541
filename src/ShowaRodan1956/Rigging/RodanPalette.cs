/*
 * Builds matte Standard-shader materials from a fixed eight-color palette and picks a mesh's
 * palette slot from its name prefix.
 */
using System;
using UnityEngine;
namespace ShowaRodan1956.Rigging
{
 internal static class RodanPalette
 {
  static readonly Color32[] Colors=new Color32[]{new Color32(130,81,60,255),new Color32(89,52,49,255),new Color32(174,124,85,255),new Color32(168,149,117,255),new Color32(255,255,255,255),new Color32(76,38,42,255),new Color32(95,61,44,255),new Color32(77,46,34,255)};
  internal static Material Create(int slot,string name,Texture2D texture=null)
  {var m=new Material(Shader.Find("Standard")){name=name,color=Colors[slot],mainTexture=texture};
   // Slot 4 gets smoothness 0.32, slots 6 and 7 get 0.14, and all others 0.12.
   return m.WithMatteFinish(slot==4?.32f:slot==6||slot==7?.14f:.12f);}
  static Material WithMatteFinish(this Material material,float smoothness)
  {material.SetFloat("_Metallic",0);material.SetFloat("_Glossiness",smoothness);material.SetFloat("_GlossyReflections",0);
   // Reflections are turned off through both the float property and the shader keyword.
   material.EnableKeyword("_GLOSSYREFLECTIONS_OFF");return material;}
  internal static int MaterialSlot(string mesh,int original,int billSlot)
  {
   if(mesh.StartsWith("Upper bill |",StringComparison.Ordinal))return billSlot;
   // The jaw takes the slot after the bill's; other meshes keep their own slot.
   if(mesh.StartsWith("Jaw |",StringComparison.Ordinal))return billSlot+1;
   return original;
  }
 }
}
