/*
 * Holds the HUD settings and their defaults: scale and offsets, element sizes, column and row
 * counts, many visibility toggles, language, alignment and an ordinal set of hidden upgrade names.
 * Translate picks one of two strings, and ShouldDisplayMonster applies the monster filters.
 */
using System;
using System.Collections.Generic;

namespace OverlayHUD
{
    sealed class NativeHudOptions
    {
        internal float Scale = 1f;
        internal float OffsetX;
        internal float OffsetY = 20f;
        internal float MonsterSize = NativeHudLayout.MonsterSize;
        internal float UpgradeSize = 38f;
        internal int Columns = 4;
        internal int HorizontalColumns = 11;
        internal int UpgradeRows = 2;
        internal bool HorizontalLayout = true;
        internal bool Enabled = true;
        internal bool ShowLevel = true;
        internal bool ShowTimer = true;
        internal bool ShowMapValue = true;
        internal bool ShowLostValue = true;
        internal bool ShowDestroyedItemAlerts;
        internal bool ShowMonsters = true;
        internal bool ShowProximityWaves = true;
        internal bool ShowRespawnIndicator = true;
        internal bool ShowHealth = true;
        internal bool ShowRespawnTimer = true;
        internal bool ShowStrength = true;
        internal bool ShowUpgrades = true;
        internal bool ShowMonsterCounts = true;
        internal bool ShowDamageNumbers = true;
        internal bool OnlyAliveMonsters;
        internal bool Animations = true;
        internal bool WrapValueLabels = true;
        internal bool FilterUndetectedMonsters;
        internal bool ShowTooltips;
        internal bool UseGameUIEffects = true;
        internal string Language = "ru";
        internal string Alignment = "Center";
        internal HashSet<string> HiddenUpgrades = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Only "en" selects the en argument; any other Language value, null included, returns the
        /// ru argument.
        /// </summary>
        internal string Translate(string ru, string en) { return Language == "en" ? en : ru; }

        /// <summary>
        /// With OnlyAliveMonsters off, every monster shows whenever ShowMonsters is on. With it on,
        /// a dead monster still shows if it has not been seen, unless FilterUndetectedMonsters is
        /// also set.
        /// </summary>
        internal bool ShouldDisplayMonster(NativeHudState.Monster monster) =>
            ShowMonsters && (!OnlyAliveMonsters || monster.Alive || (!monster.Seen && !FilterUndetectedMonsters));
    }
}
