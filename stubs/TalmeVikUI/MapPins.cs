// Stand-in for the TalmeVik UI companion's map pins: its pin types beyond the game's, per-position
// pin styles (custom icon, tint, compass flag), its own pin icons drawn over the map's, grouping of
// nearby automatic pins, the pin dialog and the pin list. It is not that mod.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using SeneaLUI.Theme;
using UnityEngine;
using UnityEngine.UI;

namespace SeneaLUI.Map {
    public static class MapPins {
        public class PinUi {
            public Image Icon;
        }

        private sealed class PinStyle {
            internal int Custom, Color;
            internal bool? Compass;
        }

        private static readonly int GameTypes = Enum.GetValues(typeof(Minimap.PinType)).Length;
        /// <summary>
        /// Vehicle is followed by the live mark types, and Dungeon comes last.
        /// </summary>
        public static Minimap.PinType Ore = (Minimap.PinType)GameTypes;
        public static Minimap.PinType Vehicle = (Minimap.PinType)(GameTypes + 1);
        public static Minimap.PinType Dungeon = (Minimap.PinType)(GameTypes + 5);
        public static Dictionary<Minimap.PinData, PinUi> Uis = new Dictionary<Minimap.PinData, PinUi>();

        /// <summary>
        /// Custom icon ids 1 to 4 and the sprite each shows; 0 is none.
        /// </summary>
        internal static readonly string[] IconKeys = { "", "ore", "bag", "alert", "ship" };
        private static readonly Color[] Tints = {
            Color.white, new Color(1f, 0.3f, 0.3f), new Color(0.3f, 1f, 0.3f), new Color(0.3f, 0.5f, 1f),
            new Color(1f, 1f, 0.3f), new Color(1f, 0.5f, 0.1f), new Color(0.8f, 0.3f, 1f), Color.gray
        };
        private const float GroupRadius = 8f;
        private static readonly Dictionary<long, PinStyle> Styles = new Dictionary<long, PinStyle>();

        private static long Key(Vector3 pos) { return (long)Mathf.RoundToInt(pos.x) << 32 ^ Mathf.RoundToInt(pos.z); }
        private static PinStyle StyleAt(Vector3 pos, bool create) {
            if (!Styles.TryGetValue(Key(pos), out var style) && create) Styles[Key(pos)] = style = new PinStyle();
            return style;
        }

        /// <summary>
        /// Lets the map show pin types below count: the visibility table grows, and TalmeVik's own
        /// types get their icons.
        /// </summary>
        public static void Extend(Minimap map, int count) {
            var field = AccessTools.Field(typeof(Minimap), "m_visibleIconTypes");
            var visible = (bool[])field.GetValue(map);
            if (visible.Length < count) field.SetValue(map, visible.Concat(Enumerable.Repeat(true, count - visible.Length)).ToArray());
            var own = new[] { (Ore, "ore"), (Dungeon, "dungeon"), (Vehicle, "ship"), (LiveMarks.PinShip, "ship"), (LiveMarks.PinCart, "cart"), (LiveMarks.PinPortal, "portal") };
            foreach (var (type, key) in own)
                if ((int)type < count && !map.m_icons.Exists(icon => icon.m_name == type)) map.m_icons.Add(new Minimap.SpriteData { m_name = type, m_icon = Icons.Get(key) });
        }

