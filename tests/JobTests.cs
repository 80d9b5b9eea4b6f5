/*
 * Starts a dedicated server and one or two clients as child processes, sends them text commands
 * and asserts on their output lines, map listings and the files they leave on disk. Most tests act
 * on one client and then wait on another client's map with MapShows, MapLacks or MapUntil until
 * the effect arrives. This lets delays between processes be absorbed by waiting instead of by
 * fixed sleeps. Stored reads the server's saved pin store straight from disk, so a test can wait
 * on what the server persisted rather than on what a client shows.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace PelraNix.Tests;

/// <summary>
/// One test a job, run through the built host as players run it: a dedicated server and clients
/// as child processes, driven by their commands. Object ids are those of example/world.txt.
/// </summary>
public class JobTests {
    /// <summary>
    /// Counts the listing lines that contain text. The tests use it to require exactly one pin, for
    /// example that a marker found by two clients is not listed twice.
    /// </summary>
    private static int Count(string[] pins, string text) { return pins.Count(pin => pin.Contains(text)); }

    /// <summary>
    /// The records in a saved store, none while it has not been written.
    /// </summary>
    private static PinRecord[] Stored(string store) {
        // A store not yet written yields an empty array, so WaitUntil predicates can call this
        // before the first save without throwing.
        if (!File.Exists(store)) return new PinRecord[0];
        using var reader = new BinaryReader(new MemoryStream(File.ReadAllBytes(store)));
        // Skips the 12-byte header, which the version-one test writes as an Int32 version and an
        // Int64, so the Int32 record count follows it.
        reader.ReadBytes(12);
        // Reads exactly that many records with the default Read, the form that includes the ore
        // prefab.
        return Enumerable.Range(0, reader.ReadInt32()).Select(index => PinRecord.Read(reader)).ToArray();
    }

    [Fact]
    public void StartBindsSettingsAndResolvesHooks() {
        // With bob: false the session runs the server and Alice only.
        using var session = new Session(bob: false);
        Assert.Contains(session.Alice.Lines, line => line.Contains("Shared pin hooks resolved"));
        // Each setting must appear with this value in the config file the server wrote, showing
        // the plugin bound it on start.
        string config = File.ReadAllText(Path.Combine(session.ServerData, "config", "dalvino.valheim.pelranix.cfg"));
        foreach (var setting in new[] { "StrikeThroughThreshold = -1", "RemoveDepletedOrePins = true", "ShareShipsCartsAndPortals = true", "ShareArtisanMarkers = true" })
            Assert.Contains(setting, config);
    }

    [Fact]
    public void StartWithoutTalmeVikStaysOff() {
        // Loading only "ssm" leaves out talmevik, so the hook cannot resolve and the plugin must
        // say it stayed off.
        using var session = new Session(aliceMods: "ssm", bob: false);
        Assert.Contains(session.Alice.Lines, line => line.Contains("Shared pins disabled because a required hook could not be resolved"));
    }

    [Fact]
    public void StoreSurvivesRestartAndABadFileIsLeftAlone() {
        // All three server runs share one data folder, so the store file carries over from one run
        // to the next.
        int port = Peer.FreePort();
        string data = Peer.NewDataFolder(), store = Path.Combine(data, "Midgard.talmevik-shared-pins");
        using (var server = Peer.Server(data, port))
        using (var alice = Peer.Client("Alice", Path.Combine(data, "alice"), port)) {
            alice.Send("pin 10 10 Icon1 Home");
            // The first pin serves only to show that a periodic save has happened, so the next pin
            // falls into a later interval that no periodic save has covered yet.
            Peer.WaitUntil(() => File.Exists(store), 10);
            // Within the 3 s between saves, so only the save on shutdown keeps it.
            alice.Send("pin 20 20 Icon1 Mine");
            // The wait and the map listing give the server time to take the second pin before the
            // using block ends both processes.
            alice.Send("wait 1");
            alice.Map();
        }
        // Bob is new to the world, so he can only see "Mine" if the shutdown save stored it.
        using (var server = Peer.Server(data, port)) {
            using var bob = Peer.Client("Bob", Path.Combine(data, "bob"), port);
            bob.MapShows("pin Icon1 \"Mine\" (20, 0, 20)");
        }
        // A store that cannot be read must switch sharing off for this world and must not be
        // overwritten, which the byte-for-byte comparison below checks.
        File.WriteAllText(store, "bad");
        using (var server = Peer.Server(data, port)) Assert.Contains(server.Lines, line => line.Contains("Shared pins disabled for this world"));
        Assert.Equal("bad", File.ReadAllText(store));
    }

    [Fact]
    public void VersionOneStoreIsReadAndBackedUpOnce() {
        int port = Peer.FreePort();
        string data = Peer.NewDataFolder(), store = Path.Combine(data, "Midgard.talmevik-shared-pins");
        // The record is written without its ore prefab, as Write(writer, false) does, which is the
        // version-one record layout.
        var camp = new PinRecord { Id = Guid.NewGuid().ToString("N"), Name = "Old camp", X = 5, Z = 5, Icon = "Icon0" };
        using (var writer = new BinaryWriter(File.Create(store))) {
            // Version-one header: Int32 version 1, an Int64, then the Int32 record count of 1.
            writer.Write(1);
            writer.Write(4242L);
            writer.Write(1);
            camp.Write(writer, false);
        }
        using var server = Peer.Server(data, port);
        using var alice = Peer.Client("Alice", Path.Combine(data, "alice"), port);
        alice.MapShows("\"Old camp\" (5, 0, 5)");
        alice.Send("pin 9 9 Icon0 New");
        // Adding a pin makes the server save. The first save in the new format must keep the old
        // file as .v1.bak.
        Peer.WaitUntil(() => File.Exists(store + ".v1.bak"));
        // The rewritten store starts with Int32 version 2.
        Assert.Equal(2, BitConverter.ToInt32(File.ReadAllBytes(store), 0));
    }

    [Fact]
    public void JoiningClientGetsTheSnapshotInBatches() {
        // Without Artisan Mastery on the server there is no galleon mark, only these pins.
        using var session = new Session(bob: false, serverMods: "talmevik,ssm");
        // Places 50 pins along z = -50 at x = 0, 4, …, 196, cycling Icon0 to Icon4 and named Pin0
        // to Pin49.
        for (int i = 0; i < 50; i++) session.Alice.Send($"pin {i * 4} -50 Icon{i % 5} Pin{i}");
        session.Alice.Send("wait 1");
        // Ticks Pin0 at (0, -50). Waiting for one checked record in the saved store ensures the
        // tick reached the server before Bob joins, so his snapshot must carry it.
        session.Alice.Send("check 0 -50");
        string store = Path.Combine(session.ServerData, "Midgard.talmevik-shared-pins");
        Peer.WaitUntil(() => Stored(store).Count(pin => pin.Checked) == 1);
        // Bob joins only now, so he learns every pin from the snapshot rather than from live
        // updates.
        using var bob = Peer.Client("Bob", Path.Combine(session.Data, "bob"), session.Port, "talmevik,ssm");
        Assert.Contains(bob.Lines, line => line.Contains("snapshot received. 50 records."));
        // Waits for all 50 entries, since an earlier listing may show only part of the snapshot.
        var pins = bob.MapUntil(listing => listing.Length == 50);
        Assert.Contains("pin Icon0 \"Pin0\" (0, 0, -50) checked=True icon=Icon0", pins);
    }

    [Fact]
    public void ManualPinsEditsAndRemovalReachOthersAndBossPinsMerge() {
        using var session = new Session();
        session.Alice.Send("pin 10 10 Icon1 Home");
        session.Bob.MapShows("pin Icon1 \"Home\" (10, 0, 10) checked=False icon=Icon1");
        // The edit changes both the name and the icon. Bob must see both, and the pin's position
        // and unchecked state must stay the same.
        session.Alice.Send("edit 10 10 2 1 false Stash");
        session.Bob.MapShows("\"Stash\" (10, 0, 10) checked=False icon=bag");
        session.Alice.Send("check 10 10");
        session.Bob.MapShows("\"Stash\" (10, 0, 10) checked=True");
        session.Alice.Send("remove 10 10");
        session.Bob.MapLacks("Stash");
        // Bob removes a pin that Alice ticked a moment before: his stale removal is refused and the pin comes back.
        // The paused server takes the two in whichever order its connections deliver them, and a removal that
        // lands first wins, so then the case is tried again at a new spot.
        bool back = false;
        // Each attempt uses a fresh x (20, 30, 40), so pins left over from a try that lost cannot
        // match. The loop stops at the first attempt in which the pin comes back.
        for (int x = 20; !back && x < 50; x += 10) {
            session.Alice.Send($"pin {x} 20 Icon1 Cache{x}");
            session.Bob.MapShows($"Cache{x}");
            // Both commands queue up while the server is paused. The one-second sleep gives both
            // time to arrive before it resumes and handles them.
            session.Server.Pause(true);
            session.Alice.Send($"check {x} 20");
            session.Bob.Send($"remove {x} 20");
            Thread.Sleep(1000);
            session.Server.Pause(false);
            // An attempt ends either when Bob sees the pin restored with its tick, which sets
            // back, or when Alice's map loses it, meaning the removal won.
            Peer.WaitUntil(() => (back = session.Bob.Map().Any(pin => pin.Contains($"\"Cache{x}\" ({x}, 0, 20) checked=True")))
                || !session.Alice.Map().Any(pin => pin.Contains($"Cache{x}")));
        }
        // Fails only if the removal won in all three attempts.
        Assert.True(back);
        session.Alice.Send("pin 300 300 Boss Eikthyr");
        session.Bob.MapShows("Eikthyr");
        // Both clients pin the same boss at the same spot. The listing must settle on one Eikthyr,
        // so the two pins merge instead of doubling.
        session.Bob.Send("pin 300 300 Boss Eikthyr");
        session.Bob.MapUntil(pins => Count(pins, "Eikthyr") == 1);
    }

    [Fact]
    public void OreIsSharedFollowsHitsAndHidesWhenDepletedOrGone() {
        using var session = new Session();
        // Walking to (100, 100) finds the copper deposit for Alice, and it reaches Bob at 100%.
        session.Alice.Send("goto 100 100");
        session.Bob.MapShows("\"Copper deposit 100%\" (100, 0, 100)");
        // A hit of 100 takes the deposit to 75%. This matches the health read in
        // RockHealthIsReadThroughThePlugin, where 4242:1 drops from 300 to 225 of 300.
        session.Alice.Send("hit 4242:1 100");
        session.Bob.MapShows("\"Copper deposit 75%\"");
        session.Alice.MapUntil(pins => Count(pins, "Copper deposit") == 1);
        // Bob finds the shared deposit already known, so his scout does not discover it again.
        session.Bob.Send("goto 100 100");
        session.Bob.Send("wait 2");
        session.Bob.Map();
        // "SNO|" lines mark discoveries. None for Copper shows that Bob's scout took the shared
        // record as already known.
        Assert.DoesNotContain(session.Bob.Lines, line => line.Contains("SNO|Copper"));
        // Together with the first hit, these make 100 + 75 + 75 + 60 = 310 damage, at least the
        // 300 health, so the deposit is used up and must drop from Bob's map.
        foreach (var damage in new[] { 75, 75, 60 }) session.Alice.Send("hit 4242:1 " + damage);
        session.Bob.MapLacks("Copper deposit");
        session.Alice.Send("goto 300 -200");
        session.Bob.MapShows("(300, 0, -200)");
        // A destroy on the server must take the pin at (300, -200) off Bob's map.
        session.Server.Send("destroy 4242:3");
        session.Bob.MapLacks("(300, 0, -200)");
    }

    [Fact]
    public void LegacyOreIsCheckedByPositionAndTurnedOffWhenAbsent() {
        // A legacy discoveries line: tab-separated fields, with id "old", position 50, 0, 50 in
        // the fourth to sixth fields and the name last.
        using var session = new Session(bob: false, files: new[] { ("alice/talmevik/Alice.discoveries", "old\t0\t0\t50\t0\t50\t4242\t99\tCopper deposit\n") });
        var alice = session.Alice;
        alice.MapShows("\"Copper deposit\" (50, 0, 50)");
        // Standing at (50, 45), within reach of the recorded spot, lets the client check the
        // deposit by its position and turn it off when it is not there.
        alice.Send("goto 50 45");
        alice.MapLacks("(50, 0, 50)");
        // The third field of the legacy line goes from 0 to 1, so the file keeps the pin turned
        // off.
        Assert.Contains("old\t0\t1\t", File.ReadAllText(Path.Combine(session.Data, "alice/talmevik/Alice.discoveries")));
    }

    [Fact]
    public void DungeonsDocksAndPortsAreSharedUnderTheirBestName() {
        using var session = new Session();
        // Alice stands 20 units short of the entrance, and the pin must sit at the entrance (-200,
        // 100), not where she stands.
        session.Alice.Send("goto -200 80");
        session.Bob.MapShows("\"Burial Chambers\" (-200, 0, 100)");
        // Waits for Alice's own discovery line first, so the one-pin count runs only after both
        // her discovery and the shared copy could exist.
        Peer.WaitUntil(() => session.Alice.Lines.Any(line => line.EndsWith("SNO|Burial Chambers")));
        session.Alice.MapUntil(pins => Count(pins, "Burial Chambers") == 1);
        session.Alice.Send("goto 200 290");
        session.Bob.MapShows("\"Dock\" (200, 0, 300)");
        session.Alice.Send("goto 600 590");
        session.Bob.MapShows("\"Meadows Shipping Port\" (600, 0, 600)");
    }

    [Fact]
    public void LiveMarkersFollowTheirObject() {
        using var session = new Session();
        session.Alice.Send("goto 0 190");
        session.Bob.MapShows("\"Home\" (-10, 0, 196)");
        session.Bob.MapShows("\"Karve\" (0, 0, 200)");
        session.Alice.MapUntil(pins => Count(pins, "Karve") == 1);
        // Moving the object on the server must move Bob's pin along with it.
        session.Server.Send("move 4242:7 20 220");
        session.Bob.MapShows("\"Karve\" (20, 0, 220)");
        session.Server.Send("destroy 4242:7");
        session.Bob.MapLacks("Karve");
    }

    [Fact]
    public void LiveMarkersStayUnsharedWhenTheServerSaysSo() {
        // The server config is written before start, so the server starts with live-marker sharing
        // turned off.
        using var session = new Session(files: new[] { ("server/config/dalvino.valheim.pelranix.cfg", "[Live markers]\nShareShipsCartsAndPortals = false\n") });
        session.Alice.Send("goto 0 190");
        session.Alice.Send("wait 2");
        // The copper deposit acts as a barrier: once Bob sees it, anything Alice found earlier,
        // the Karve included, would already have reached him if it were shared.
        session.Alice.Send("goto 100 100");
        var pins = session.Bob.MapShows("Copper deposit");
        Assert.DoesNotContain(pins, pin => pin.Contains("Karve"));
    }

    [Fact]
    public void ArtisanMarkersAreSharedAndClientsWithoutTheOptionalModsStillShare() {
        using var session = new Session(bobMods: "talmevik,ssm");
        session.Bob.MapShows("(700, 0, 650)");
        session.Alice.Send("goto -400 -390");
        session.Bob.MapShows("\"Shipwreck\" (-400, 0, -400)");
        session.Bob.MapShows("\"Floating crate\" (-406, 0, -396)");
        session.Alice.MapUntil(pins => Count(pins, "\"Shipwreck\"") == 1);
        // Sharing must also work the other way, from the client that lacks the optional mods.
        session.Bob.Send("pin 5 5 Icon0 Camp");
        session.Alice.MapShows("\"Camp\" (5, 0, 5)");
    }

    [Fact]
    public void AioPortsGetAnchorPinsAndThePickerTakesClicks() {
        using var session = new Session();
        session.Alice.Send("goto 600 590");
        session.Bob.MapShows("\"Meadows Shipping Port\"");
        // On the large map the shared port pin must give way to an "Eastport" anchor pin at (602,
        // 598).
        session.Alice.Send("large");
        session.Alice.MapUntil(pins => pins.Any(pin => pin.Contains("\"Eastport\" (602, 0, 598)")) && Count(pins, "Meadows Shipping Port") == 0);
        session.Alice.Send("ports open");
        session.Alice.WaitFor(line => line.Contains("AIO Port Map has 1 eligible destinations"));
        // Polls the map command until the large map is centred on the port.
        session.Alice.Poll("map", line => line.StartsWith("map Large center (602, 0, 598)"));
        // The picker's entry and AIO's preview pin share a spot and an icon; port pins are never grouped.
        var pins = session.Alice.MapUntil(listing => Count(listing, "\"Eastport\" (602, 0, 598) checked=False icon=anchor") == 2);
        Assert.DoesNotContain(pins, pin => pin.EndsWith(" hidden"));
        // With the picker open, a click on the port spot goes to the picker, so no "Landing" pin
        // is made. A check there starts the shipping instead.
        session.Alice.Send("pin 602 598 Icon0 Landing");
        Assert.DoesNotContain(session.Alice.Map(), pin => pin.Contains("Landing"));
        session.Alice.Send("check 602 598");
        session.Alice.WaitFor(line => line.Contains("Shipping to Eastport"));
    }

    [Fact]
    public void GravePinIsSharedAndLeavesWithTheGrave() {
        using var session = new Session();
        session.Alice.Send("goto 30 30");
        // Dying makes a grave, and Bob must receive a Death pin at the grave's spot.
        session.Alice.Send("die");
        session.Bob.MapShows("pin Death \"Death\" (30, 0, 30)");
        // Looting the grave removes the pin for both players.
        session.Alice.Send("loot");
        Assert.DoesNotContain(session.Alice.Map(), pin => pin.Contains("Death"));
        session.Bob.MapLacks("Death");
        session.Alice.Send("goto 40 40");
        session.Alice.Send("die");
        session.Bob.MapShows("(40, 0, 40)");
        // Finds the new grave in the server's object listing. Its id is the second space-separated
        // field of that line.
        string grave = session.Server.Poll("objects", line => line.Contains("Player_tombstone (40, 0, 40)")).Split(' ')[1];
        session.Server.Send("destroy " + grave);
        session.Bob.MapLacks("(40, 0, 40)");
    }

    [Fact]
    public void AutomaticMarkersAreProtectedAndSharedPinsStayOutOfMapData() {
        using var session = new Session();
        session.Alice.Send("goto 100 100");
        session.Alice.Send("pin 10 10 Icon1 Home");
        session.Bob.MapShows("Copper deposit");
        session.Bob.MapShows("Home");
        // Bob pins "Camp" 2 units from the deposit, yet removing at (100, 100) must reach the
        // automatic ore pin and be refused.
        session.Bob.Send("pin 102 100 Icon0 Camp");
        session.Bob.Send("remove 100 100");
        Assert.Equal("removed False", session.Bob.WaitFor(line => line.StartsWith("removed")));
        // Checking the ore pin must leave it unchecked as well, and the nearby Camp pin must stay.
        session.Bob.Send("check 100 100");
        var pins = session.Bob.Map();
        Assert.Contains(pins, pin => pin.Contains("Copper deposit") && pin.Contains("checked=False"));
        Assert.Contains(pins, pin => pin.Contains("Camp"));
        // The shared manual pin "Home" must not be written into Bob's own map data.
        session.Bob.Send("mapdata");
        Assert.DoesNotContain("Home", session.Bob.WaitFor(line => line.StartsWith("mapdata")));
        // After a reload, each shared pin must show up again exactly once.
        session.Bob.Send("reload");
        session.Bob.MapUntil(listing => Count(listing, "Copper deposit") == 1 && Count(listing, "Home") == 1);
    }

    [Fact]
    public void TalmeVikStylesAnswerFromSharedManualPins() {
        using var session = new Session();
        session.Alice.Send("dialog 20 20 2 3 true Stash");
        session.Bob.MapShows("\"Stash\" (20, 0, 20) checked=False icon=bag");
        session.Bob.Send("style 20 20");
        // Bob's style query for the spot must answer with the values Alice set in her dialog, read
        // from the shared manual pin.
        Assert.Equal("style custom=2 color=3 marked=True hidden=False", session.Bob.WaitFor(line => line.StartsWith("style")));
    }

    [Fact]
    public void RockHealthIsReadThroughThePlugin() {
        using var session = new Session(bob: false);
        var alice = session.Alice;
        // 4242:1 starts at 300 health, and a hit of 100 leaves 225. On 4242:2 a hit of 30 leaves
        // 150 of 180.
        alice.Send("target 4242:1");
        Assert.EndsWith("health 300/300", alice.WaitFor(line => line.StartsWith("target")));
        alice.Send("hit 4242:1 100");
        alice.Send("target 4242:1");
        Assert.EndsWith("health 225/300", alice.WaitFor(line => line.StartsWith("target")));
        alice.Send("hit 4242:2 30");
        alice.Send("target 4242:2");
        Assert.EndsWith("health 150/180", alice.WaitFor(line => line.StartsWith("target")));
    }

    [Fact]
    public void DiscoveryKeepsToOreAndPlacesAndNamesTokensReadably() {
        // An old false discovery of the barrel, and the ship hidden before.
        using var session = new Session(bob: false, files: new[] {
            ("alice/talmevik/Alice.discoveries", "4242:5\t0\t0\t150\t0\t-100\t4242\t5\tBarrel\n"), ("alice/talmevik/Alice.hidden", "4242:7\n")
        });
        var alice = session.Alice;
        // Walking near the barrel at (150, -100) must not find it again.
        alice.Send("goto 150 -95");
        alice.Send("wait 2");
        alice.Send("goto -300 90");
        alice.WaitFor(line => line.EndsWith("SNO|Swamp Hut"));
        alice.Send("goto 0 190");
        var pins = alice.MapShows("\"Karve\"");
        Assert.DoesNotContain(pins, pin => pin.Contains("(150, 0, -100)") || pin.Contains("(156, 0, -104)"));
        // Only the Swamp Hut counts as a discovery on this walk, so exactly one "SNO|" line
        // appears.
        Assert.Single(alice.Lines, line => line.Contains("SNO|"));
        // The false barrel entry must be gone from the discoveries file.
        Assert.DoesNotContain("4242:5", File.ReadAllText(Path.Combine(session.Data, "alice/talmevik/Alice.discoveries")));
    }

    [Fact]
    public void ServerSideMapPinSharingIsOff() {
        using var session = new Session(bob: false);
        session.Alice.Send("pin 10 10 Icon0 Home");
        // Both upload and download must report that sharing is off, and ServerSideMap must log
        // nothing.
        session.Alice.Send("ssm upload");
        Assert.Equal("ssm sharing=False", session.Alice.WaitFor(line => line.StartsWith("ssm")));
        session.Alice.Send("ssm download");
        session.Alice.WaitFor(line => line.StartsWith("ssm"));
        Assert.DoesNotContain(session.Alice.Lines, line => line.StartsWith("[Info: ServerSideMap]"));
    }

    [Fact]
    public void PublicPositionAnnouncesTheCharacter() {
        using var session = new Session();
        session.Alice.Send("public on");
        string alice = session.Bob.Poll("players", line => line.StartsWith("player Alice") && line.EndsWith("public=True"));
        // Alice's public announcement must carry a character other than 0:0.
        Assert.DoesNotContain("character=0:0", alice);
    }
}
