// Stands in for the game's code: a unit's button in the placement menu.
using System.Runtime.CompilerServices;
using DM;
using Landfall.TABS.GameMode;
using UnityEngine;

namespace Landfall.TABS
{
    /// <summary>
    /// Button of one unit. Selecting it (when unlocked) puts the unit on the placement brush and plays the unit's
    /// vocal through the <see cref="SoundPlayer"/> service.
    /// </summary>
    public class UnitButton : MonoBehaviour
    {
        DatabaseID m_unitID;
        bool m_unlocked = true;
        AudioPlayer m_vocal;

        /// <summary>The player of the last vocal (null when none played).</summary>
        public AudioPlayer LastVocal => m_vocal;

        public void Init(DatabaseID unitId, bool unlocked)
        {
            m_unitID = unitId;
            m_unlocked = unlocked;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SelectUnit(bool select)
        {
            if (!m_unlocked || !select) return;
            UnitBlueprint blueprint = ContentDatabase.Instance().LandfallContentDatabase.GetUnitBlueprint(m_unitID);
            if (blueprint == null) return;
            GameModeService modes = ServiceLocator.GetService<GameModeService>();
            if (modes != null && modes.CurrentGameMode != null && modes.CurrentGameMode.Brush != null)
                modes.CurrentGameMode.Brush.UnitToSpawn = blueprint;

            if (m_vocal != null) m_vocal.Stop();
            SoundPlayer player = ServiceLocator.GetService<SoundPlayer>();
            m_vocal = null;
            if (player != null && blueprint.Vocal != null)
                m_vocal = player.PlaySoundEffectNonAlloc(blueprint.Vocal, 1f, Vector3.zero, SoundEffectVariations.MaterialType.Default, null, 1f);
        }
    }
}
