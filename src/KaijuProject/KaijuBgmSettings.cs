/*
 * Adds a two-option music toggle to the game's gameplay settings and keeps its value in a BepInEx
 * config entry instead of the game's own settings storage. Initialize must run first: it binds the
 * entry, then installs Harmony patches. The patches append the row whenever the settings list is
 * read, and make Save, Load and Reset on that row go through the config entry. Rows with any other
 * key run unchanged. Global reset turns music back on, and the menu label is shown as literal
 * text. Changed fires with the new value whenever the config entry changes.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace KaijuProject
{
    public static class KaijuBgmSettings
    {
        public const string Key="KAIJU_PROJECT_ENABLE_BGM";
        static ConfigEntry<bool> enabled;
        static Harmony hooks;
        /// <summary>
        /// Reports true until Initialize has bound the entry, which matches the entry's default.
        /// </summary>
        public static bool Enabled=>enabled==null||enabled.Value;
        public static event Action<bool> Changed;

        public static void Initialize(ConfigFile config){
            // Patches are applied only once; a second call returns here without binding or
            // patching again.
            if(hooks!=null)return;
            enabled=config.Bind("Audio","EnableBgm",true,"Enable background music for all Kaiju project units. Roars and other sound effects are unaffected.");
            // The handler is copied to a local first, so an unsubscribe between the null check and
            // the call cannot leave it null.
            enabled.SettingChanged+=(s,e)=>{var a=Changed;if(a!=null)a(Enabled);};
            hooks=new Harmony("kaiju.project.bgm-setting.020");
            // A postfix on the property getter means every read of the gameplay settings array
            // gets this row added.
            hooks.Patch(AccessTools.PropertyGetter(typeof(GlobalSettingsHandler),"GameplaySettings"),postfix:Hook("Append"));
            hooks.Patch(AccessTools.Method(typeof(SettingsInstance),"SaveSettings"),prefix:Hook("Save"));
            hooks.Patch(AccessTools.Method(typeof(SettingsInstance),"LoadSettings"),prefix:Hook("Load"));
            hooks.Patch(AccessTools.Method(typeof(SettingsInstance),"ResetToDefault"),prefix:Hook("Reset"));
            // Type.EmptyTypes selects the parameterless ResetToDefault overload.
            hooks.Patch(AccessTools.Method(typeof(GlobalSettingsHandler),"ResetToDefault",Type.EmptyTypes),postfix:Hook("Defaults"));
            hooks.Patch(AccessTools.Method(typeof(MenuSettingsButton),"Init"),postfix:Hook("Label"));
        }
        /// <summary>
        /// Looks up a hook on this class by name, so each string passed in must match a static
        /// method below.
        /// </summary>
        static HarmonyMethod Hook(string name){return new HarmonyMethod(typeof(KaijuBgmSettings),name);}
        public static void SetEnabled(bool value){if(enabled!=null)enabled.Value=value;}
        static SettingsInstance Create(){
            // Option index 0 is off and 1 is on, so defaultValue 1 means enabled. localizeOptions
            // is false so the two option strings are shown as written.
            return new SettingsInstance{m_settingsKey=Key,settingName="开启bgm",toolTip="",m_platform=SettingsInstance.Platform.Console|SettingsInstance.Platform.Windows|SettingsInstance.Platform.Mac|SettingsInstance.Platform.Linux|SettingsInstance.Platform.miniPC|SettingsInstance.Platform.SteamDeck|SettingsInstance.Platform.Steam_win64|SettingsInstance.Platform.MacArm|SettingsInstance.Platform.Steam_linux|SettingsInstance.Platform.Android|SettingsInstance.Platform.GOG_win64,settingsType=SettingsInstance.SettingsType.Default,localizeOptions=false,options=new[]{"关闭","开启"},defaultValue=1,currentValue=Enabled?1:0};
        }
        static void Append(ref SettingsInstance[] __result){
            // Leaves the array alone if it is null or already holds a row with this key, so the
            // row never appears twice.
            if(__result==null||__result.Any(x=>x!=null&&x.m_settingsKey==Key))return;
            __result=__result.Concat(new[]{Create()}).ToArray();
        }
        static bool Own(SettingsInstance s){return s!=null&&s.m_settingsKey==Key;}
        static bool Save(SettingsInstance __instance){
            if(!Own(__instance))return true;
            // Any nonzero value is stored as 1. For example, 2 becomes 1 and then enables music.
            __instance.currentValue=__instance.currentValue==0?0:1;
            SetEnabled(__instance.currentValue==1);
            // Returning false skips the game's SaveSettings for this row only; other rows returned
            // true above and save normally.
            return false;
        }
        static bool Load(SettingsInstance __instance){
            if(!Own(__instance))return true;
            // The row reads its value from the config entry, not from game storage.
            __instance.currentValue=Enabled?1:0;
            return false;
        }
        static bool Reset(SettingsInstance __instance){
            if(!Own(__instance))return true;
            __instance.currentValue=1;SetEnabled(true);
            return false;
        }
        static void Defaults(){SetEnabled(true);}
        static void Label(MenuSettingsButton __instance){
            if(!Own(__instance.settingsInstance))return;
            var label=AccessTools.Field(typeof(MenuSettingsButton),"m_settingsNameText").GetValue(__instance) as LocalizeText;
            // With Localized off, LocaleID is displayed as literal text; UpdateText is invoked so
            // the label refreshes right away.
            if(label!=null){label.Localized=false;label.LocaleID="开启bgm";AccessTools.Method(typeof(LocalizeText),"UpdateText").Invoke(label,null);}
        }
    }
}
