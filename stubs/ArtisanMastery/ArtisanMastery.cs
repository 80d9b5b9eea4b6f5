// Stand-in for the Artisan Mastery mod's map markers, written from what the plug-in calls: wrecks and
// floating crates that pin themselves on the map when a player comes near, and a navigation mark that
// follows the world's active galleon. It registers the galleon, wreck and crate prefabs. It is not
// that mod.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace Artisan_Mastery {
    [BepInPlugin("Dreanegade.Artisan_Mastery", "Artisan Mastery", "1.0.0")]
    public class Plugin : BaseUnityPlugin {
        private void Awake() {
            ZNetScene.AddPrefab("ShipGalleon_DO", prefab => { });
            foreach (var part in new[] { "Full", "Front", "Back" }) WaterContainerSpawner.AddPrefab("ShipwreckFloatingShip" + part + "_DO", "PinShipwreckShip_DO", "Shipwreck");
            foreach (var size in new[] { "Large", "Medium", "Small" }) WaterContainerSpawner.AddPrefab("ShipwreckFloatingCrate" + size + "_DO", "PinShipwreckCrate_DO", "Floating crate");
        }

        private void Update() { NavigationMarkTracker.Track(); }
    }

    public static class WaterContainerSpawner {
        public static Dictionary<string, Sprite> PinSprites = new[] { "PinShipwreckShip_DO", "PinShipwreckCrate_DO", "PinNavigationMark_DO" }.ToDictionary(name => name, name => new Sprite(name));

        internal static void AddPrefab(string name, string sprite, string label) {
            ZNetScene.AddPrefab(name, prefab => {
                var pin = prefab.AddComponent<WaterContainerPinComponent>();
                pin.PinSprite = sprite;
                pin.PinName = label;
            });
        }

        /// <summary>
        /// Pins its wreck or crate once the local player comes within 50 m, and unpins it when gone.
        /// </summary>
        public class WaterContainerPinComponent : MonoBehaviour {
            public Minimap.PinData Pin;
            public string PinSprite;
            public string PinName;

            private void Update() { if (Pin == null) TryCreatePin(); }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void TryCreatePin() {
                var map = Minimap.instance;
                var player = Player.m_localPlayer;
                if (!map || !player || Pin != null || Utils.DistanceXZ(player.transform.position, transform.position) > 50f) return;
                Pin = map.AddPin(transform.position, Minimap.PinType.Icon3, PinName, false, false, 0L, default(Splatform.PlatformUserID));
                Pin.m_icon = PinSprites[PinSprite];
            }

            private void OnDestroy() {
                if (Pin != null && Minimap.instance) Minimap.instance.RemovePin(Pin);
            }
        }
    }

    /// <summary>
    /// On a client, keeps one pin on the world's active galleon, with its ship id.
    /// </summary>
    public static class NavigationMarkTracker {
        private const string Galleon = "ShipGalleon_DO";
        public static Minimap.PinData _pin;
        public static string _trackedShipId;
        private static readonly List<ZDO> Galleons = new List<ZDO>();
        private static int sector;

        public static Sprite GetPinSprite(string name) { return WaterContainerSpawner.PinSprites.TryGetValue(name, out var sprite) ? sprite : null; }

        internal static void Track() {
            var map = Minimap.instance;
            if (!map || ZDOMan.instance == null || !ZDOMan.instance.GetAllZDOsWithPrefabIterative(Galleon, Galleons, ref sector)) return;
            var active = Galleons.FirstOrDefault(zdo => zdo.IsValid() && zdo.GetBool("navigation_mark_active") && zdo.GetString("navigation_mark_ship_id").Length > 0);
            Galleons.Clear();
            sector = 0;
            if (active == null) {
                if (_pin != null) map.RemovePin(_pin);
                _pin = null;
                _trackedShipId = null;
                return;
            }
            _trackedShipId = active.GetString("navigation_mark_ship_id");
            if (_pin == null) {
                _pin = map.AddPin(active.GetPosition(), Minimap.PinType.Icon3, "", false, false, 0L, default(Splatform.PlatformUserID));
                _pin.m_icon = GetPinSprite("PinNavigationMark_DO");
            }
            _pin.m_pos = active.GetPosition();
        }
    }
}
