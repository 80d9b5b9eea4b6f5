// Stand-in for the game's player, graves, containers, locations, rocks and the other components that
// the plug-in reads, and for its localization and chat. It is not the game's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Imitates the game's player, profile, inventory, containers, graves, rocks, localization and chat
/// with far simpler state. For example, a profile's player id comes from a hash of its name, so two
/// profiles with one name share an id, while the game keeps an id stored in the profile.
/// </summary>
public class PlayerProfile {
    private readonly string name;
    private Vector3? deathPoint;

    public PlayerProfile(string name) { this.name = name; }

    public string GetName() { return name; }
    public long GetPlayerID() { return (uint)name.GetStableHashCode() + 1L; }
    public bool HaveDeathPoint() { return deathPoint.HasValue; }
    public Vector3 GetDeathPoint() { return deathPoint ?? Vector3.zero; }
    public void SetDeathPoint(Vector3 point) { deathPoint = point; }
}

/// <summary>
/// On a client it spawns the local player once the world is known.
/// </summary>
public class Game : MonoBehaviour {
    public static Game instance;
    public static int m_worldLevel;
    public float m_worldLevelMineHPMultiplier = 0.5f;
    public PlayerProfile m_playerProfile;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public PlayerProfile GetPlayerProfile() { return m_playerProfile; }

    /// <summary>
    /// A rock's health, raised by the world level.
    /// </summary>
    public static float MineHealth(float baseHealth) {
        return instance ? baseHealth * (1f + m_worldLevel * instance.m_worldLevelMineHPMultiplier) : baseHealth;
    }

    private void Update() {
        var net = ZNet.instance;
        if (m_playerProfile == null || Player.m_localPlayer || !net || net.IsServer() || net.GetWorld() == null) return;
        var zdo = ZDOMan.instance.CreateNewZDO(Vector3.zero, "Player".GetStableHashCode());
        var player = ZNetScene.instance.CreateObject(zdo).GetComponent<Player>();
        foreach (var item in new[] { "Wood", "Stone", "Coins" }) player.GetInventory().AddItem(item);
        Player.m_localPlayer = player;
    }
}

public class Player : MonoBehaviour {
    public static Player m_localPlayer;
    private readonly Inventory inventory = new Inventory();

    public Inventory GetInventory() { return inventory; }

    public ZDOID GetZDOID() {
        var view = GetComponent<ZNetView>();
        return view && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None;
    }

    private void Update() { if (this == m_localPlayer) GetComponent<ZNetView>().GetZDO().SetPosition(transform.position); }

    /// <summary>
    /// The local player's grave: the death point, a tombstone that this player owns holding the
    /// player's items, then the death pin.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath() {
        if (this != m_localPlayer) return;
        var profile = Game.instance.GetPlayerProfile();
        var position = transform.position;
        profile.SetDeathPoint(position);
        var zdo = ZDOMan.instance.CreateNewZDO(position, "Player_tombstone".GetStableHashCode());
        zdo.Set(Container.Items, inventory.Save());
        inventory.Load("");
        var grave = ZNetScene.instance.CreateObject(zdo).GetComponent<TombStone>();
        grave.Setup(profile.GetName(), profile.GetPlayerID());
        Minimap.instance?.AddPin(position, Minimap.PinType.Death, "$hud_death", true, false, 0L, default(Splatform.PlatformUserID));
        Console.WriteLine("message: You died");
    }
}

/// <summary>
/// Items are plain names here, saved as one comma-joined string, whereas the game's inventory holds
/// item data on a grid and writes it to a binary package.
/// </summary>
public class Inventory {
    private readonly List<string> items = new List<string>();

    public int NrOfItems() { return items.Count; }
    public void AddItem(string item) { items.Add(item); }
    public void MoveAll(Inventory from) {
        items.AddRange(from.items);
        from.items.Clear();
    }

    internal string Save() { return string.Join(",", items); }
    internal void Load(string text) {
        items.Clear();
        items.AddRange(text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
    }
}

/// <summary>
/// Keeps its items in its object, so that every peer sees them.
/// </summary>
public class Container : MonoBehaviour {
    internal static readonly int Items = "items".GetStableHashCode();
    private readonly Inventory inventory = new Inventory();
    public bool m_inUse;

    public Inventory GetInventory() { return inventory; }
    public bool IsInUse() { return m_inUse; }

    private void Awake() { inventory.Load(GetComponent<ZNetView>().GetZDO().GetString(Items, "")); }

    public void Save() { GetComponent<ZNetView>().GetZDO().Set(Items, inventory.Save()); }
}

public class TombStone : MonoBehaviour {
    private static readonly int OwnerName = "ownerName".GetStableHashCode();
    private float nextDespawnCheck;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(string ownerName, long ownerUID) {
        var zdo = GetComponent<ZNetView>().GetZDO();
        zdo.Set(ZDOVars.s_owner, ownerUID);
        zdo.Set(OwnerName, ownerName);
    }

    /// <summary>
    /// Moves every item to the player; an emptied grave reports success.
    /// </summary>
    public void TakeAll(Player player) {
        var container = GetComponent<Container>();
        player.GetInventory().MoveAll(container.GetInventory());
        container.Save();
        if (container.GetInventory().NrOfItems() == 0) OnTakeAllSuccess();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTakeAllSuccess() { Console.WriteLine("message: You took everything from the grave"); }

    private void Update() {
        if (Time.time < nextDespawnCheck) return;
        nextDespawnCheck = Time.time + 1f;
        UpdateDespawn();
    }

    /// <summary>
    /// The owner removes the grave once it is empty and closed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateDespawn() {
        var container = GetComponent<Container>();
        if (GetComponent<ZNetView>().IsOwner() && container.GetInventory().NrOfItems() == 0 && !container.IsInUse()) ZNetScene.instance.Destroy(gameObject);
    }
}

public class Location : MonoBehaviour {
    public string m_discoverLabel = "";
    public float m_exteriorRadius = 20f;
    public bool m_hasInterior;

