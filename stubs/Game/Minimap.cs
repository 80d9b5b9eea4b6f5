// Stand-in for the game's minimap: its pins, their UI elements, pin naming, clicks and map data. The
// stand-in's map shows world coordinates directly, so a pointer at (x, y) points at world (x, 0, y).
// It is not the game's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace Splatform {
    public struct PlatformUserID { }
}

public static class ZInput {
    public static Vector3 pointerPosition;
}

public class Minimap : MonoBehaviour {
    public enum MapMode { None, Small, Large }

    public enum PinType {
        Icon0, Icon1, Icon2, Icon3, Icon4, Death, Bed, Shout, None, Boss, Player, RandomEvent, Ping, EventArea,
        Hildir1, Hildir2, Hildir3, Hildir4
    }

    public class PinData {
        public string m_name = "";
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save, m_checked, m_doubleSize;
        public long m_ownerID;
        public PinNameData m_NamePinData;
        public GameObject m_uiElement;
        public Image m_iconElement;
    }

    public class PinNameData {
        public PinNameData(PinData pin) {
            PinNameGameObject = new GameObject("pin name");
            PinNameText = PinNameGameObject.AddComponent<Text>();
        }

        public Text PinNameText;
        public GameObject PinNameGameObject;
    }

    public class SpriteData {
        public PinType m_name;
        public Sprite m_icon;
    }

    public static Minimap instance;
    public List<SpriteData> m_icons = new List<SpriteData>();
    public PinType m_selectedType = PinType.Icon0;
    private List<PinData> m_pins = new List<PinData>();
    private PinData m_namePin;
    private bool m_pinUpdateRequired;
    private Dictionary<Vector3, PinData> m_locationPins = new Dictionary<Vector3, PinData>();
    private MapMode m_mode = MapMode.Small;
    private bool[] m_visibleIconTypes;
    private Vector3 m_mapCenter;

    public float PinInteractRadius { get { return m_mode == MapMode.Large ? 6f : 3f; } }
    public MapMode Mode { get { return m_mode; } }
    public Vector3 Center { get { return m_mapCenter; } }
    public List<PinData> Pins { get { return m_pins; } }

