// Stand-in for the game's world objects: object state (ZDO) kept by the server and mirrored on every
// client, the object table with its sectors and zones, and the scene that makes a game object for
// every object whose prefab it knows. It is not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods {
    /// <summary>
    /// FNV-1a over the characters: the same on every machine and in every run, unlike
    /// string.GetHashCode.
    /// </summary>
    public static int GetStableHashCode(this string text) {
        // The game's own GetStableHashCode uses a different formula, so hashes made here match
        // only other hashes made by this stub, not the game's values for the same names.
        unchecked {
            uint hash = 2166136261;
            foreach (char character in text) hash = (hash ^ character) * 16777619;
            return (int)hash;
        }
    }
}

public static class Utils {
    public static float DistanceXZ(Vector3 a, Vector3 b) {
        float x = a.x - b.x, z = a.z - b.z;
        return (float)Math.Sqrt(x * x + z * z);
    }
}

public static class ZDOVars {
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
}

public struct ZDOID : IEquatable<ZDOID> {
    /// <summary>
    /// The user ids this process has seen in an object id.
    /// </summary>
    private static List<long> m_userIDs = new List<long>();
    public static readonly ZDOID None = default(ZDOID);

    private readonly long userID;
    private readonly uint id;

    public ZDOID(long userID, uint id) {
        if (!m_userIDs.Contains(userID)) m_userIDs.Add(userID);
        this.userID = userID;
        this.id = id;
    }

    public long UserID { get { return userID; } }
    public uint ID { get { return id; } }
    public bool IsNone() { return userID == 0 && id == 0; }

    public static bool operator ==(ZDOID a, ZDOID b) { return a.Equals(b); }
    public static bool operator !=(ZDOID a, ZDOID b) { return !a.Equals(b); }
    public bool Equals(ZDOID other) { return userID == other.userID && id == other.id; }
    public override bool Equals(object other) { return other is ZDOID value && Equals(value); }
    public override int GetHashCode() { return HashCode.Combine(userID, id); }
    public override string ToString() { return userID + ":" + id; }
}

/// <summary>
/// An object's prefab, position, owner and values. String keys are stable hashes, bools are stored
/// as ints. Every change is sent on: from a client to the server, from the server to the clients.
/// </summary>
public class ZDO {
    private Dictionary<int, object> values = new Dictionary<int, object>();
    private Vector3 position;
    private int prefab;
    private long owner;
    internal bool valid = true;
    public ZDOID m_uid;

    internal ZDO(ZDOID uid, int prefab, Vector3 position, long owner) {
        m_uid = uid;
        this.prefab = prefab;
        this.position = position;
        this.owner = owner;
    }

    public bool IsValid() { return valid; }
    public int GetPrefab() { return prefab; }
    public Vector3 GetPosition() { return position; }
    public bool IsOwner() { return owner == ZDOMan.instance.m_sessionID; }

    public void SetPosition(Vector3 value) {
        if (value == position) return;
        Vector3 old = position;
        position = value;
        ZDOMan.instance.Moved(this, old);
        ZDOMan.instance.Changed(this);
    }

    public void Set(int key, int value, bool okForNotOwner = false) { Put(key, value); }
    public void Set(int key, float value) { Put(key, value); }
    public void Set(int key, long value) { Put(key, value); }
    public void Set(int key, string value) { Put(key, value); }
    public void Set(int key, Vector3 value) { Put(key, value); }
    public void Set(int key, bool value) { Put(key, value ? 1 : 0); }
    public void Set(string key, float value) { Set(key.GetStableHashCode(), value); }
    public void Set(string key, string value) { Set(key.GetStableHashCode(), value); }
    public void Set(string key, bool value) { Set(key.GetStableHashCode(), value); }

    public int GetInt(int key, int defaultValue = 0) { return Get(key, defaultValue); }
    public float GetFloat(int key, float defaultValue = 0f) { return Get(key, defaultValue); }
    public float GetFloat(string key, float defaultValue = 0f) { return Get(key.GetStableHashCode(), defaultValue); }
    public long GetLong(int key, long defaultValue = 0L) { return Get(key, defaultValue); }
    public string GetString(int key, string defaultValue = "") { return Get(key, defaultValue); }
    public string GetString(string key, string defaultValue = "") { return Get(key.GetStableHashCode(), defaultValue); }
    public Vector3 GetVec3(int key, Vector3 defaultValue) { return Get(key, defaultValue); }
    public bool GetBool(string key, bool defaultValue = false) { return GetInt(key.GetStableHashCode(), defaultValue ? 1 : 0) != 0; }

    private T Get<T>(int key, T defaultValue) { return values.TryGetValue(key, out object value) && value is T typed ? typed : defaultValue; }

    private void Put(int key, object value) {
        values[key] = value;
        ZDOMan.instance.Changed(this);
    }