    /// <summary>
    /// Nothing of the game's own set-up is needed here; mods hook it to learn of each location.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}

public class Teleport : MonoBehaviour {
    public string m_enterText = "";
    public GameObject m_targetPoint;
}

/// <summary>
/// A deposit with hit areas, one a collider. Once hit, its areas' health is kept in the object as
/// a base64 area count followed by that many floats.
/// </summary>
public class MineRock5 : MonoBehaviour {
    public class HitArea {
        public Collider m_collider;
        public float m_health;
    }

    public string m_name = "";
    public float m_health = 50f;
    private List<HitArea> m_hitAreas = new List<HitArea>();

    public void Damage(float damage) {
        var zdo = GetComponent<ZNetView>().GetZDO();
        if (m_hitAreas.Count == 0) m_hitAreas = GetComponentsInChildren<Collider>().Select(collider => new HitArea { m_collider = collider, m_health = Game.MineHealth(m_health) }).ToList();
        string saved = zdo.GetString(ZDOVars.s_health, "");
        if (saved.Length > 0) {
            var reader = new BinaryReader(new MemoryStream(Convert.FromBase64String(saved)));
            for (int index = 0, count = reader.ReadInt32(); index < count && index < m_hitAreas.Count; index++) m_hitAreas[index].m_health = reader.ReadSingle();
        }
        var area = m_hitAreas.FirstOrDefault(candidate => candidate.m_health > 0f);
        if (area == null) return;
        area.m_health = Math.Max(0f, area.m_health - damage);
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        writer.Write(m_hitAreas.Count);
        foreach (var each in m_hitAreas) writer.Write(each.m_health);
        zdo.Set(ZDOVars.s_health, Convert.ToBase64String(stream.ToArray()));
        if (m_hitAreas.All(each => each.m_health <= 0f)) ZNetScene.instance.Destroy(gameObject);
    }
}

/// <summary>
/// A vein: area i keeps its health under "Health" + i.
/// </summary>
public class MineRock : MonoBehaviour {
    public string m_name = "";
    public float m_health = 40f;
    public Collider[] m_hitAreas = new Collider[0];

    public float GetHealth() { return Game.MineHealth(m_health); }

    public void Damage(float damage) {
        var zdo = GetComponent<ZNetView>().GetZDO();
        int index = Array.FindIndex(m_hitAreas, area => zdo.GetFloat("Health" + Array.IndexOf(m_hitAreas, area), GetHealth()) > 0f);
        if (index < 0) return;
        zdo.Set("Health" + index, Math.Max(0f, zdo.GetFloat("Health" + index, GetHealth()) - damage));
        if (Enumerable.Range(0, m_hitAreas.Length).All(area => zdo.GetFloat("Health" + area, GetHealth()) <= 0f)) ZNetScene.instance.Destroy(gameObject);
    }
}

public class Destructible : MonoBehaviour {
    public float m_health = 10f;

    public void Damage(float damage) {
        var zdo = GetComponent<ZNetView>().GetZDO();
        float health = zdo.GetFloat(ZDOVars.s_health, Game.MineHealth(m_health)) - damage;
        zdo.Set(ZDOVars.s_health, health);
        if (health <= 0f) ZNetScene.instance.Destroy(gameObject);
    }
}

public class HoverText : MonoBehaviour {
    public string m_text = "";
}

/// <summary>
/// These four classes have empty bodies here, while the game's Piece, Ship, Vagon and TeleportWorld
/// carry the building, sailing, cart and portal behaviour of those objects.
/// </summary>
public class Piece : MonoBehaviour { }
public class Ship : MonoBehaviour { }
public class Vagon : MonoBehaviour { }
public class TeleportWorld : MonoBehaviour { }

/// <summary>
/// A small English table. A "$token" the table lacks comes back as "[token]".
/// </summary>
public class Localization {
    public static Localization instance = new Localization();
    private static readonly Regex Token = new Regex(@"\$(\w+)");
    private static readonly Dictionary<string, string> Words = new Dictionary<string, string>(StringComparer.Ordinal) {
        ["piece_deposit_copper"] = "Copper deposit",
        ["piece_deposit_tin"] = "Tin deposit",
        ["piece_deposit_silver"] = "Silver deposit",
        ["piece_barrel"] = "Barrel",
        ["item_stone"] = "Stone",
        ["location_forestcrypt"] = "Burial Chambers",
        ["piece_portal"] = "Portal",
        ["hud_death"] = "Death"
    };

    public string Localize(string text) {
        return Token.Replace(text ?? "", match => Words.TryGetValue(match.Groups[1].Value, out string word) ? word : "[" + match.Groups[1].Value + "]");
    }
}

public class Talker {
    public enum Type { Whisper, Normal, Shout, Ping }
}

/// <summary>
/// Prints what it would show.
/// </summary>
public class Chat : MonoBehaviour {
    public static Chat instance;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddInworldText(GameObject talker, long senderID, Vector3 position, Talker.Type type, string user, string text) {
        Console.WriteLine("chat " + type + " " + user + ": " + Localization.instance.Localize(text));
    }
}
