// Stand-in for the "TalmeVik UI" companion mod (namespace SeneaLUI), written from what the plug-in
// calls: its settings, server policy, icons, target health view, and on clients a scout that
// discovers ore and dungeons and tracks ships, carts and portals once a second. It is not that mod.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using SeneaLUI.Map;
using UnityEngine;

namespace SeneaLUI {
    [BepInPlugin("talmeVik.valheim.ui", "TalmeVik UI", "1.2.8")]
    public class Plugin : BaseUnityPlugin {
        private float nextRefresh;

        public static ConfigEntry<bool> OreDetect { get; private set; }
        public static ConfigEntry<bool> OrePin { get; private set; }
        public static ConfigEntry<int> OreThreshold { get; private set; }

        private void Awake() {
            OreDetect = Config.Bind("Ore", "OreDetect", true, "Discover ore deposits and dungeons near the player.");
            OrePin = Config.Bind("Ore", "OrePin", true, "Show discoveries on the map.");
            OreThreshold = Config.Bind("Ore", "OreThreshold", 5, "Percentage at or below which an ore pin is struck through.");
            var harmony = new Harmony("talmeVik.valheim.ui");
            harmony.Patch(AccessTools.Method(typeof(Location), "Awake"), postfix: new HarmonyMethod(typeof(Plugin), nameof(LocationAwake)));
            harmony.Patch(AccessTools.Method(typeof(Minimap), "UpdatePins"), postfix: new HarmonyMethod(typeof(Plugin), nameof(PinsUpdated)));
        }

        private static void LocationAwake(Location __instance) { OreScout.PlaceAwake(__instance); }
        private static void PinsUpdated(Minimap __instance) { MapPins.Style(__instance); }

        private void Update() {
            var map = Minimap.instance;
            var player = Player.m_localPlayer;
            if (!map || !player || Time.time < nextRefresh) return;
            nextRefresh = Time.time + 1f;
            if (!OreScout.IsLoadedFor(player)) {
                OreScout.Load(player);
                LiveMarks.LoadHidden(player);
            }
            OreScout.Refresh();
            LiveMarks.Refresh(map, player);
        }
    }
}

namespace SeneaLUI.Net {
    /// <summary>
    /// What the server allows: ore detection, and its radius.
    /// </summary>
    public static class Policy {
        public static bool CanOreDetect { get; set; } = true;
        public static float OreRadius { get; set; } = 30f;
    }
}

namespace SeneaLUI.Theme {
    /// <summary>
    /// One blank placeholder sprite a key.
    /// </summary>
    public static class Icons {
        private static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>(StringComparer.Ordinal);

        public static Sprite Get(string key) {
            if (!Sprites.TryGetValue(key, out var sprite)) Sprites[key] = sprite = new Sprite(key);
            return sprite;
        }
    }
}

namespace SeneaLUI.Hud {
    /// <summary>
    /// Reads a target's health for the target view. It knows destructibles only.
    /// </summary>
    public static class TargetHpView {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool ReadRaw(Component target, ref int health, ref int maximum) {
            var destructible = target.GetComponentInParent<Destructible>();
            var view = target.GetComponentInParent<ZNetView>();
            if (!destructible || !view || !view.IsValid()) return false;
            float full = Game.MineHealth(destructible.m_health);
            health = (int)Math.Ceiling(view.GetZDO().GetFloat(ZDOVars.s_health, full));
            maximum = (int)Math.Ceiling(full);
            return true;
        }
    }
}