    private void Awake() {
        instance = this;
        foreach (PinType type in Enum.GetValues(typeof(PinType))) m_icons.Add(new SpriteData { m_name = type, m_icon = new Sprite(type.ToString()) });
        m_visibleIconTypes = Enumerable.Repeat(true, m_icons.Count).ToArray();
    }
    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID, Splatform.PlatformUserID author) {
        // The author argument is dropped because this stub's PinData has no author field, while
        // the game's AddPin stores the author on the pin.
        var pin = new PinData { m_type = type, m_name = name ?? "", m_pos = pos, m_icon = GetSprite(type), m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePin(PinData pin) {
        if (!m_pins.Remove(pin)) return;
        if (pin.m_uiElement) UnityEngine.Object.Destroy(pin.m_uiElement);
        if (pin.m_NamePinData != null && pin.m_NamePinData.PinNameGameObject) UnityEngine.Object.Destroy(pin.m_NamePinData.PinNameGameObject);
        m_pinUpdateRequired = true;
    }

    /// <summary>
    /// Removes the nearest saved pin within radius (XZ).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemovePin(Vector3 pos, float radius) {
        var pin = Closest(pos, radius, candidate => candidate.m_save);
        if (pin == null) return false;
        RemovePin(pin);
        return true;
    }

    public void ShowPointOnMap(Vector3 point) {
        m_mode = MapMode.Large;
        m_mapCenter = point;
    }

    public void SetMapMode(MapMode mode) { m_mode = mode; }

    private Vector3 ScreenToWorldPoint(Vector3 mousePos) { return new Vector3(mousePos.x, 0f, mousePos.y); }

    private Sprite GetSprite(PinType type) { return m_icons.FirstOrDefault(icon => icon.m_name == type)?.m_icon; }

    /// <summary>
    /// Ticks or unticks the nearest shown pin under the pointer.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftClick() {
        var pin = Closest(ScreenToWorldPoint(ZInput.pointerPosition), PinInteractRadius, candidate => candidate.m_uiElement && candidate.m_uiElement.activeInHierarchy);
        if (pin == null) return;
        pin.m_checked = !pin.m_checked;
        m_pinUpdateRequired = true;
    }

    /// <summary>
    /// Places a pin of the selected type and asks for its name, which OnPinTextEntered gives.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowPinNameInput(Vector3 pos) { m_namePin = AddPin(pos, m_selectedType, "", true, false, 0L, default(Splatform.PlatformUserID)); }

    public void OnPinTextEntered(string text) {
        if (m_namePin == null) return;
        m_namePin.m_name = text;
        m_namePin = null;
        m_pinUpdateRequired = true;
    }

    /// <summary>
    /// Map data here holds only the pin list, while the game's map data also carries a version and
    /// the explored area, so bytes from one cannot be read by the other.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public byte[] GetMapData() { return Write(m_pins.Where(pin => pin.m_save)); }

    /// <summary>
    /// The pins this player placed, for sharing: saved pins that no other player owns.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public byte[] GetSharedMapData() { return Write(m_pins.Where(pin => pin.m_save && pin.m_ownerID == 0)); }

    /// <summary>
    /// Reads only this stub's pin-only layout, as Write produces it, and not the game's map data
    /// with its explored area.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMapData(byte[] data) {
        foreach (var pin in m_pins.ToArray()) RemovePin(pin);
        using (var reader = new BinaryReader(new MemoryStream(data))) {
            for (int count = reader.ReadInt32(); count > 0; count--) {
                string name = reader.ReadString();
                var type = (PinType)reader.ReadInt32();
                var pos = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                bool isChecked = reader.ReadBoolean();
                AddPin(pos, type, name, true, isChecked, reader.ReadInt64(), default(Splatform.PlatformUserID));
            }
        }
    }

    private static byte[] Write(IEnumerable<PinData> pins) {
        var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream)) {
            var list = pins.ToList();
            writer.Write(list.Count);
            foreach (var pin in list) {
                writer.Write(pin.m_name);
                writer.Write((int)pin.m_type);
                writer.Write(pin.m_pos.x);
                writer.Write(pin.m_pos.y);
                writer.Write(pin.m_pos.z);
                writer.Write(pin.m_checked);
                writer.Write(pin.m_ownerID);
            }
        }
        return stream.ToArray();
    }

    private PinData Closest(Vector3 pos, float radius, Func<PinData, bool> eligible) {
        PinData best = null;
        foreach (var pin in m_pins) {
            float distance = Utils.DistanceXZ(pos, pin.m_pos);
            if (distance < radius && eligible(pin)) {
                best = pin;
                radius = distance;
            }
        }
        return best;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { UpdatePins(); }

    /// <summary>
    /// Gives every pin a UI element with an icon, shown while its type is visible, and a name.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePins() {
        foreach (var pin in m_pins) {
            if (!pin.m_uiElement) {
                pin.m_uiElement = new GameObject("pin");
                pin.m_iconElement = pin.m_uiElement.AddComponent<Image>();
            }
            int type = (int)pin.m_type;
            bool visible = type >= 0 && type < m_visibleIconTypes.Length && m_visibleIconTypes[type];
            pin.m_uiElement.SetActive(visible);
            pin.m_iconElement.sprite = pin.m_icon;
            pin.m_iconElement.color = pin.m_checked ? Color.gray : Color.white;
            if (pin.m_name.Length > 0 && pin.m_NamePinData == null) pin.m_NamePinData = new PinNameData(pin);
            if (pin.m_NamePinData == null) continue;
            if (pin.m_NamePinData.PinNameText) pin.m_NamePinData.PinNameText.text = Localization.instance.Localize(pin.m_name);
            if (pin.m_NamePinData.PinNameGameObject) pin.m_NamePinData.PinNameGameObject.SetActive(visible);
        }
        m_pinUpdateRequired = false;
    }
}