        public static void Invalidate(Minimap.PinData pin) { Uis.Remove(pin); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int CustomOf(Vector3 pos) { return StyleAt(pos, false)?.Custom ?? 0; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int ColorOf(Vector3 pos) { return StyleAt(pos, false)?.Color ?? 0; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsMarked(Vector3 pos) { return StyleAt(pos, false)?.Compass == true; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsHidden(Vector3 pos) { return StyleAt(pos, false)?.Compass == false; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetCustom(Vector3 pos, int icon) { StyleAt(pos, true).Custom = icon; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetColor(Vector3 pos, int color) { StyleAt(pos, true).Color = color; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetOnCompass(Vector3 pos, bool onCompass) { StyleAt(pos, true).Compass = onCompass; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RemoveCustom(Minimap.PinData pin, Vector3 pos) { Styles.Remove(Key(pos)); }

        /// <summary>
        /// Automatic pins (those the map does not save) group with their neighbours.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Groupable(Minimap.PinData pin) { return !pin.m_save; }

        /// <summary>
        /// Runs after the map updated its pins: a groupable pin near a shown one with the same icon
        /// is hidden, and every shown pin gets TalmeVik's icon in its style's sprite and tint.
        /// </summary>
        internal static void Style(Minimap map) {
            var leaders = new List<Minimap.PinData>();
            foreach (var stale in Uis.Keys.Except(map.Pins).ToList()) Uis.Remove(stale);
            foreach (var pin in map.Pins) {
                if (!pin.m_uiElement || !pin.m_uiElement.activeInHierarchy) continue;
                if (Groupable(pin)) {
                    if (leaders.Any(leader => leader.m_icon == pin.m_icon && Utils.DistanceXZ(leader.m_pos, pin.m_pos) < GroupRadius)) {
                        pin.m_uiElement.SetActive(false);
                        continue;
                    }
                    leaders.Add(pin);
                }
                if (!Uis.TryGetValue(pin, out var view)) Uis[pin] = view = new PinUi { Icon = pin.m_uiElement.AddComponent<Image>() };
                int custom = CustomOf(pin.m_pos);
                view.Icon.sprite = custom > 0 && custom < IconKeys.Length ? Icons.Get(IconKeys[custom]) : pin.m_icon;
                view.Icon.color = Tints[Math.Min(Math.Max(ColorOf(pin.m_pos), 0), Tints.Length - 1)];
            }
        }
    }

    /// <summary>
    /// Names a new pin or edits one, with a custom icon, tint and compass flag.
    /// </summary>
    public class PinDialog {
        public class Flag {
            public bool Value { get; set; }
        }

        public static readonly PinDialog Instance = new PinDialog();
        /// <summary>
        /// The icon choices in the dialog's order, as custom icon ids.
        /// </summary>
        public static int[] Customs = { 0, 2, 3, 1, 4 };
        private int _selected, _color;
        private readonly Flag _compass = new Flag { Value = true };
        private Minimap.PinData _edit;
        private Vector3 _pos;
        private string _name = "";

        public bool Open { get; private set; }

        /// <summary>
        /// What a player does in the dialog: opens it on a pin (null for a new one at pos), fills it
        /// in and saves.
        /// </summary>
        public void Submit(Vector3 pos, Minimap.PinData edit, string name, int icon, int color, bool onCompass) {
            _pos = pos;
            _edit = edit;
            _name = name;
            _selected = Math.Max(0, Array.IndexOf(Customs, icon));
            _color = color;
            _compass.Value = onCompass;
            Open = true;
            Save();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save() {
            var map = Minimap.instance;
            if (!Open || !map) return;
            var pin = _edit ?? map.AddPin(_pos, Minimap.PinType.Icon3, _name, true, false, 0L, default(Splatform.PlatformUserID));
            pin.m_name = _name;
            MapPins.SetCustom(pin.m_pos, Customs[_selected]);
            MapPins.SetColor(pin.m_pos, _color);
            MapPins.SetOnCompass(pin.m_pos, _compass.Value);
            MapPins.Invalidate(pin);
            Open = false;
            _edit = null;
        }
    }

    /// <summary>
    /// The list of pins beside the map.
    /// </summary>
    public static class MapView {
        /// <summary>
        /// Redraws TalmeVik's icons at once instead of on the next map update.
        /// </summary>
        public static void RequestPins(Minimap map) { MapPins.Style(map); }

        /// <summary>
        /// The list's remove button: a discovery is forgotten, any other pin removed with its style.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RemoveListed(Minimap.PinData pin) {
            if (OreScout.Known.Values.Any(entry => entry.Pin == pin)) {
                OreScout.Forget(pin);
                return;
            }
            Minimap.instance.RemovePin(pin);
            MapPins.RemoveCustom(pin, pin.m_pos);
        }
    }
}