    internal void Write(ZPackage package) {
        package.Write(m_uid);
        package.Write(prefab);
        package.Write(position);
        package.Write(owner);
        package.Write(values.Count);
        foreach (var pair in values) {
            package.Write(pair.Key);
            switch (pair.Value) {
            case int number: package.Write(0); package.Write(number); break;
            case float number: package.Write(1); package.Write(number); break;
            case long number: package.Write(2); package.Write(number); break;
            case string text: package.Write(3); package.Write(text); break;
            case Vector3 vector: package.Write(4); package.Write(vector); break;
            }
        }
    }

    /// <summary>
    /// Takes the state that follows the id in the package, without sending it on.
    /// </summary>
    internal void Read(ZPackage package) {
        prefab = package.ReadInt();
        position = package.ReadVector3();
        owner = package.ReadLong();
        var read = new Dictionary<int, object>();
        for (int count = package.ReadInt(); count > 0; count--) {
            int key = package.ReadInt();
            switch (package.ReadInt()) {
            case 0: read[key] = package.ReadInt(); break;
            case 1: read[key] = package.ReadSingle(); break;
            case 2: read[key] = package.ReadLong(); break;
            case 3: read[key] = package.ReadString(); break;
            default: read[key] = package.ReadVector3(); break;
            }
        }
        values = read;
    }
}

public class ZDOMan {
    public static ZDOMan instance;
    public readonly long m_sessionID;
    private uint nextId;
    private readonly Dictionary<ZDOID, ZDO> objects = new Dictionary<ZDOID, ZDO>();
    private readonly List<ZDO>[] m_objectsBySector = new List<ZDO>[ZoneSystem.SectorCount];
    /// <summary>
    /// Changed objects and the peer each change came from, null for a change made here.
    /// </summary>
    private readonly Dictionary<ZDO, ZNetPeer> changed = new Dictionary<ZDO, ZNetPeer>();

    public ZDOMan(long sessionID) {
        instance = this;
        m_sessionID = sessionID;
    }

    public IEnumerable<ZDO> Objects { get { return objects.Values; } }

    public ZDO CreateNewZDO(Vector3 position, int prefab) { return CreateNewZDO(new ZDOID(m_sessionID, ++nextId), position, prefab); }
    public ZDO CreateNewZDO(ZDOID id, Vector3 position, int prefab) {
        var zdo = new ZDO(id, prefab, position, m_sessionID);
        Add(zdo);
        Changed(zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) { return objects.TryGetValue(id, out var zdo) ? zdo : null; }

    /// <summary>
    /// Scans 1024 sectors a call from index on, and is done when it returns true.
    /// </summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index) {
        int hash = prefab.GetStableHashCode();
        for (int end = Math.Min(index + 1024, m_objectsBySector.Length); index < end; index++)
            if (m_objectsBySector[index] != null) zdos.AddRange(m_objectsBySector[index].Where(zdo => zdo.GetPrefab() == hash));
        return index >= m_objectsBySector.Length;
    }

