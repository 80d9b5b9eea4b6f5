// Stand-in for the ServerSideMap mod's pin sharing, written from what the plug-in calls: clients send
// their saved pins to the server when they join and on upload, the server keeps them and answers
// with all it holds, and clients add the pins they lack. It is not that mod.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace ServerSideMap {
    [BepInPlugin("eu.mydayyy.plugins.serversidemap", "ServerSideMap", "1.3.14")]
    public class Plugin : BaseUnityPlugin {
        internal static ConfigEntry<bool> SharePins;
        internal static BepInEx.Logging.ManualLogSource Log;

        private void Awake() {
            SharePins = Config.Bind("General", "SharePins", true, "Share map pins with every player through the server.");
            Log = Logger;
        }

        private void Update() { InitialPinSync.Tick(); }
    }

    public static class Store {
        internal static readonly List<(string Name, int Type, Vector3 Pos)> ServerPins = new List<(string, int, Vector3)>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsSharingPin() { return Plugin.SharePins.Value; }
    }

    public static class InitialPinSync {
        private const string Upload = "ServerSideMap_UploadPins", Pins = "ServerSideMap_Pins", Request = "ServerSideMap_RequestPins";
        private static readonly HashSet<ZRpc> Registered = new HashSet<ZRpc>();
        private static bool sent;

        /// <summary>
        /// Registers the handlers on every new connection; a client sends its pins once, when it
        /// first has a map and a ready server.
        /// </summary>
        internal static void Tick() {
            var net = ZNet.instance;
            if (!net) return;
            foreach (var peer in net.GetPeers().Where(peer => Registered.Add(peer.m_rpc))) {
                if (net.IsServer()) {
                    peer.m_rpc.Register<ZPackage>(Upload, (rpc, package) => {
                        foreach (var pin in Read(package)) if (!Store.ServerPins.Any(known => Utils.DistanceXZ(known.Pos, pin.Pos) < 1f)) Store.ServerPins.Add(pin);
                        SendPins(rpc);
                    });
                    peer.m_rpc.Register<ZPackage>(Request, (rpc, package) => SendPins(rpc));
                } else peer.m_rpc.Register<ZPackage>(Pins, OnReceiveInitialDataPin);
            }
            if (!sent && !net.IsServer() && Minimap.instance && net.GetPeers().Any(peer => peer.m_server && peer.IsReady())) {
                sent = true;
                SendPinsToServer();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SendPinsToServer() {
            if (!Store.IsSharingPin()) return;
            var pins = Minimap.instance.Pins.Where(pin => pin.m_save).Select(pin => (pin.m_name, (int)pin.m_type, pin.m_pos)).ToList();
            Plugin.Log.LogInfo("Sending " + pins.Count + " pins to the server");
            ToServer(Upload, pins);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnReceiveInitialDataPin(ZRpc rpc, ZPackage package) {
            var map = Minimap.instance;
            if (!map) return;
            var added = Read(package).Where(pin => !map.Pins.Any(known => Utils.DistanceXZ(known.m_pos, pin.Pos) < 1f)).ToList();
            foreach (var pin in added) map.AddPin(pin.Pos, (Minimap.PinType)pin.Type, pin.Name, true, false, 0L, default(Splatform.PlatformUserID));
            Plugin.Log.LogInfo("Received shared pins, " + added.Count + " new");
        }

        internal static void ToServer(string name, List<(string Name, int Type, Vector3 Pos)> pins) {
            var server = ZNet.instance.GetPeers().FirstOrDefault(peer => peer.m_server);
            if (server == null) return;
            var package = new ZPackage();
            Write(package, pins);
            server.m_rpc.Invoke(name, package);
        }

        private static void SendPins(ZRpc rpc) {
            var package = new ZPackage();
            Write(package, Store.ServerPins);
            rpc.Invoke(Pins, package);
        }

        private static void Write(ZPackage package, List<(string Name, int Type, Vector3 Pos)> pins) {
            package.Write(pins.Count);
            foreach (var pin in pins) {
                package.Write(pin.Name);
                package.Write(pin.Type);
                package.Write(pin.Pos);
            }
        }

        private static List<(string Name, int Type, Vector3 Pos)> Read(ZPackage package) {
            var pins = new List<(string, int, Vector3)>();
            for (int count = package.ReadInt(); count > 0; count--) pins.Add((package.ReadString(), package.ReadInt(), package.ReadVector3()));
            return pins;
        }
    }

    public static class UtilityPin {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UploadAllPins() {
            var pins = Minimap.instance.Pins.Where(pin => pin.m_save).Select(pin => (pin.m_name, (int)pin.m_type, pin.m_pos)).ToList();
            Plugin.Log.LogInfo("Uploading " + pins.Count + " pins to the server");
            InitialPinSync.ToServer("ServerSideMap_UploadPins", pins);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DownloadPins() {
            Plugin.Log.LogInfo("Downloading the server's pins");
            InitialPinSync.ToServer("ServerSideMap_RequestPins", new List<(string, int, Vector3)>());
        }
    }
}
