// Stand-in for the TalmeVik UI companion's discoveries: the scout that finds ore deposits and
// dungeons near the player and pins them, and the live marks that follow ships, carts and portals.
// Each player's discoveries and hidden marks are kept in files under the data folder's talmevik/.
// It is not that mod.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using SeneaLUI.Net;
using SeneaLUI.Theme;
using UnityEngine;

namespace SeneaLUI.Map {
    public static class OreScout {
        public class Entry {
            public Minimap.PinData Pin;
            public string Id;
            public Vector3 Pos;
            public ZDOID Zdo;
            public bool Dungeon;
            public bool Off;
            public string Name;
        }

        /// <summary>
        /// Ore is keyed by its object id ("user:id"), a dungeon by "d" + x + "_" + z.
        /// </summary>
        public static Dictionary<string, Entry> Known = new Dictionary<string, Entry>(StringComparer.Ordinal);
        /// <summary>
        /// Every loaded rock, by its object id.
        /// </summary>
        public static Dictionary<string, Component> Live = new Dictionary<string, Component>(StringComparer.Ordinal);
        public static List<Location> Places = new List<Location>();
        private static Player _of;
        private static readonly HashSet<string> Kinds = new HashSet<string> { "ore", "dungeon" };

        internal static bool IsLoadedFor(Player player) { return _of == player; }

        internal static string FileOf(Player player, string kind) {
            return Path.Combine(Paths.BepInExRootPath, "talmevik", Game.instance.GetPlayerProfile().GetName() + "." + kind);
        }

        internal static void Load(Player player) {
            Known.Clear();
            _of = player;
            string file = FileOf(player, "discoveries");
            if (!File.Exists(file)) return;
            foreach (string line in File.ReadAllLines(file)) {
                string[] part = line.Split('\t');
                if (part.Length < 9) continue;
                Known[part[0]] = new Entry {
                    Id = part[0], Dungeon = part[1] == "1", Off = part[2] == "1",
                    Pos = new Vector3(Number(part[3]), Number(part[4]), Number(part[5])),
                    Zdo = part[6] == "0" && part[7] == "0" ? ZDOID.None : new ZDOID(long.Parse(part[6], CultureInfo.InvariantCulture), uint.Parse(part[7], CultureInfo.InvariantCulture)),
                    Name = part[8]
                };
            }
        }

        private static float Number(string text) { return float.Parse(text, CultureInfo.InvariantCulture); }

        public static void Save(Player player) {
            string file = FileOf(player, "discoveries");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllLines(file, Known.Values.Select(entry => string.Join("\t", entry.Id, entry.Dungeon ? "1" : "0", entry.Off ? "1" : "0",
                entry.Pos.x.ToString("R", CultureInfo.InvariantCulture), entry.Pos.y.ToString("R", CultureInfo.InvariantCulture), entry.Pos.z.ToString("R", CultureInfo.InvariantCulture),
                entry.Zdo.UserID.ToString(CultureInfo.InvariantCulture), entry.Zdo.ID.ToString(CultureInfo.InvariantCulture), entry.Name)));
        }

        public static bool Wanted(string kind) { return Kinds.Contains(kind); }