    /// <summary>
    /// A client sends the destroy to the server, which passes it on to every client.
    /// </summary>
    public void DestroyZDO(ZDO zdo) {
        if (!ZNet.instance.IsServer()) ZNet.instance.SendToServer("DestroyZDO", package => package.Write(zdo.m_uid));
        HandleDestroyedZDO(zdo.m_uid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleDestroyedZDO(ZDOID uid) {
        var zdo = GetZDO(uid);
        if (zdo == null) return;
        objects.Remove(uid);
        m_objectsBySector[Sector(zdo.GetPosition())]?.Remove(zdo);
        changed.Remove(zdo);
        zdo.valid = false;
        ZNetScene.instance?.OnZDODestroyed(zdo);
        if (ZNet.instance.IsServer()) ZNet.instance.SendToClients("DestroyZDO", package => package.Write(uid));
    }

    internal void Changed(ZDO zdo) { if (objects.ContainsKey(zdo.m_uid)) changed[zdo] = null; }

    internal void Moved(ZDO zdo, Vector3 old) {
        m_objectsBySector[Sector(old)]?.Remove(zdo);
        AddToSector(zdo);
    }

    private void Add(ZDO zdo) {
        objects[zdo.m_uid] = zdo;
        AddToSector(zdo);
    }

    private void AddToSector(ZDO zdo) {
        int sector = Sector(zdo.GetPosition());
        (m_objectsBySector[sector] ??= new List<ZDO>()).Add(zdo);
        ZoneSystem.instance?.Generate(ZoneSystem.GetZone(zdo.GetPosition()));
    }

    /// <summary>
    /// Objects outside the world's sectors share the list at index 0.
    /// </summary>
    private static int Sector(Vector3 position) {
        var zone = ZoneSystem.GetZone(position);
        return (int)ZoneSystem.SectorToIndex(zone.x, zone.y).Sector;
    }

    internal void SendAll(ZNetPeer peer) { Send(peer, objects.Values.ToList()); }

    internal void SendChanges() {
        var net = ZNet.instance;
        if (changed.Count == 0 || !net || !net.IsServer() && !net.GetPeers().Any(peer => peer.IsReady())) return;
        foreach (var peer in net.GetPeers())
            if (peer.IsReady()) Send(peer, changed.Where(pair => pair.Value != peer).Select(pair => pair.Key).ToList());
        changed.Clear();
    }

    private static void Send(ZNetPeer peer, List<ZDO> zdos) {
        if (zdos.Count == 0) return;
        ZNet.Send(peer, "ZDOData", package => {
            package.Write(zdos.Count);
            foreach (var zdo in zdos) zdo.Write(package);
        });
    }

    internal void Receive(ZNetPeer from, ZPackage package) {
        for (int count = package.ReadInt(); count > 0; count--) {
            var uid = package.ReadZDOID();
            var zdo = GetZDO(uid);
            bool added = zdo == null;
            zdo ??= new ZDO(uid, 0, Vector3.zero, 0);
            Vector3 old = zdo.GetPosition();
            zdo.Read(package);
            if (added) Add(zdo);
            else if (old != zdo.GetPosition()) Moved(zdo, old);
            if (ZNet.instance.IsServer()) changed[zdo] = from;
        }
    }
}

public struct Vector2s {
    public short x, y;
    public Vector2s(int x, int y) {
        this.x = (short)x;
        this.y = (short)y;
    }
}

/// <summary>
/// Zones are 64 m squares, centred so that zone 0 spans -32 to 32. The world holds the zones from
/// -32 to 32 on each axis; each has a sector, numbered from 1.
/// </summary>
public class ZoneSystem : MonoBehaviour {
    public struct SectorIndex {
        public uint Sector;
    }

    public const int ZoneSize = 64, WorldZones = 32;
    internal const int SectorCount = (2 * WorldZones + 1) * (2 * WorldZones + 1) + 1;
    public static ZoneSystem instance;
    private readonly HashSet<Vector2s> generated = new HashSet<Vector2s>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public static Vector2s GetZone(Vector3 point) {
        return new Vector2s(Mathf.FloorToInt((point.x + ZoneSize / 2) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2) / ZoneSize));
    }

    public static SectorIndex SectorToIndex(int x, int y) {
        if (Math.Abs(x) > WorldZones || Math.Abs(y) > WorldZones) return default(SectorIndex);
        return new SectorIndex { Sector = (uint)(1 + (y + WorldZones) * (2 * WorldZones + 1) + x + WorldZones) };
    }

    /// <summary>
    /// A zone exists once an object stood in it or a player came within one zone of it.
    /// </summary>
    private bool IsZoneGenerated(Vector2s zone) { return generated.Contains(zone); }

    internal void Generate(Vector2s zone) { generated.Add(zone); }

    private void Update() {
        var net = ZNet.instance;
        if (!net || !net.IsServer()) return;
        foreach (var peer in net.GetPeers().Where(peer => peer.IsReady())) {
            var zone = GetZone(peer.m_refPos);
            for (int x = -1; x <= 1; x++) for (int y = -1; y <= 1; y++) Generate(new Vector2s(zone.x + x, zone.y + y));
        }
    }
}

public class ZNetView : MonoBehaviour {
    internal ZDO m_zdo;

