/*
 * Unit tests of PinStore.Upsert, DeleteManual and ReconcileLegacyOre, each run against the fresh
 * store that xUnit's per-test instance provides. They fix the merge rules: a manual edit must
 * carry the revision it was based on, and ore percent only falls unless the caller has authority.
 * Dungeon names only improve, a full store takes updates but no new ids, and legacy ore records
 * are replaced in place.
 */
using Xunit;

namespace PelraNix.Tests;

public class PinStoreTests {
    private readonly PinStore store = new PinStore();

    /// <summary>
    /// Requires the upsert to be accepted and returns the record the store now holds for that id.
    /// </summary>
    private PinRecord Stored(PinRecord candidate, bool authoritative = false, bool verified = false) {
        Assert.True(store.Upsert(candidate, 10, out PinRecord current, authoritative, verified));
        return current;
    }

    private void Rejected(PinRecord candidate, bool authoritative = false, bool verified = false) {
        Assert.False(store.Upsert(candidate, 10, out _, authoritative, verified));
    }

    [Fact]
    public void ManualEditsNeedTheCurrentRevision() {
        PinRecord stale = Make.Manual();
        // An id the store does not hold must come with Revision 0; claiming revision 1 is refused,
        // and the store assigns 1 on insert.
        stale.Revision = 1;
        Rejected(stale);
        Assert.Empty(store.Pins);

        PinRecord current = Stored(Make.Manual());
        Assert.Equal(1, current.Revision);
        PinRecord edit = current.Copy();
        edit.Name = "Camp";
        current = Stored(edit);
        Assert.Equal((2, "Camp"), (current.Revision, current.Name));

        // The edit is still based on revision 1, now stale, so it is refused. An unchanged copy at
        // revision 2 is refused too, because nothing changed.
        edit.Name = "Other";
        Rejected(edit);
        Rejected(current.Copy());
        Assert.Equal((2, "Camp"), (store.Pins[edit.Id].Revision, store.Pins[edit.Id].Name));

        // The object reference counts as a change on its own.
        edit = current.Copy();
        edit.ObjectUser = 5; edit.ObjectId = 7;
        Assert.Equal(3, Stored(edit).Revision);
    }

    [Fact]
    public void InvalidCandidateIsRejectedButCurrentIsReturned() {
        PinRecord current = Stored(Make.Manual());
        PinRecord bad = current.Copy();
        bad.Color = 9;
        // A rejected invalid candidate still returns the stored record, which keeps its old Color.
        Assert.False(store.Upsert(bad, 10, out PinRecord returned));
        Assert.Same(current, returned);
        Assert.Equal(0, store.Pins[bad.Id].Color);
    }

    [Fact]
    public void DeleteManualNeedsManualPinAtSeenRevision() {
        PinRecord manual = Stored(Make.Manual());
        PinRecord ship = Stored(Make.Object(PinKind.Ship, 5, 7));
        // Deletion needs an existing manual pin whose revision, here 1, equals the one the caller
        // saw.
        Assert.False(store.DeleteManual(manual.Id, 0, out _));
        Assert.False(store.DeleteManual(ship.Id, 1, out _));
        Assert.False(store.DeleteManual("missing", 1, out _));
        Assert.True(store.DeleteManual(manual.Id, 1, out _));
        Assert.Equal(new[] { ship.Id }, store.Pins.Keys);
    }

    [Fact]
    public void OrePercentOnlyFallsWithoutAuthority() {
        Assert.False(Stored(Make.Ore(40)).Checked);

        PinRecord candidate = Make.Ore(60);
        candidate.Name = "Renamed"; candidate.Icon = PinRecord.MissingOreIcon;
        candidate.ObjectUser = 3; candidate.ObjectId = 9;
        // Without authority, a rise from 40 to 60 is refused even though other fields differ.
        Rejected(candidate);
        Rejected(Make.Ore(-1), true);

        // A fall to 30 is taken, but only the percent. The name, icon and object id stay as
        // stored.
        candidate.Percent = 30;
        PinRecord current = Stored(candidate);
        Assert.Equal((30, "Copper deposit", "", 0u), (current.Percent, current.Name, current.Icon, current.ObjectId));

        // Falling to 10 marks the deposit checked.
        current = Stored(Make.Ore(10));
        Assert.True(current.Checked);

        candidate.Percent = 90;
        // With authority the percent may rise to 90, and the candidate's icon and object id
        // replace the stored ones, which clears the check.
        current = Stored(candidate, true);
        Assert.Equal((90, PinRecord.MissingOreIcon, 9u, false), (current.Percent, current.Icon, current.ObjectId, current.Checked));
    }

    [Fact]
    public void MissingOreSeenAgainTakesIncomingPercent() {
        PinRecord missing = Make.Ore(0);
        missing.Icon = PinRecord.MissingOreIcon;
        Stored(missing);
        PinRecord again = missing.Copy();
        again.Percent = 50;
        // A verified sighting that still carries the missing icon is refused. A verified one at 70
        // without it clears the icon and takes 70.
        Rejected(again, false, true);

        PinRecord current = Stored(Make.Ore(70), false, true);
        Assert.Equal((70, "", false), (current.Percent, current.Icon, current.Checked));

        Stored(missing, true);
        // A missing deposit seen again in a verified sighting takes even Percent -1.
        current = Stored(Make.Ore(-1), false, true);
        Assert.Equal((-1, false), (current.Percent, current.Checked));
    }

