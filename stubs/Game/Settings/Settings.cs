// Stands in for the game's code: the settings menu (gameplay settings rows, their saved values, their buttons and
// localized labels).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Landfall.TABS
{
    /// <summary>One settings row: a key, a label, its options and the chosen option (index).</summary>
    [Serializable]
    public class SettingsInstance
    {
        [Flags]
        public enum Platform
        {
            None = 0,
            Console = 1,
            Windows = 2,
            Mac = 4,
            Linux = 8,
            miniPC = 16,
            SteamDeck = 32,
            Steam_win64 = 64,
            MacArm = 128,
            Steam_linux = 256,
            Android = 512,
            GOG_win64 = 1024
        }

        public enum SettingsType
        {
            Default,
            Slider,
            Toggle
        }

        /// <summary>Saved option indices by settings key.</summary>
        static readonly Dictionary<string, int> s_saved = new Dictionary<string, int>();

        public string m_settingsKey;
        public string settingName;
        public string toolTip;
        public Platform m_platform;
        public SettingsType settingsType;
        public bool localizeOptions = true;
        public string[] options = new string[0];
        public int defaultValue;
        public int currentValue;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SaveSettings() { s_saved[m_settingsKey] = currentValue; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadSettings() { currentValue = s_saved.TryGetValue(m_settingsKey, out int value) ? value : defaultValue; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResetToDefault()
        {
            currentValue = defaultValue;
            SaveSettings();
        }
    }

    /// <summary>The settings service: the gameplay settings rows (loaded on first use).</summary>
    public class GlobalSettingsHandler : MonoBehaviour
    {
        SettingsInstance[] m_gameplaySettings;

        public SettingsInstance[] GameplaySettings
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (m_gameplaySettings == null)
                {
                    m_gameplaySettings = new[]
                    {
                        Row("SETTINGS_GAMEPLAY_SCREENSHAKE", "Screen shake", new[] { "SETTINGS_OFF", "SETTINGS_ON" }, 1),
                        Row("SETTINGS_GAMEPLAY_BLOOD", "Blood", new[] { "SETTINGS_OFF", "SETTINGS_ON" }, 1),
                        Row("SETTINGS_GAMEPLAY_UNIT_BARKS", "Unit voices", new[] { "SETTINGS_OFF", "SETTINGS_ON" }, 1)
                    };
                    foreach (SettingsInstance row in m_gameplaySettings) row.LoadSettings();
                }
                return m_gameplaySettings;
            }
        }

        /// <summary>Every gameplay setting back to its default.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResetToDefault()
        {
            foreach (SettingsInstance row in GameplaySettings) row.ResetToDefault();
        }

        static SettingsInstance Row(string key, string name, string[] options, int defaultValue) => new SettingsInstance
        {
            m_settingsKey = key,
            settingName = name,
            toolTip = "",
            m_platform = (SettingsInstance.Platform)0x7FF,
            settingsType = SettingsInstance.SettingsType.Default,
            options = options,
            defaultValue = defaultValue,
            currentValue = defaultValue
        };
    }

    /// <summary>A text label that shows the translation of <see cref="LocaleID"/>, or the ID itself when not <see cref="Localized"/>.</summary>
    public class LocalizeText : MonoBehaviour
    {
        public bool Localized = true;
        public string LocaleID;

        /// <summary>Translations by locale ID.</summary>
        public static readonly Dictionary<string, string> Table = new Dictionary<string, string>();

        public string Text { get; private set; }

        public void UpdateText()
        {
            if (!Localized || LocaleID == null) Text = LocaleID;
            else Text = Table.TryGetValue(LocaleID, out string text) ? text : LocaleID;
        }
    }

    /// <summary>A settings row's button in the menu, with its name label.</summary>
    public class MenuSettingsButton : MonoBehaviour
    {
        public SettingsInstance settingsInstance;

        LocalizeText m_settingsNameText;

        public LocalizeText NameText => m_settingsNameText;

        void Awake()
        {
            var label = new GameObject("Name");
            label.transform.SetParent(transform, false);
            m_settingsNameText = label.AddComponent<LocalizeText>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init(SettingsInstance instance)
        {
            settingsInstance = instance;
            m_settingsNameText.Localized = true;
            m_settingsNameText.LocaleID = instance.settingName;
            m_settingsNameText.UpdateText();
        }
    }
}