    public bool IsValid() { return m_zdo != null && m_zdo.IsValid(); }
    public ZDO GetZDO() { return m_zdo; }
    public bool IsOwner() { return IsValid() && m_zdo.IsOwner(); }
}

/// <summary>
/// Holds the prefabs (a game object template each, built by a builder that the game or a mod
/// registers) and makes a game object for every known object, placed where the object stands.
/// </summary>
public class ZNetScene : MonoBehaviour {
    public static ZNetScene instance;
    private static readonly Dictionary<string, Action<GameObject>> Builders = new Dictionary<string, Action<GameObject>>(StringComparer.Ordinal) {
        ["Player"] = prefab => prefab.AddComponent<Player>(),
        ["Player_tombstone"] = prefab => {
            prefab.AddComponent<Container>();
            prefab.AddComponent<TombStone>();
        },
        ["rock4_copper"] = prefab => {
            var rock = prefab.AddComponent<MineRock5>();
            rock.m_name = "$piece_deposit_copper";
            rock.m_health = 50f;
            Areas(prefab, 4);
        },
        ["MineRock_Tin"] = prefab => {
            var rock = prefab.AddComponent<MineRock>();
            rock.m_name = "$piece_deposit_tin";
            rock.m_health = 40f;
            rock.m_hitAreas = Areas(prefab, 3);
        },
        ["silver_deposit"] = prefab => Destructible(prefab, 120f, "$piece_deposit_silver"),
        ["barrel"] = prefab => Destructible(prefab, 10f, "$piece_barrel"),
        ["stone"] = prefab => Destructible(prefab, 200f, "$item_stone"),
        ["Karve"] = prefab => prefab.AddComponent<Ship>(),
        ["Cart"] = prefab => prefab.AddComponent<Vagon>(),
        ["portal_wood"] = prefab => prefab.AddComponent<TeleportWorld>(),
        ["Crypt2"] = prefab => {
            AddLocation(prefab, "$location_forestcrypt", 12f, true);
            var entrance = Child(prefab, "Entrance", new Vector3(0f, 0f, 8f)).AddComponent<Teleport>();
            entrance.m_enterText = "$location_forestcrypt";
            entrance.m_targetPoint = Child(prefab, "Interior", new Vector3(0f, 5000f, 0f));
        },
        ["SwampHut1"] = prefab => AddLocation(prefab, "$location_SwampHut", 10f, true),
        ["Dock"] = prefab => AddLocation(prefab, "$location_dock", 10f, false)
    };
    private readonly Dictionary<int, GameObject> prefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> instances = new Dictionary<ZDO, ZNetView>();

    /// <summary>
    /// For mods: takes effect for scenes made after the call.
    /// </summary>
    public static void AddPrefab(string name, Action<GameObject> build) { Builders[name] = build; }

    public static GameObject Child(GameObject parent, string name, Vector3 localPosition) {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform);
        child.transform.localPosition = localPosition;
        return child;
    }

    public static Location AddLocation(GameObject prefab, string label, float radius, bool interior) {
        var location = prefab.AddComponent<Location>();
        location.m_discoverLabel = label;
        location.m_exteriorRadius = radius;
        location.m_hasInterior = interior;
        return location;
    }

    private static Collider[] Areas(GameObject prefab, int count) {
        return Enumerable.Range(0, count).Select(index => Child(prefab, "area" + index, new Vector3(index, 0f, 0f)).AddComponent<Collider>()).ToArray();
    }

    private static void Destructible(GameObject prefab, float health, string hover) {
        prefab.AddComponent<Destructible>().m_health = health;
        prefab.AddComponent<HoverText>().m_text = hover;
    }

    private void Awake() {
        instance = this;
        foreach (var builder in Builders) {
            var prefab = new GameObject(builder.Key);
            prefab.SetActive(false);
            builder.Value(prefab);
            prefabs[builder.Key.GetStableHashCode()] = prefab;
        }
    }
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) { return GetPrefab(name.GetStableHashCode()); }
    public GameObject GetPrefab(int hash) { return prefabs.TryGetValue(hash, out var prefab) ? prefab : null; }

    public GameObject FindInstance(ZDO zdo) { return zdo != null && instances.TryGetValue(zdo, out var view) ? view.gameObject : null; }

    public GameObject CreateObject(ZDO zdo) {
        if (instances.TryGetValue(zdo, out var existing)) return existing.gameObject;
        var prefab = GetPrefab(zdo.GetPrefab());
        if (!prefab) return null;
        var made = new GameObject(prefab.name + "(Clone)");
        made.SetActive(false);
        made.AddComponent<ZNetView>().m_zdo = zdo;
        instances[zdo] = made.GetComponent<ZNetView>();
        // The new object is built again by running its prefab's builder, not cloned from the
        // prefab, so changes made to a prefab after Awake do not reach new objects. The game
        // instantiates the prefab itself.
        Builders[prefab.name](made);
        made.transform.position = zdo.GetPosition();
        made.SetActive(true);
        return made;
    }

    /// <summary>
    /// Destroys the object for every peer.
    /// </summary>
    public void Destroy(GameObject target) {
        var view = target.GetComponent<ZNetView>();
        if (view && view.IsValid()) ZDOMan.instance.DestroyZDO(view.GetZDO());
        else UnityEngine.Object.Destroy(target);
    }

    internal void OnZDODestroyed(ZDO zdo) {
        if (instances.TryGetValue(zdo, out var view)) {
            instances.Remove(zdo);
            UnityEngine.Object.Destroy(view.gameObject);
        }
    }

    private void Update() {
        if (ZDOMan.instance == null) return;
        foreach (var zdo in ZDOMan.instance.Objects.Where(zdo => !instances.ContainsKey(zdo)).ToList()) CreateObject(zdo);
        var local = Player.m_localPlayer ? Player.m_localPlayer.gameObject : null;
        foreach (var pair in instances) if (pair.Value && pair.Value.gameObject != local) pair.Value.transform.position = pair.Key.GetPosition();
    }
}
