/*
 * Unit tests of PinRecord: validation, canonical keys, binary round trips, legacy ore matching,
 * the ore visibility policy, grave matching and which kinds are live. Make builds the records for
 * these tests and for PinStoreTests. Every non-manual record gets its Id from CanonicalId, because
 * IsValid rejects an id that differs from the key its kind and fields produce.
 */
using System;
using System.IO;
using Xunit;

namespace PelraNix.Tests;

internal static class Make {
    /// <summary>
    /// Manual ids are 32-digit GUIDs in the "N" format. IsValid rejects the hyphenated "D" form.
    /// </summary>
    internal static PinRecord Manual() {
        return new PinRecord { Kind = PinKind.Manual, Id = Guid.NewGuid().ToString("N") };
    }

    /// <summary>
    /// Takes the key from the fields as they are now, so it has to run after every field the key
    /// depends on is set.
    /// </summary>
    internal static PinRecord Canonical(PinRecord pin) {
        pin.Id = pin.CanonicalId;
        return pin;
    }

    internal static PinRecord Ore(int percent) {
        // Uses a fixed prefab and position, so every ore record made here has the same key, and
        // store tests update one record.
        return Canonical(new PinRecord { Kind = PinKind.Ore, OrePrefab = 26, X = 10f, Y = 2f, Z = -4f, Name = "Copper deposit", Percent = percent });
    }

    internal static PinRecord Object(PinKind kind, long user, uint id) {
        return Canonical(new PinRecord { Kind = kind, ObjectUser = user, ObjectId = id });
    }

    internal static PinRecord Dungeon(float x, float z, string name, string icon) {
        return Canonical(new PinRecord { Kind = PinKind.Dungeon, X = x, Z = z, Name = name, Icon = icon });
    }
}

public class PinRecordTests {
    [Fact]
    public void IsValidChecksIds() {
        PinRecord manual = Make.Manual();
        Assert.True(manual.IsValid());
        manual.Id = Guid.NewGuid().ToString("D");
        Assert.False(manual.IsValid());
        manual = Make.Manual();
        // Percent 0 makes a manual pin invalid, although the store tests accept ore records at 0.
        manual.Percent = 0;
        Assert.False(manual.IsValid());

        Assert.True(Make.Object(PinKind.Ship, 5, 7).IsValid());
        // An object kind needs both a nonzero user and a nonzero object id.
        Assert.False(Make.Object(PinKind.Ship, 5, 0).IsValid());
        Assert.False(Make.Object(PinKind.Ship, 0, 7).IsValid());
        PinRecord ship = Make.Object(PinKind.Ship, 5, 7);
        // A well-formed id still fails when it differs from CanonicalId, here "3:5:7".
        ship.Id = "3:5:8";
        Assert.False(ship.IsValid());
        PinRecord dungeon = Make.Dungeon(5f, 5f, "", "");
        Assert.True(dungeon.IsValid());
        // The canonical key for (5, 5) is "d:5:5", so "d:1:1" fails.
        dungeon.Id = "d:1:1";
        Assert.False(dungeon.IsValid());
    }

    [Fact]
    public void IsValidChecksBounds() {
        // The accepted ranges: Color 0 to 7, Percent at most 100, coordinates finite and within
        // ±50000, Name up to 200 characters and Icon up to 80.
        Assert.True(Valid(p => { p.Color = 7; p.Percent = 100; p.X = -50000f; p.Kind = PinKind.ArtisanCrate; }));
        Assert.False(Valid(p => p.Color = 8));
        Assert.False(Valid(p => p.Color = -1));
        Assert.False(Valid(p => p.Percent = 101));
        Assert.False(Valid(p => p.Percent = -2));
        Assert.False(Valid(p => p.Kind = (PinKind)9));
        Assert.False(Valid(p => p.Revision = -1));
        Assert.False(Valid(p => p.OrePrefab = 3));
        Assert.False(Valid(p => p.Z = float.NaN));
        Assert.False(Valid(p => p.X = float.PositiveInfinity));
        Assert.False(Valid(p => p.Y = 50001f));
        Assert.False(Valid(p => p.Name = new string('a', 201)));
        Assert.False(Valid(p => p.Icon = new string('a', 81)));
    }

