/*
 * Turns canonical monster names and upgrade identifiers into display names for the HUD, using
 * per-language tables of localization keys loaded through SetTable. MonsterName and UpgradeName
 * map their input to a key through the static dictionaries, and Name then looks it up in the
 * requested language's table, then the English table, then a built-in fallback. EnemyNames and
 * UpgradeNames export whatever the loaded tables hold, grouped by key. Clear drops every loaded
 * table, so later lookups return fallbacks until SetTable is called again.
 */
using System;
using System.Collections.Generic;

namespace OverlayHUD {
    internal sealed class HudNameLocalization {
        /// <summary>
        /// Several canonical names share one key, such as "Gnome" and "Gnomes", so they resolve to
        /// the same translated text.
        /// </summary>
        private static readonly Dictionary<string, string> MonsterKeys =
            new Dictionary<string, string>(StringComparer.Ordinal) {
                { "Animal", "ENEMY.ANIMAL" }, { "Banger", "ENEMY.BANG" },
                { "Clown", "ENEMY.BEAMER" }, { "Birthday Boy", "ENEMY.BIRTHDAY_BOY" },
                { "Cleanup Crew", "ENEMY.BOMB_THROWER" }, { "Bowtie", "ENEMY.BOWTIE" },
                { "Peeper", "ENEMY.CEILING_EYE" }, { "Apex Predator", "ENEMY.DUCK" },
                { "Elsa", "ENEMY.ELSA" }, { "Mentalist", "ENEMY.FLOATER" },
                { "Gnome", "ENEMY.GNOME" }, { "Gnomes", "ENEMY.GNOME" },
                { "Headman", "ENEMY.HEAD" }, { "Headgrab", "ENEMY.HEAD_GRABBER" },
                { "Heart Hugger", "ENEMY.HEART_HUGGER" }, { "Hidden", "ENEMY.HIDDEN" },
                { "Huntsman", "ENEMY.HUNTER" }, { "Oogly", "ENEMY.OOGLY" },
                { "Robe", "ENEMY.ROBE" }, { "Reaper", "ENEMY.RUNNER" },
                { "Loom", "ENEMY.SHADOW" }, { "Spewer", "ENEMY.SLOW_MOUTH" },
                { "Trudge", "ENEMY.SLOW_WALKER" }, { "Gambit", "ENEMY.SPINNY" },
                { "Shadow Child", "ENEMY.THIN_MAN" }, { "Tick", "ENEMY.TICK" },
                { "Bella", "ENEMY.TRICYCLE" }, { "Chef", "ENEMY.TUMBLER" },
                { "Upscream", "ENEMY.UPSCREAM" }, { "Rugrat", "ENEMY.VALUABLE_THROWER" },
                { "Snatcher", "ENEMY.SNATCHER" }, { "Pony", "ENEMY.SNATCHER" }
            };
        /// <summary>
        /// UpgradeName indexes UpgradeFallbacks with any key found here, so both dictionaries must
        /// keep the same key set or the lookup throws KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<string, string> UpgradeKeys =
            new Dictionary<string, string>(StringComparer.Ordinal) {
                { "strength", "STATS.UPGRADE.STRENGTH" }, { "tumbleLaunch", "STATS.UPGRADE.LAUNCH" },
                { "range", "STATS.UPGRADE.RANGE" }, { "sprintSpeed", "STATS.UPGRADE.SPEED" },
                { "tumbleWings", "STATS.UPGRADE.TUMBLE_WINGS" }, { "crouchRest", "STATS.UPGRADE.CROUCH_REST" },
                { "extraJump", "STATS.UPGRADE.EXTRA_JUMP" }, { "tumbleClimb", "STATS.UPGRADE.TUMBLE_CLIMB" },
                { "health", "STATS.UPGRADE.HEALTH" }, { "stamina", "STATS.UPGRADE.STAMINA" },
                { "mapPlayerCount", "STATS.UPGRADE.MAP_PLAYER_COUNT" }, { "deathHeadBattery", "STATS.UPGRADE.DEATH_HEAD_BATTERY" }
            };
        private static readonly Dictionary<string, string> UpgradeFallbacks =
            new Dictionary<string, string>(StringComparer.Ordinal) {
                { "strength", "Strength" }, { "tumbleLaunch", "Tumble Launch" },
                { "range", "Range" }, { "sprintSpeed", "Sprint Speed" },
                { "tumbleWings", "Tumble Wings" }, { "crouchRest", "Crouch Rest" },
                { "extraJump", "Extra Jump" }, { "tumbleClimb", "Tumble Climb" },
                { "health", "Health" }, { "stamina", "Stamina" },
                { "mapPlayerCount", "Map Player Count" }, { "deathHeadBattery", "Death Head Battery" }
            };
        /// <summary>
        /// Holds at most two tables, keyed by language code, because SetTable rejects every code
        /// other than "en" and "ru".
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> tables =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);

