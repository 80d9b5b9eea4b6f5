/*
 * Turns raw location and prefab identifiers into readable place names and scores how reliable a
 * dungeon label is; separately turns encoded ore rock health into display numbers. SpecificLabel
 * filters free text, while ForPrefab and DiscoveryPingName translate identifiers through fixed
 * tables. Priority combines these into a 0 to 3 score that the pin store uses to decide whether a
 * new dungeon name may replace a stored one. OreHealth decodes a base64 list of per-area health
 * values and reduces it to a total, a percent or whole-number figures. All shared state is
 * read-only tables built once.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace PelraNix {
    internal static class DungeonNames {
        /// <summary>
        /// Priority compares a pin's icon string against these two markers, so that field holds
        /// either a marker or a prefab name.
        /// </summary>
        internal const string EntranceText = "dungeon:entrance";
        internal const string DiscoveryLabel = "dungeon:discovery";
        internal const int EntrancePriority = 3;

        /// <summary>
        /// Removes anything shaped like a markup tag, so "&lt;b&gt;Troll Cave&lt;/b&gt;" becomes
        /// "Troll Cave".
        /// </summary>
        private static readonly Regex RichText = new Regex("<[^<>]*>");
        /// <summary>
        /// Matched against the whole stripped label, ignoring case, so "cave" is rejected while
        /// "Troll Cave" passes.
        /// </summary>
        private static readonly HashSet<string> Generic = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "Dungeon", "Cave", "Crypt", "Mine", "Entrance", "Enter", "Exit", "Leave",
            "$location_enter", "$location_exit", "$location_leave", "$location_dungeon"
        };
        private static readonly Dictionary<string, string> Vanilla = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            ["TrollCave02"] = "Troll Cave",
            ["Crypt2"] = "Burial Chambers", ["Crypt3"] = "Burial Chambers", ["Crypt4"] = "Burial Chambers",
            ["SunkenCrypt1"] = "Sunken Crypt", ["SunkenCrypt2"] = "Sunken Crypt",
            ["SunkenCrypt3"] = "Sunken Crypt", ["SunkenCrypt4"] = "Sunken Crypt",
            ["MountainCave01"] = "Frost Cave", ["MountainCave02"] = "Frost Cave",
            ["Mistlands_DvergrTownEntrance1"] = "Infested Mine",
            ["Mistlands_DvergrTownEntrance2"] = "Infested Mine",
            ["Mistlands_DvergrBossEntrance1"] = "Infested Citadel",
            ["Hildir_crypt"] = "Smouldering Tomb", ["Hildir_cave"] = "Howling Cavern",
            ["Hildir_plainsfortress"] = "Sealed Tower", ["Mistlands_Harbour1"] = "Dvergr Harbor"
        };
        /// <summary>
        /// Keys are used two ways: DiscoveryPingName drops a leading "$" first, and ForPrefab drops
        /// a trailing "01" or "02" first.
        /// </summary>
        private static readonly Dictionary<string, string> OreMines = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            ["BOM_FlintMine"] = "Flint Mine", ["BOM_CopperMine"] = "Copper Mine",
            ["BOM_TinMine"] = "Tin Mine", ["BOM_CoalMine"] = "Coal Mine",
            ["BOM_IronMine"] = "Iron Mine", ["BOM_SilverMine"] = "Silver Mine",
            ["BOM_BlackMetalMine"] = "Black Metal Mine", ["BOM_FlametalMine"] = "Flametal Mine"
        };
        private static readonly Dictionary<string, string> ShippingPorts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            ["MWL_Port1"] = "Meadows Shipping Port", ["MWL_Port2"] = "Plains Shipping Port",
            ["MWL_Port3"] = "Mistlands Shipping Port", ["MWL_Port4"] = "Black Forest Shipping Port",
            ["MWL_Port5"] = "Ashlands Shipping Port", ["MWL_Port6"] = "Swamp Shipping Port"
        };

        /// <summary>
        /// Returns null for blank text, input over 512 characters, an empty or over-200 result
        /// after tags are stripped, a generic word, or a bracketed label such as "[Unknown]".
        /// </summary>
        internal static string SpecificLabel(string text) {
            if (string.IsNullOrWhiteSpace(text) || text.Length > 512) return null;
            string value = RichText.Replace(text, "").Trim();
            if (value.Length == 0 || value.Length > 200 || Generic.Contains(value) ||
                value.StartsWith("[", StringComparison.Ordinal) && value.EndsWith("]", StringComparison.Ordinal)) return null;
            return value;
        }

        internal static bool IsDockLabel(string label) {
            if (string.IsNullOrWhiteSpace(label)) return false;
            // Underscores count as spaces, so "North_Harbour" matches as "north harbour";
            // "dockyard" does not, since only the whole label or its last space-separated word is
            // tested.
            string value = label.Trim().Replace('_', ' ').ToLowerInvariant();
            if (value == "dock" || value.EndsWith(" docks", StringComparison.Ordinal) || value == "docks" ||
                value.EndsWith(" dock", StringComparison.Ordinal) || value == "harbor" || value == "harbour" ||
                value.EndsWith(" harbor", StringComparison.Ordinal) || value.EndsWith(" harbour", StringComparison.Ordinal)) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only "$" tokens are translated. The localized text wins when it differs from the token,
        /// passes SpecificLabel and does not itself start with "$".
        /// </summary>
        internal static string DiscoveryPingName(string raw, string localized) {
            if (string.IsNullOrWhiteSpace(raw)) return raw;
            if (!raw.StartsWith("$", StringComparison.Ordinal)) return raw;

            string specific = localized != raw ? SpecificLabel(localized) : null;
            if (specific != null && !localized.StartsWith("$", StringComparison.Ordinal)) return localized;
            string mine;
            // "$BOM_CopperMine" looks up "BOM_CopperMine" and yields "Copper Mine".
            if (OreMines.TryGetValue(raw.Substring(1), out mine)) {
                return mine;
            }

            // Case labels are lowercase because raw is lowered first, so "$location_BearCave" also
            // matches.
            switch (raw.ToLowerInvariant()) {
                case "$location_forestcrypt": return "Burial Chambers";
                case "$location_bearcave": return "Bear Cave";
                case "$location_trollcave": return "Troll Cave";
            }
            // Other location tokens fall back to their body: "$location_SunkenTemple" becomes
            // "Sunken Temple", and "$location_tar_pit" becomes "Tar pit" because only the first
            // letter is raised. "$location_" alone yields "Location".
            if (!raw.StartsWith("$location_", StringComparison.OrdinalIgnoreCase)) return "Discovery";

            string body = Regex.Replace(raw.Substring("$location_".Length), "([a-z])([A-Z])", "$1 $2")
                .Replace('_', ' ').Trim();
            return body.Length == 0 ? "Location" : char.ToUpperInvariant(body[0]) + body.Substring(1);
        }

        /// <summary>
        /// A marker source whose label fails SpecificLabel falls through to ForPrefab, which finds
        /// no marker in any table, so it scores 0.
        /// </summary>
        internal static int Priority(string source, string label) {
            if (source == EntranceText && SpecificLabel(label) != null) return EntrancePriority;
            if (source == DiscoveryLabel && SpecificLabel(label) != null) return 2;
            return ForPrefab(source) != null ? 1 : 0;
        }

        // Strip only one engine clone suffix before the fixed lookup.
        internal static string ForPrefab(string prefab) {
            if (string.IsNullOrEmpty(prefab)) return null;
            prefab = StripCloneSuffix(prefab);
            string port;
            if (ShippingPorts.TryGetValue(prefab, out port)) return port;
            string label;
            if (Vanilla.TryGetValue(prefab, out label)) return label;
            // Ore mine prefabs match only with a variant suffix: "BOM_IronMine02" gives "Iron
            // Mine", a bare "BOM_IronMine" gives null.
            if (!prefab.EndsWith("01", StringComparison.Ordinal) && !prefab.EndsWith("02", StringComparison.Ordinal)) return null;
            string mine;
            return OreMines.TryGetValue(prefab.Substring(0, prefab.Length - 2), out mine) ? mine : null;
        }

        internal static bool IsShippingPort(string prefab) {
            return !string.IsNullOrEmpty(prefab) && ShippingPorts.ContainsKey(StripCloneSuffix(prefab));
        }

        /// <summary>
        /// "Crypt2(Clone)" and "Crypt2 (Clone)" both become "Crypt2".
        /// </summary>
        private static string StripCloneSuffix(string prefab) {
            const string clone = "(Clone)";
            return prefab.EndsWith(clone, StringComparison.Ordinal) ?
                prefab.Substring(0, prefab.Length - clone.Length).TrimEnd() : prefab;
        }
    }

    internal static class OreHealth {
        /// <summary>
        /// Negative, NaN or out-of-range values and a non-positive maximum leave both outputs 0.
        /// Otherwise values round up, so 12.1 of 40 shows as 13 of 40.
        /// </summary>
        internal static bool TryGetDisplayHealth(double health, double maximum, out int displayHealth, out int displayMaximum) {
            displayHealth = displayMaximum = 0;
            if (health < 0 || health > int.MaxValue || maximum <= 0 || maximum > int.MaxValue ||
                double.IsNaN(health) || double.IsNaN(maximum)) return false;
            displayHealth = (int)Math.Ceiling(health);
            displayMaximum = (int)Math.Ceiling(maximum);
            return true;
        }

        /// <summary>
        /// Returns -1 when no ratio can be formed. Health above maximum caps at 100, and positive
        /// health shows at least 1, so 0.2 of 100 gives 1.
        /// </summary>
        internal static int Percent(double health, double maximum) {
            if (double.IsNaN(health) || double.IsInfinity(health) || maximum <= 0 || double.IsNaN(maximum) || double.IsInfinity(maximum)) return -1;
            if (health <= 0) return 0;
            int percent = (int)Math.Round(Math.Min(1, health / maximum) * 100.0);
            return health > 0 ? Math.Max(1, percent) : percent;
        }

        internal static int ReadRockAreas(string encoded, float areaMaximum) {
            // An empty encoding reads as full, 100; a malformed one or a bad area maximum gives
            // -1.
            if (float.IsNaN(areaMaximum) || float.IsInfinity(areaMaximum) || areaMaximum <= 0f) return -1;
            if (string.IsNullOrEmpty(encoded)) return 100;
            double total, maximum;
            if (!TryReadRockAreas(encoded, areaMaximum, out total, out maximum)) return -1;
            return Percent(total, maximum);
        }

        internal static bool TryReadRockHealth(string encoded, float areaMaximum, out int health, out int maximum) {
            health = maximum = 0;
            double total, totalMaximum;
            return TryReadRockAreas(encoded, areaMaximum, out total, out totalMaximum) &&
                   TryGetDisplayHealth(total, totalMaximum, out health, out maximum);
        }

        /// <summary>
        /// Reads a 32-bit area count and then that many 32-bit floats, little-endian. Every area
        /// shares areaMaximum, so three areas at 50 with health 50, 20 and -5 total 70 of 150,
        /// negatives counting as 0, and Percent turns that into 47.
        /// </summary>
        private static bool TryReadRockAreas(string encoded, float areaMaximum, out double total, out double maximum) {
            total = maximum = 0;
            if (string.IsNullOrEmpty(encoded) || float.IsNaN(areaMaximum) || float.IsInfinity(areaMaximum) || areaMaximum <= 0f) return false;
            byte[] bytes;
            try { bytes = Convert.FromBase64String(encoded); } catch (FormatException) { return false; }
            // At least one area is needed and the rest must be whole 4-byte floats; the count read
            // next must match the length exactly.
            if (bytes.Length < 8 || (bytes.Length - 4) % 4 != 0) return false;
            using (System.IO.BinaryReader reader = new System.IO.BinaryReader(new System.IO.MemoryStream(bytes, false))) {
                int areas = reader.ReadInt32();
                if (areas != (bytes.Length - 4) / 4) return false;
                for (int index = 0; index < areas; index++) {
                    float health = reader.ReadSingle();
                    if (float.IsNaN(health) || float.IsInfinity(health)) return false;
                    total += Math.Max(0f, health);
                }
                maximum = (double)areaMaximum * areas;
                return true;
            }
        }
    }
}