    /// <summary>
    /// Recomputes the id after the change, so the bound alone, not a stale id, decides the result.
    /// </summary>
    private static bool Valid(Action<PinRecord> change) {
        PinRecord pin = Make.Object(PinKind.Ship, 5, 7);
        change(pin);
        return Make.Canonical(pin).IsValid();
    }

    [Fact]
    public void KeysFollowKindAndPosition() {
        // Dungeon keys round each coordinate to an integer, and half-way values go to the even
        // neighbour: 2.5 gives 2, 3.5 gives 4, -2.5 gives -2, and -0.3 gives 0 rather than -0.
        Assert.Equal("d:2:4", PinRecord.DungeonKey(2.5f, 3.5f));
        Assert.Equal("d:-2:1", PinRecord.DungeonKey(-2.5f, 0.51f));
        Assert.Equal("d:0:-3", PinRecord.DungeonKey(-0.3f, -3f));
        Assert.Equal("d:2:4", Make.Dungeon(2.5f, 3.5f, "", "").CanonicalId);
        // Ore keys write the prefab as 8 hex digits and each coordinate in shortest form, with -0
        // written as 0.
        Assert.Equal("o:0000001a:1.5:0:-2", PinRecord.OreKey(26, 1.5f, -0f, -2f));
        Assert.Equal("o:000000ff:0:0.1:0", PinRecord.OreKey(255, -0f, 0.1f, -0f));
        // Neighbouring floats give different keys, so ore keys do not round positions.
        Assert.NotEqual(PinRecord.OreKey(1, 1f, 0f, 0f), PinRecord.OreKey(1, MathF.BitIncrement(1f), 0f, 0f));
        Assert.Equal(PinRecord.OreKey(26, 10f, 2f, -4f), Make.Ore(50).CanonicalId);
        // Object keys are kind number, signed user and unsigned id; Ore is 1 and Ship is 3.
        Assert.Equal("1:5:7", Make.Object(PinKind.Ore, 5, 7).CanonicalId);
        Assert.Equal("3:-12:4294967295", Make.Object(PinKind.Ship, -12, uint.MaxValue).CanonicalId);
    }

    [Fact]
    public void WriteAndReadRoundTrip() {
        PinRecord ore = Make.Ore(42);
        ore.Revision = 3; ore.Icon = "ore:missing"; ore.Color = 5; ore.Checked = true;
        ore.ObjectUser = -9; ore.ObjectId = 11;
        AssertSame(ore, RoundTrip(ore, true));
        PinRecord ship = Make.Object(PinKind.Ship, 5, 7);
        AssertSame(ship, RoundTrip(ship, false));
        // Dropping the prefab leaves an ore record whose id is no longer canonical.
        Assert.Throws<InvalidDataException>(() => RoundTrip(ore, false));
    }

    private static PinRecord RoundTrip(PinRecord pin, bool withPrefab) {
        MemoryStream stream = new MemoryStream();
        // The one-argument Write includes the ore prefab, and Write(writer, false) leaves it out.
        // Each must be read back with the matching Read.
        if (withPrefab) pin.Write(new BinaryWriter(stream)); else pin.Write(new BinaryWriter(stream), false);
        stream.Position = 0;
        BinaryReader reader = new BinaryReader(stream);
        PinRecord read = withPrefab ? PinRecord.Read(reader) : PinRecord.Read(reader, false);
        // The reader must consume exactly the bytes that were written.
        Assert.Equal(stream.Length, stream.Position);
        return read;
    }

    private static void AssertSame(PinRecord expected, PinRecord actual) {
        Assert.True(expected.SameDisplay(actual));
        // The tuple covers the id, revision, object reference and prefab, on top of the visible
        // fields compared by SameDisplay.
        Assert.Equal((expected.Id, expected.Revision, expected.ObjectUser, expected.ObjectId, expected.OrePrefab),
            (actual.Id, actual.Revision, actual.ObjectUser, actual.ObjectId, actual.OrePrefab));
    }