        internal void Clear() { tables.Clear(); }
        internal bool SetTable(string language, IEnumerable<KeyValuePair<string, string>> entries) {
            // Returns false for any other language or for a null sequence, and leaves the stored
            // tables unchanged.
            if ((language != "en" && language != "ru") || entries == null) { return false; }
            var table = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var pair in entries) {
                // Keeps only enemy and upgrade keys with a non-blank value, and drops entries
                // whose value equals the key, so an untranslated echo never replaces the fallback.
                // A later duplicate key overwrites an earlier one.
                if (pair.Key != null && (pair.Key.StartsWith("ENEMY.", StringComparison.Ordinal)
                        || pair.Key.StartsWith("STATS.UPGRADE.", StringComparison.Ordinal))
                    && !string.IsNullOrWhiteSpace(pair.Value) && pair.Value != pair.Key) {
                    table[pair.Key] = pair.Value;
                }
            }
            // An input with no usable entries keeps the previously stored table for this language
            // instead of wiping it.
            if (table.Count == 0) { return false; }
            tables[language] = table;
            return true;
        }
        internal string MonsterName(string canonicalName, string language, bool seen, bool unknown) {
            // Returns null rather than a name while the monster is unseen or marked unknown, which
            // lets the caller decide what to show.
            if (!seen || unknown) { return null; }
            // A name with no key is returned as given, and null becomes an empty string, so the
            // result is never null once the monster is seen.
            return canonicalName == null || !MonsterKeys.TryGetValue(canonicalName, out var key)
                ? (canonicalName ?? "") : Name(key, language, canonicalName);
        }
        internal string UpgradeName(string upgrade, string language) {
            return upgrade == null || !UpgradeKeys.TryGetValue(upgrade, out var key)
                ? (upgrade ?? "") : Name(key, language, UpgradeFallbacks[upgrade]);
        }
        private string Name(string key, string language, string fallback) {
            // Every language other than "en" uses the Russian table; for example "de" reads the
            // "ru" table first, then falls back to "en", then to the caller's fallback.
            if (tables.TryGetValue(language == "en" ? "en" : "ru", out var table)
                && table.TryGetValue(key, out var value)) { return value; }
            if (tables.TryGetValue("en", out table) && table.TryGetValue(key, out value)) { return value; }
            return fallback;
        }
        internal Dictionary<string, Dictionary<string, string>> EnemyNames() { return ExportNames("ENEMY."); }
        internal Dictionary<string, Dictionary<string, string>> UpgradeNames() { return ExportNames("STATS.UPGRADE."); }
        /// <summary>
        /// Pivots the stored tables into key, then language, then text. If both tables hold
        /// ENEMY.TICK, the result has one ENEMY.TICK entry with both an "en" and a "ru" value; if
        /// only one table holds it, the entry has one language.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> ExportNames(string prefix) {
            var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
            foreach (var language in tables) {
                foreach (var entry in language.Value) {
                    if (!entry.Key.StartsWith(prefix, StringComparison.Ordinal)) { continue; }
                    if (!result.TryGetValue(entry.Key, out var values)) {
                        result[entry.Key] = values = new Dictionary<string, string>(StringComparer.Ordinal);
                    }
                    values[language.Key] = entry.Value;
                }
            }
            return result;
        }
    }
}