        /// <summary>
        /// Finds the rocks and wanted places near the player that are not known yet, then keeps the
        /// map in step: pins for known entries, current percents, and no ore or dungeon pin that
        /// no entry holds.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Refresh() {
            var map = Minimap.instance;
            var player = Player.m_localPlayer;
            if (!map || !player || _of != player || !Policy.CanOreDetect || !Plugin.OreDetect.Value) return;
            var here = player.transform.position;
            Live.Clear();
            foreach (var rock in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().Where(item => item is MineRock5 || item is MineRock || item is Destructible)) {
                var view = rock.GetComponent<ZNetView>();
                if (!view || !view.IsValid()) continue;
                var id = view.GetZDO().m_uid;
                Live[id.ToString()] = rock;
                var position = rock.transform.position;
                if (Known.ContainsKey(id.ToString()) || Utils.DistanceXZ(position, here) > Policy.OreRadius || NearKnown(position)) continue;
                Discover(player, position, rock, id, OreName(rock));
            }
            if (Wanted("dungeon"))
                foreach (var place in Places.Where(place => place).ToList()) {
                    var position = place.transform.position;
                    if (Utils.DistanceXZ(position, here) <= Policy.OreRadius + place.m_exteriorRadius && !Known.ContainsKey(DungeonKey(position)))
                        Discover(player, position, place, ZDOID.None, DungeonName(place));
                }
            foreach (var entry in Known.Values) {
                if (entry.Off || !Plugin.OrePin.Value) {
                    if (entry.Pin != null) map.RemovePin(entry.Pin);
                    entry.Pin = null;
                } else if (entry.Pin == null) Place(map, entry);
                else entry.Pin.m_name = Label(entry);
            }
            var held = new HashSet<Minimap.PinData>(Known.Values.Select(entry => entry.Pin).Where(pin => pin != null));
            foreach (var pin in map.Pins.Where(pin => (pin.m_type == MapPins.Ore || pin.m_type == MapPins.Dungeon) && !held.Contains(pin)).ToList()) map.RemovePin(pin);
        }

        private static string DungeonKey(Vector3 pos) { return "d" + Mathf.RoundToInt(pos.x) + "_" + Mathf.RoundToInt(pos.z); }

        /// <summary>
        /// Remembers a discovery, pins it, pings it in chat and saves.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Discover(Player player, Vector3 pos, Component target, ZDOID zdo, string name) {
            bool dungeon = target is Location;
            var entry = new Entry { Id = dungeon ? DungeonKey(pos) : zdo.ToString(), Pos = pos, Zdo = zdo, Dungeon = dungeon, Name = name };
            Known[entry.Id] = entry;
            if (Plugin.OrePin.Value) Place(Minimap.instance, entry);
            Chat.instance?.AddInworldText(null, 0L, pos, Talker.Type.Ping, Game.instance.GetPlayerProfile().GetName(), "SNO|" + name);
            Save(player);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Place(Minimap map, Entry entry) {
            var type = entry.Dungeon ? MapPins.Dungeon : MapPins.Ore;
            MapPins.Extend(map, (int)type + 1);
            entry.Pin = map.AddPin(entry.Pos, type, Label(entry), false, false, 0L, default(Splatform.PlatformUserID));
            entry.Pin.m_icon = Icons.Get(entry.Dungeon ? "dungeon" : "ore");
        }

