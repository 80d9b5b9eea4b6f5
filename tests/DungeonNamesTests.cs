/*
 * Unit tests fixing the expected results of DungeonNames, which derives dungeon names from labels,
 * tokens and prefab names, and OreHealth, which turns rock health and base64 area data into
 * display totals and percents. Each fact calls the static methods with literal inputs, and the
 * Areas helper builds the encoded area data the rock tests read.
 */
using System;
using System.IO;
using Xunit;

namespace PelraNix.Tests;

public class DungeonNamesTests {
    [Fact]
    public void SpecificLabelKeepsOnlySpecificText() {
        // Surrounding spaces and markup tags are expected to go, so " <color=red>Cave</color> of
        // Bones " gives "Cave of Bones". A label that is empty after tags, only a generic word, a
        // $ token or a lone bracketed word gives null. Stripped text of 200 characters passes and
        // 201 does not.
        Assert.Equal("Cave of Bones", DungeonNames.SpecificLabel(" <color=red>Cave</color> of Bones "));
        Assert.Null(DungeonNames.SpecificLabel("<b></b>"));
        Assert.Null(DungeonNames.SpecificLabel("<b>cave</b>"));
        Assert.Null(DungeonNames.SpecificLabel("$location_enter"));
        Assert.Null(DungeonNames.SpecificLabel("[Name]"));
        Assert.Equal("[1] Hall", DungeonNames.SpecificLabel("[1] Hall"));
        Assert.Equal(new string('a', 200), DungeonNames.SpecificLabel(new string('a', 200)));
        Assert.Null(DungeonNames.SpecificLabel(new string('a', 201)));
        // Raw length counts before tags are stripped.
        Assert.Equal("Hall", DungeonNames.SpecificLabel("<" + new string('x', 506) + ">Hall"));
        // A tag of 506 x's plus "Hall" makes 512 raw characters and passes, while 513 is refused.
        Assert.Null(DungeonNames.SpecificLabel("<" + new string('x', 507) + ">Hall"));
    }

    [Fact]
    public void DiscoveryPingNameTurnsTokensIntoText() {
        // A plain first label wins, then a specific second text. Otherwise the token becomes
        // words: it splits at capitals but not inside a capital run, underscores become spaces,
        // and an unknown prefix such as $piece_ gives Discovery.
        Assert.Equal("Old Tower", DungeonNames.DiscoveryPingName("Old Tower", "Other"));
        Assert.Equal("Sunken Temple", DungeonNames.DiscoveryPingName("$location_x", "Sunken Temple"));
        Assert.Equal("Swamp Hut", DungeonNames.DiscoveryPingName("$location_SwampHut", "$location_SwampHut"));
        Assert.Equal("Swamp HUT", DungeonNames.DiscoveryPingName("$location_SwampHUT", "$other"));
        Assert.Equal("Troll Cave", DungeonNames.DiscoveryPingName("$location_trollcave", "Cave"));
        Assert.Equal("Iron Mine", DungeonNames.DiscoveryPingName("$BOM_IronMine", null));
        Assert.Equal("Burial Chambers", DungeonNames.DiscoveryPingName("$location_ForestCrypt", null));
        Assert.Equal("Old ruin", DungeonNames.DiscoveryPingName("$location_old_ruin", null));
        Assert.Equal("Location", DungeonNames.DiscoveryPingName("$location_", null));
        Assert.Equal("Discovery", DungeonNames.DiscoveryPingName("$piece_chest", null));
    }

    [Fact]
    public void PriorityRanksNamingSources() {
        // Expected ranks are entrance text 3, discovery label 2, a known prefab name 1 and
        // anything else 0. A generic name such as Cave drops even entrance text to 0.
        Assert.Equal(3, DungeonNames.Priority(DungeonNames.EntranceText, "Sunken Temple"));
        Assert.Equal(0, DungeonNames.Priority(DungeonNames.EntranceText, "Cave"));
        Assert.Equal(2, DungeonNames.Priority(DungeonNames.DiscoveryLabel, "Sunken Temple"));
        Assert.Equal(1, DungeonNames.Priority("Crypt2(Clone)", "Sunken Temple"));
        Assert.Equal(0, DungeonNames.Priority("Unknown", "Sunken Temple"));
    }

    [Fact]
    public void ForPrefabNamesKnownPrefabs() {
        // One trailing (Clone), spaced or not, is allowed, but two give null. Mine prefabs match
        // only listed numbers, so IronMine03 and Cave02 get no name.
        Assert.Equal("Burial Chambers", DungeonNames.ForPrefab("Crypt2(Clone)"));
        Assert.Equal("Meadows Shipping Port", DungeonNames.ForPrefab("MWL_Port1 (Clone)"));
        Assert.Null(DungeonNames.ForPrefab("Crypt2(Clone)(Clone)"));
        Assert.Equal("Iron Mine", DungeonNames.ForPrefab("BOM_IronMine02"));
        Assert.Equal("Copper Mine", DungeonNames.ForPrefab("BOM_CopperMine01(Clone)"));
        Assert.Null(DungeonNames.ForPrefab("BOM_IronMine03"));
        Assert.Null(DungeonNames.ForPrefab("Cave02"));
    }