    [Fact]
    public void LegacyOreMatchRankUsesDistanceAndNameStem() {
        PinRecord pin = new PinRecord { Kind = PinKind.Ore, X = 10f, Name = "Copper ore deposit" };
        // Ranks for a pin at x = 10: within 0.125 gives 3 with a matching stem ("copper" here,
        // compared case-insensitively) and 2 without. Within 2 gives 1 only with a match. A pin
        // 2.1 away gives 0 even with a match.
        Assert.Equal(3, pin.LegacyOreMatchRank(10.1f, 0f, 0f, "copper"));
        Assert.Equal(2, pin.LegacyOreMatchRank(10f, 0.125f, 0f, "Tin deposit"));
        Assert.Equal(1, pin.LegacyOreMatchRank(12f, 0f, 0f, "Copper ore"));
        Assert.Equal(0, pin.LegacyOreMatchRank(11f, 0f, 0f, "Tin"));
        Assert.Equal(0, pin.LegacyOreMatchRank(12.1f, 0f, 0f, "Copper"));
        pin.Name = " ";
        // Blank names never count as a match, so a close spot with blank names still ranks only 2.
        Assert.Equal(2, pin.LegacyOreMatchRank(10f, 0f, 0f, " "));
    }

    [Fact]
    public void ConsiderOreMatchKeepsBestAndFlagsTies() {
        string match = null;
        int best = 0;
        bool ambiguous = false;
        // Rank 0 is ignored. A higher rank replaces the match and clears ambiguity. An equal rank
        // keeps the first match but flags a tie.
        PinRecord.ConsiderOreMatch("a", 0, ref match, ref best, ref ambiguous);
        Assert.Equal((null, 0, false), (match, best, ambiguous));
        PinRecord.ConsiderOreMatch("b", 2, ref match, ref best, ref ambiguous);
        PinRecord.ConsiderOreMatch("c", 1, ref match, ref best, ref ambiguous);
        Assert.Equal(("b", 2, false), (match, best, ambiguous));
        PinRecord.ConsiderOreMatch("d", 2, ref match, ref best, ref ambiguous);
        Assert.Equal(("b", 2, true), (match, best, ambiguous));
        PinRecord.ConsiderOreMatch("e", 3, ref match, ref best, ref ambiguous);
        Assert.Equal(("e", 3, false), (match, best, ambiguous));
    }

    [Fact]
    public void OrePolicyHidesMissingAndDepletedOre() {
        PinRecord ore = Make.Ore(5);
        ore.Checked = true;
        Assert.False(ore.IsMissingOre);
        // A checked ore pin is hidden only when the flag asks for it. MissingOreIcon hides it
        // whatever the flag, and manual pins are never hidden by this policy.
        Assert.True(ore.IsHiddenByOrePolicy(true));
        Assert.False(ore.IsHiddenByOrePolicy(false));
        ore.Icon = PinRecord.MissingOreIcon;
        Assert.True(ore.IsMissingOre);
        Assert.True(ore.IsHiddenByOrePolicy(false));
        PinRecord manual = Make.Manual();
        manual.Icon = PinRecord.MissingOreIcon;
        manual.Checked = true;
        Assert.False(manual.IsMissingOre);
        Assert.False(manual.IsHiddenByOrePolicy(true));
    }

    [Fact]
    public void MatchesGraveNeedsManualDeathPinWithSameObject() {
        // A grave match needs a manual pin with the "Death" icon and the same nonzero object
        // reference.
        PinRecord grave = Make.Manual();
        grave.Icon = "Death"; grave.ObjectUser = 5; grave.ObjectId = 7;
        Assert.True(grave.MatchesGrave(5, 7));
        Assert.False(grave.MatchesGrave(5, 8));
        grave.ObjectUser = 0; grave.ObjectId = 0;
        Assert.False(grave.MatchesGrave(0, 0));
        grave = Make.Object(PinKind.Ship, 5, 7);
        grave.Icon = "Death";
        Assert.False(grave.MatchesGrave(5, 7));
        grave = Make.Manual();
        grave.ObjectUser = 5; grave.ObjectId = 7;
        Assert.False(grave.MatchesGrave(5, 7));
    }

    [Fact]
    public void OnlyObjectKindsFromShipOnAreLive() {
        foreach (PinKind kind in Enum.GetValues<PinKind>()) {
            // Every kind except Manual, Ore and Dungeon counts as live.
            bool live = kind != PinKind.Manual && kind != PinKind.Ore && kind != PinKind.Dungeon;
            Assert.Equal(live, new PinRecord { Kind = kind }.IsLive);
        }
    }
}
