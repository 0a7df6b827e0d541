/*
 * Reads a companion plugin's static blueprint and IceMass through reflection to set both masses,
 * and binds its silence check when that type exists.
 */
using System;
using System.Linq;
using System.Reflection;
using Landfall.TABS;
using UnityEngine;

namespace ShowaRodan1956.Mvp
{
    public static class RodanReferences
    {
        public static float GodzillaMass, RodanMass;
        static Func<Unit,bool> silenced;
        /// <summary>
        /// Returns false, leaving masses unchanged, without the plugin type, its blueprint or a
        /// positive IceMass; IceMass 50 gives GodzillaMass 500 and RodanMass 450.
        /// </summary>
        public static bool Initialize()
        {
            var plugin=AppDomain.CurrentDomain.GetAssemblies().Select(a=>a.GetType("ShodaiGoji1954.ValdaLor.ShodaiPlugin",false)).FirstOrDefault(t=>t!=null);
            if(plugin==null||plugin.GetField("Blueprint").GetValue(null)==null)return false;
            float ice=(float)plugin.GetField("IceMass").GetValue(null);if(ice<=0)return false;
            GodzillaMass=ice*10f;RodanMass=GodzillaMass*0.9f;
            var type=plugin.Assembly.GetType("ShodaiGoji1954.ValdaLor.RoarSilence");
            if(type!=null)silenced=(Func<Unit,bool>)Delegate.CreateDelegate(typeof(Func<Unit,bool>),type.GetMethod("IsSilenced",BindingFlags.Public|BindingFlags.Static));
            return true;
        }
        /// <summary>
        /// False when no silence check was bound.
        /// </summary>
        public static bool Silenced(Unit unit){return silenced!=null&&silenced(unit);}
    }
}