    [Fact]
    public void DungeonNameOnlyImprovesWithHigherPriority() {
        // Both spots round to the key d:100:-21. The prefab name "Crypt2(Clone)" becomes "Burial
        // Chambers".
        PinRecord current = Stored(Make.Dungeon(100.4f, -20.6f, "x", "Crypt2(Clone)"));
        Assert.Equal("Burial Chambers", current.Name);

        Rejected(Make.Dungeon(99.6f, -21.4f, "x", "SunkenCrypt1"));
        // A DiscoveryLabel name beats the prefab name, and its markup is stripped. The stored
        // position stays at 100.4.
        current = Stored(Make.Dungeon(99.6f, -21.4f, "<b>Old Crypt</b>", DungeonNames.DiscoveryLabel));
        Assert.Equal(("Old Crypt", DungeonNames.DiscoveryLabel, 100.4f), (current.Name, current.Icon, current.X));

        Rejected(Make.Dungeon(100f, -21f, "Other Crypt", DungeonNames.DiscoveryLabel));
        Rejected(Make.Dungeon(100f, -21f, "Cave", DungeonNames.EntranceText));
        current = Stored(Make.Dungeon(100f, -21f, "Sunken Temple", DungeonNames.EntranceText));
        // The EntranceText name is the third accepted version, so the revision is 3.
        Assert.Equal(("Sunken Temple", DungeonNames.EntranceText, 3), (current.Name, current.Icon, current.Revision));
        Rejected(Make.Dungeon(100f, -21f, "Other Temple", DungeonNames.EntranceText));

        current = Stored(Make.Dungeon(0f, 0f, "Cave", "UnknownPrefab"));
        // An unknown prefab keeps the given name and an empty icon, and a second unknown prefab is
        // refused.
        Assert.Equal(("Cave", ""), (current.Name, current.Icon));
        Rejected(Make.Dungeon(0f, 0f, "Mine", "OtherPrefab"));
    }

    [Fact]
    public void FullStoreOnlyUpdatesAndReconcilesInPlace() {
        PinRecord legacy = Stored(Make.Object(PinKind.Ore, 5, 7));
        PinRecord first = Stored(Make.Manual());
        while (store.Pins.Count < PinStore.Capacity) Stored(Make.Manual());

        // At Capacity a new id is refused with no current record, while an edit to an existing pin
        // still goes through.
        Assert.False(store.Upsert(Make.Manual(), 10, out PinRecord current));
        Assert.Null(current);
        first = first.Copy();
        first.Name = "Camp";
        Stored(first);

        // Reconciling swaps the legacy record for the ore record, so the count stays at Capacity.
        Assert.True(store.ReconcileLegacyOre(legacy.Id, Make.Ore(50), 10, out PinRecord updated));
        Assert.Equal(50, updated.Percent);
        Assert.False(store.Pins.ContainsKey(legacy.Id));
        Assert.Equal(PinStore.Capacity, store.Pins.Count);
    }

    [Fact]
    public void ReconcileLegacyOreReplacesOnlyLegacyRecords() {
        PinRecord legacy = Stored(Make.Object(PinKind.Ore, 5, 7));
        PinRecord manual = Stored(Make.Manual());
        Stored(Make.Ore(20));

        PinRecord bad = Make.Ore(80);
        bad.Color = 9;
        // Refused for an invalid candidate, a candidate that is not ore-keyed, and ids that are
        // not legacy ore. All three records remain.
        Assert.False(store.ReconcileLegacyOre(legacy.Id, bad, 10, out PinRecord updated));
        Assert.False(store.ReconcileLegacyOre(legacy.Id, Make.Object(PinKind.Ore, 5, 8), 10, out updated));
        Assert.False(store.ReconcileLegacyOre(Make.Ore(0).Id, null, 10, out updated));
        Assert.False(store.ReconcileLegacyOre(manual.Id, null, 10, out updated));
        Assert.Equal(3, store.Pins.Count);

        // Stored with authority, so the percent may rise.
        Assert.True(store.ReconcileLegacyOre(legacy.Id, Make.Ore(80), 10, out updated));
        // The stored Ore(20) shares the key, so that record is updated to 80 and revision 2, and
        // the legacy record is dropped.
        Assert.Equal((80, 2), (updated.Percent, updated.Revision));
        Assert.Equal(2, store.Pins.Count);

        legacy = Stored(Make.Object(PinKind.Ore, 5, 7));
        // Nothing changes when 80 is already stored, so updated is null, yet the legacy record is
        // still removed.
        Assert.True(store.ReconcileLegacyOre(legacy.Id, Make.Ore(80), 10, out updated));
        Assert.Null(updated);
        Assert.False(store.Pins.ContainsKey(legacy.Id));
    }
}