        private static string Label(Entry entry) {
            int percent = !entry.Dungeon && Live.TryGetValue(entry.Id, out var rock) && rock ? Percent(rock) : -1;
            return percent >= 0 ? entry.Name + " " + percent + "%" : entry.Name;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Forget(Minimap.PinData pin) {
            var entry = Known.Values.FirstOrDefault(candidate => candidate.Pin == pin);
            if (entry != null) {
                Known.Remove(entry.Id);
                Save(_of);
            }
            Minimap.instance?.RemovePin(pin);
        }

        /// <summary>
        /// Health left of a rock in percent, -1 when it has no object.
        /// </summary>
        public static int Percent(Component rock) {
            var view = rock.GetComponent<ZNetView>();
            if (!view || !view.IsValid()) return -1;
            var zdo = view.GetZDO();
            double health, maximum;
            if (rock is MineRock5 deposit) {
                string saved = zdo.GetString(ZDOVars.s_health, "");
                if (saved.Length == 0) return 100;
                var reader = new BinaryReader(new MemoryStream(Convert.FromBase64String(saved)));
                int areas = reader.ReadInt32();
                health = Enumerable.Range(0, areas).Sum(area => Math.Max(0f, reader.ReadSingle()));
                maximum = areas * (double)Game.MineHealth(deposit.m_health);
            } else if (rock is MineRock vein) {
                health = Enumerable.Range(0, vein.m_hitAreas.Length).Sum(area => Math.Max(0f, zdo.GetFloat("Health" + area, vein.GetHealth())));
                maximum = vein.m_hitAreas.Length * (double)vein.GetHealth();
            } else if (rock is Destructible destructible) {
                maximum = Game.MineHealth(destructible.m_health);
                health = Math.Max(0f, zdo.GetFloat(ZDOVars.s_health, (float)maximum));
            } else return -1;
            if (maximum <= 0) return -1;
            return health > 0 ? Math.Max(1, (int)Math.Round(100 * health / maximum)) : 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string OreName(Component rock) {
            string name = rock is MineRock5 deposit ? deposit.m_name : rock is MineRock vein ? vein.m_name : rock.GetComponent<HoverText>()?.m_text ?? rock.name;
            return Localization.instance.Localize(name);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool NearKnown(Vector3 pos) {
            return Known.Values.Any(entry => !entry.Dungeon && (entry.Pos - pos).sqrMagnitude < 1f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string DungeonName(Location place) { return place.m_discoverLabel; }

        /// <summary>
        /// Takes every location with an interior as a place to discover.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void PlaceAwake(Location place) {
            if (place.m_hasInterior && !Places.Contains(place)) Places.Add(place);
        }
    }

    public static class LiveMarks {
        public class Track {
            public Minimap.PinData Pin;
            public ZDOID Id;
            public bool Hid;
        }

        public static Minimap.PinType PinShip = MapPins.Vehicle + 1;
        public static Minimap.PinType PinCart = MapPins.Vehicle + 2;
        public static Minimap.PinType PinPortal = MapPins.Vehicle + 3;
        /// <summary>
        /// By object id ("user:id"); a track stays while its object is loaded.
        /// </summary>
        public static Dictionary<string, Track> Tracks = new Dictionary<string, Track>(StringComparer.Ordinal);
        public static HashSet<string> Hidden = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<Minimap.PinType> Off = new HashSet<Minimap.PinType>();
        private const float Radius = 60f;

        public static bool On(Minimap.PinType type) { return !Off.Contains(type); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadHidden(Player player) {
            Hidden.Clear();
            string file = OreScout.FileOf(player, "hidden");
            if (File.Exists(file)) Hidden.UnionWith(File.ReadAllLines(file));
        }

        /// <summary>
        /// Hides a tracked pin, or shows it again, for good.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Toggle(Minimap map, Minimap.PinData pin) {
            var pair = Tracks.FirstOrDefault(item => item.Value.Pin == pin);
            if (pair.Value == null) return;
            if (!Hidden.Remove(pair.Key)) Hidden.Add(pair.Key);
            string file = OreScout.FileOf(Player.m_localPlayer, "hidden");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllLines(file, Hidden);
        }

        /// <summary>
        /// Starts tracking ships, carts and portals that come near the player and keeps a pin on
        /// each that is not hidden.
        /// </summary>
        internal static void Refresh(Minimap map, Player player) {
            var loaded = new HashSet<string>();
            foreach (var mover in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().Where(item => item is Ship || item is Vagon || item is TeleportWorld)) {
                var view = mover.GetComponent<ZNetView>();
                if (!view || !view.IsValid()) continue;
                string key = view.GetZDO().m_uid.ToString();
                var position = mover.transform.position;
                if (!Tracks.TryGetValue(key, out var track)) {
                    if (Utils.DistanceXZ(position, player.transform.position) > Radius) continue;
                    Tracks[key] = track = new Track { Id = view.GetZDO().m_uid };
                }
                loaded.Add(key);
                var type = mover is Ship ? PinShip : mover is Vagon ? PinCart : PinPortal;
                track.Hid = Hidden.Contains(key);
                if (track.Hid || !On(type)) {
                    if (track.Pin != null) map.RemovePin(track.Pin);
                    track.Pin = null;
                    continue;
                }
                string tag = view.GetZDO().GetString("tag", "");
                string name = mover is TeleportWorld ? (tag.Length > 0 ? tag : "$piece_portal") : mover.name.Replace("(Clone)", "");
                if (track.Pin == null) {
                    MapPins.Extend(map, (int)type + 1);
                    track.Pin = map.AddPin(position, type, name, false, false, 0L, default(Splatform.PlatformUserID));
                }
                track.Pin.m_pos = position;
                track.Pin.m_name = name;
            }
            foreach (var key in Tracks.Keys.Where(key => !loaded.Contains(key)).ToList()) {
                if (Tracks[key].Pin != null) map.RemovePin(Tracks[key].Pin);
                Tracks.Remove(key);
            }
        }
    }
}