    [Fact]
    public void DockLabelsAndShippingPorts() {
        // Dock and Harbor must stand as whole words, after trimming or underscore splits, so
        // Paddock fails. Only some MWL_Port numbers count as shipping ports, 3 but not 7.
        Assert.True(DungeonNames.IsDockLabel(" Dock "));
        Assert.True(DungeonNames.IsDockLabel("Old_Docks"));
        Assert.True(DungeonNames.IsDockLabel("Dvergr Harbor"));
        Assert.False(DungeonNames.IsDockLabel("Paddock"));
        Assert.True(DungeonNames.IsShippingPort("MWL_Port3(Clone)"));
        Assert.False(DungeonNames.IsShippingPort("MWL_Port7"));
    }
}

public class OreHealthTests {
    [Fact]
    public void DisplayHealthRoundsUpAndRejectsBadInput() {
        // Values are expected rounded up, 0.2 to 1 and 99.1 to 100, while an exact 0 stays 0.
        Assert.True(OreHealth.TryGetDisplayHealth(0.2, 99.1, out int health, out int maximum));
        Assert.Equal(1, health);
        Assert.Equal(100, maximum);
        Assert.True(OreHealth.TryGetDisplayHealth(0, 10, out health, out maximum));
        Assert.Equal(0, health);
        // False is expected for negative, infinite or NaN health. It is also expected for a
        // maximum that is zero, NaN or, like 3e9, beyond the int range.
        Assert.False(OreHealth.TryGetDisplayHealth(-0.1, 10, out _, out _));
        Assert.False(OreHealth.TryGetDisplayHealth(double.PositiveInfinity, 10, out _, out _));
        Assert.False(OreHealth.TryGetDisplayHealth(1, 0, out _, out _));
        Assert.False(OreHealth.TryGetDisplayHealth(1, 3e9, out _, out _));
        Assert.False(OreHealth.TryGetDisplayHealth(double.NaN, 10, out _, out _));
        Assert.False(OreHealth.TryGetDisplayHealth(1, double.NaN, out _, out _));
    }

    [Fact]
    public void PercentIsBoundedAndUnknownIsMinusOne() {
        // Unknown input gives -1. Otherwise the result is clamped and rounded: -3 of 10 gives 0, 1
        // of 3 gives 33, 150 of 100 gives 100, and 0.4 of 100 still gives 1.
        Assert.Equal(-1, OreHealth.Percent(double.NaN, 10));
        Assert.Equal(-1, OreHealth.Percent(double.NegativeInfinity, 10));
        Assert.Equal(-1, OreHealth.Percent(5, 0));
        Assert.Equal(-1, OreHealth.Percent(5, double.PositiveInfinity));
        Assert.Equal(0, OreHealth.Percent(-3, 10));
        Assert.Equal(33, OreHealth.Percent(1, 3));
        Assert.Equal(100, OreHealth.Percent(150, 100));
        Assert.Equal(1, OreHealth.Percent(0.4, 100));
    }

    [Fact]
    public void ReadRockAreasSumsAreas() {
        // Empty data means a full rock, 100, unless area health is 0. With data, 25 + 50 + 0 = 75
        // of 3 × 50 = 150 gives 50, and a negative area counts as 0, so 50 + 0 of 100 also gives
        // 50.
        Assert.Equal(100, OreHealth.ReadRockAreas("", 50f));
        Assert.Equal(-1, OreHealth.ReadRockAreas("", 0f));
        Assert.Equal(50, OreHealth.ReadRockAreas(Areas(3, 25f, 50f, 0f), 50f));
        Assert.Equal(50, OreHealth.ReadRockAreas(Areas(2, 50f, -30f), 50f));
        // Text that is not base64, six zero bytes, a zero count, a count above the values given
        // and a NaN area all give -1.
        Assert.Equal(-1, OreHealth.ReadRockAreas("not base64!", 50f));
        Assert.Equal(-1, OreHealth.ReadRockAreas(Convert.ToBase64String(new byte[6]), 50f));
        Assert.Equal(-1, OreHealth.ReadRockAreas(Areas(0), 50f));
        Assert.Equal(-1, OreHealth.ReadRockAreas(Areas(3, 10f, 10f), 50f));
        Assert.Equal(-1, OreHealth.ReadRockAreas(Areas(1, float.NaN), 50f));
    }

    [Fact]
    public void TryReadRockHealthGivesDisplayTotals() {
        // Display totals round up: 10.2 + 20 + 0 = 30.2 gives 31, and the maximum is 3 × 50 = 150.
        Assert.True(OreHealth.TryReadRockHealth(Areas(3, 10.2f, 20f, 0f), 50f, out int health, out int maximum));
        Assert.Equal(31, health);
        Assert.Equal(150, maximum);
        // Unlike ReadRockAreas, empty data gives false here. So does an area health whose total
        // passes the int range.
        Assert.False(OreHealth.TryReadRockHealth("", 50f, out _, out _));
        Assert.False(OreHealth.TryReadRockHealth(Areas(1, 10f), 3e9f, out _, out _));
    }

    /// <summary>
    /// The count and the values are written separately, so a test can give a count that does not
    /// match the values, as the bad-input cases need.
    /// </summary>
    private static string Areas(int count, params float[] values) {
        MemoryStream stream = new MemoryStream();
        BinaryWriter writer = new BinaryWriter(stream);
        writer.Write(count);
        foreach (float value in values) writer.Write(value);
        writer.Flush();
        return Convert.ToBase64String(stream.ToArray());
    }
}
