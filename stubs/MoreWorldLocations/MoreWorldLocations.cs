// Stand-in for the More World Locations AIO mod's shipping ports, written from what the plug-in calls:
// the shipping port location and its port object (name and GUID), ports a player knows once near,
// anchor pins for known ports, and the port picker on the large map. It is not that mod.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace More_World_Locations_AIO {
    [BepInPlugin("warpalicious.More_World_Locations_AIO", "More World Locations AIO", "1.0.0")]
    public class Plugin : BaseUnityPlugin {
        private float nextUpdate;

        private void Awake() {
            ZNetScene.AddPrefab("MWL_Port1", prefab => ZNetScene.AddLocation(prefab, "$location_mwl_port", 20f, false));
            ZNetScene.AddPrefab(ShipmentManager.PortPrefab, prefab => prefab.AddComponent<Port>());
        }

        private void Update() {
            var map = Minimap.instance;
            var player = Player.m_localPlayer;
            if (!map || !player || Time.time < nextUpdate) return;
            nextUpdate = Time.time + 1f;
            KnownPorts.Learn(player);
            Traders.MinimapTraderIcons.UpdateAnchors(map);
        }
    }

    public class PortID {
        public PortID(string guid, string name) {
            GUID = guid;
            Name = name;
        }

        public string GUID;
        public string Name;
    }

    public class Port : MonoBehaviour {
        public class PortInfo {
            public Vector3 position;
            public PortID portID;
        }

        public static class PortVars {
            public static int Name = "portName".GetStableHashCode();
            public static int GUID = "portGUID".GetStableHashCode();
        }

        internal static PortInfo Of(ZDO zdo) {
            return new PortInfo { position = zdo.GetPosition(), portID = new PortID(zdo.GetString(PortVars.GUID, ""), zdo.GetString(PortVars.Name, "")) };
        }
    }

    public static class ShipmentManager {
        internal const string PortPrefab = "MWL_PortShipment";

        public static IEnumerable<ZDO> GetPorts() {
            var ports = new List<ZDO>();
            int sector = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(PortPrefab, ports, ref sector)) { }
            return ports;
        }
    }

    public static class KnownPorts {
        private static readonly HashSet<string> Known = new HashSet<string>(StringComparer.Ordinal);

        public static bool IsKnownPort(Player player, PortID port) { return Known.Contains(port.GUID); }

        /// <summary>
        /// A port within 50 m of the player becomes known.
        /// </summary>
        internal static void Learn(Player player) {
            foreach (var port in ShipmentManager.GetPorts().Select(Port.Of))
                if (Utils.DistanceXZ(port.position, player.transform.position) <= 50f && Known.Add(port.portID.GUID))
                    Console.WriteLine("message: Port discovered: " + port.portID.Name);
        }

        internal static IEnumerable<Port.PortInfo> For(Player player) {
            return ShipmentManager.GetPorts().Select(Port.Of).Where(port => IsKnownPort(player, port.portID));
        }
    }

    /// <summary>
    /// The port picker: on the large map, a pin for each known port; a click on one ships there.
    /// </summary>
    public static class PortMap {
        public class PortEntry {
            public Minimap.PinData Pin;
            public Port.PortInfo Info;
        }

        public class LeftClickTeleports {
            /// <summary>
            /// A click on an entry while the picker is open ships to it, and the map does nothing else.
            /// </summary>
            public static bool Prefix() {
                if (!IsOpen) return true;
                var pointer = ZInput.pointerPosition;
                var entry = EntryNear(new Vector3(pointer.x, 0f, pointer.y));
                if (entry == null) return true;
                Console.WriteLine("message: Shipping to " + entry.Info.portID.Name);
                Close();
                return false;
            }
        }

        /// <summary>
        /// The mod takes the first pin type past the game's.
        /// </summary>
        public static int s_pinType = Enum.GetValues(typeof(Minimap.PinType)).Length;
        public static List<PortEntry> s_entries = new List<PortEntry>();

        public static bool IsOpen { get; private set; }

        public static void Open() {
            var map = Minimap.instance;
            Close();
            map.SetMapMode(Minimap.MapMode.Large);
            foreach (var port in KnownPorts.For(Player.m_localPlayer))
                s_entries.Add(new PortEntry { Info = port, Pin = map.AddPin(port.position, (Minimap.PinType)s_pinType, port.portID.Name, false, false, 0L, default(Splatform.PlatformUserID)) });
            IsOpen = true;
        }

        public static void Close() {
            var map = Minimap.instance;
            foreach (var entry in s_entries) map.RemovePin(entry.Pin);
            s_entries.Clear();
            if (PortUI.m_tempPin != null) map.RemovePin(PortUI.m_tempPin);
            PortUI.m_tempPin = null;
            IsOpen = false;
        }

        public static PortEntry EntryNear(Vector3 position) {
            return s_entries.Where(entry => Utils.DistanceXZ(entry.Info.position, position) < 10f).OrderBy(entry => Utils.DistanceXZ(entry.Info.position, position)).FirstOrDefault();
        }

        /// <summary>
        /// The nearest anchor pin within 10 m that is not excluded.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Minimap.PinData FindLocationPin(Minimap map, Vector3 position, HashSet<Minimap.PinData> exclude) {
            var pins = (Dictionary<Vector3, Minimap.PinData>)AccessTools.Field(typeof(Minimap), "m_locationPins").GetValue(map);
            return pins.Values.Where(pin => pin.m_icon == Traders.MinimapTraderIcons.achorSprite && !exclude.Contains(pin) && Utils.DistanceXZ(pin.m_pos, position) < 10f)
                .OrderBy(pin => Utils.DistanceXZ(pin.m_pos, position)).FirstOrDefault();
        }
    }

    /// <summary>
    /// The shipping window; its map button opens the picker with a preview pin on the nearest known port.
    /// </summary>
    public static class PortUI {
        public static Minimap.PinData m_tempPin;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnMapButton() {
            var player = Player.m_localPlayer;
            PortMap.Open();
            var nearest = KnownPorts.For(player).OrderBy(port => Utils.DistanceXZ(port.position, player.transform.position)).FirstOrDefault();
            if (nearest != null) m_tempPin = Minimap.instance.AddPin(nearest.position, Minimap.PinType.Icon3, nearest.portID.Name, false, false, 0L, default(Splatform.PlatformUserID));
        }
    }
}

namespace More_World_Locations_AIO.Traders {
    /// <summary>
    /// A location pin with the anchor sprite on every known port that lacks one.
    /// </summary>
    public static class MinimapTraderIcons {
        public static Sprite achorSprite = new Sprite("aio_anchor");

        internal static void UpdateAnchors(Minimap map) {
            var pins = (Dictionary<Vector3, Minimap.PinData>)AccessTools.Field(typeof(Minimap), "m_locationPins").GetValue(map);
            var used = new HashSet<Minimap.PinData>();
            foreach (var port in KnownPorts.For(Player.m_localPlayer)) {
                var pin = PortMap.FindLocationPin(map, port.position, used);
                if (pin == null) {
                    pin = map.AddPin(port.position, Minimap.PinType.Icon3, "", false, false, 0L, default(Splatform.PlatformUserID));
                    pin.m_icon = achorSprite;
                    pins[port.position] = pin;
                }
                used.Add(pin);
            }
        }
    }
}
