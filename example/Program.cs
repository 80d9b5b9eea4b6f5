// The host: does the game's and BepInEx's part. It loads the chosen companion mods and the plug-in,
// starts them through the chainloader, starts a dedicated server or a client, runs about twenty
// frames a second and takes one command a line from stdin.
//   server --world FILE --data DIR --port N [--mods LIST]
//   client --name NAME --data DIR --port N [--mods LIST]
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

static class Program {
    /// <summary>
    /// Maps the short names that --mods accepts to assembly names. When --mods is absent, the
    /// default list is these keys joined by commas.
    /// </summary>
    private static readonly Dictionary<string, string> Mods = new Dictionary<string, string> {
        ["talmevik"] = "TalmeVikUI", ["ssm"] = "ServerSideMap", ["artisan"] = "ArtisanMastery", ["aio"] = "MoreWorldLocations"
    };
    /// <summary>
    /// Holds prefab names from the world file, keyed by hash. PrefabName falls back on these when
    /// the scene has no prefab for a hash.
    /// </summary>
    private static readonly Dictionary<int, string> PrefabNames = new Dictionary<int, string>();
    /// <summary>
    /// The Time.time value before which queued commands stay queued. Only the wait command sets it.
    /// </summary>
    private static float waitUntil;
    /// <summary>
    /// The quit command clears this, including the quit that is queued when stdin ends, and the
    /// frame loop then stops.
    /// </summary>
    private static bool running = true;

    private static int Main(string[] args) {
        if (args.Length == 0 || args[0] != "server" && args[0] != "client") {
            Console.Error.WriteLine("usage: server --world FILE --data DIR --port N | client --name NAME --data DIR --port N [--mods talmevik,ssm,artisan,aio]");
            return 2;
        }
        var options = new Dictionary<string, string>();
        // Flags are read as pairs after the mode word. A trailing flag without a value is dropped,
        // and a repeated flag keeps its last value.
        for (int i = 1; i + 1 < args.Length; i += 2) options[args[i]] = args[i + 1];
        bool server = args[0] == "server";
        // This must be set before the chainloader runs, because each plug-in opens its config file
        // under this folder when it is constructed.
        Paths.BepInExRootPath = options.GetValueOrDefault("--data", "data");
        Directory.CreateDirectory(Paths.BepInExRootPath);
        int port = int.Parse(options.GetValueOrDefault("--port", "2456"), CultureInfo.InvariantCulture);

        var chosen = options.GetValueOrDefault("--mods", string.Join(",", Mods.Keys)).Split(',', StringSplitOptions.RemoveEmptyEntries);
        // Unknown mod names are dropped without a message. The plug-in's assembly is appended
        // last, so the chainloader starts it after every chosen companion.
        var assemblies = chosen.Where(Mods.ContainsKey).Select(mod => Assembly.Load(Mods[mod])).ToList();
        assemblies.Add(Assembly.Load("PelraNix"));
        Chainloader.Start(assemblies);

        // The new object is active, so each AddComponent runs that component's Awake at once, in
        // exactly this order, before the next one is added.
        var root = new GameObject("_GameMain");
        root.AddComponent<ZoneSystem>();
        root.AddComponent<ZNetScene>();
        root.AddComponent<Chat>();
        var game = root.AddComponent<Game>();
        var net = root.AddComponent<ZNet>();
        // Without --world, the indexer throws here and no server starts. Only the client adds the
        // map.
        if (server) StartWorld(net, options["--world"], port);
        else {
            root.AddComponent<Minimap>();
            string name = options.GetValueOrDefault("--name", "Player");
            game.m_playerProfile = new PlayerProfile(name);
            net.Connect(name, port);
        }

        var commands = new ConcurrentQueue<string>();
        // Stdin is read on a background thread, so the frame loop never blocks on input. When
        // input ends, quit is queued.
        new Thread(() => {
            string line;
            while ((line = Console.ReadLine()) != null) commands.Enqueue(line);
            commands.Enqueue("quit");
        }) { IsBackground = true }.Start();
        while (running) {
            Engine.Frame();
            // A wait stops this draining at once, because Time.time only advances in Engine.Frame.
            // For example, wait 2 read at 10.0 holds the later lines until the first frame at 12.0
            // or after.
            while (running && Time.time >= waitUntil && commands.TryDequeue(out string line)) {
                // A failing command prints its exception message, and the next queued line still
                // runs.
                try { Execute(line.Trim(), server); }
                catch (Exception ex) { Console.WriteLine("error: " + ex.Message); }
            }
            Thread.Sleep(50);
        }
        // Destroying each plug-in's object sends OnDestroy to its behaviours before the process
        // exits.
        ZNet.instance.Shutdown();
        foreach (var plugin in Chainloader.Plugins) UnityEngine.Object.Destroy(plugin.gameObject);
        return 0;
    }

    /// <summary>
    /// The world file: "world NAME UID [LEVEL]", then one object a line, "PREFAB X Y Z [KEY=VALUE]...".
    /// The store of the world lives beside DIR/NAME.db.
    /// </summary>
    private static void StartWorld(ZNet net, string path, int port) {
        // Blank lines and lines starting with # are dropped first, so the header is the first real
        // line. Its first word is never checked.
        var lines = File.ReadAllLines(path).Select(line => line.Trim()).Where(line => line.Length > 0 && !line.StartsWith("#")).ToList();
        var header = lines[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        long uid = long.Parse(header[2], CultureInfo.InvariantCulture);
        Game.m_worldLevel = header.Length > 3 ? int.Parse(header[3], CultureInfo.InvariantCulture) : 0;
        net.StartServer(new World(header[1], uid, Path.Combine(Paths.BepInExRootPath, header[1] + ".db")), port);
        // Object ids pair the world uid with 1, 2, 3 and so on in file order. The third object of
        // uid 42 is therefore found as 42:3.
        uint id = 0;
        foreach (var line in lines.Skip(1)) {
            var part = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            PrefabNames[part[0].GetStableHashCode()] = part[0];
            var zdo = ZDOMan.instance.CreateNewZDO(new ZDOID(uid, ++id), new Vector3(Number(part[1]), Number(part[2]), Number(part[3])), part[0].GetStableHashCode());
            // Each item is split at its first = only, so a value may contain = but no space. An
            // item without = throws.
            foreach (var pair in part.Skip(4).Select(item => item.Split('=', 2))) SetValue(zdo, pair[0], pair[1]);
        }
    }

    private static float Number(string text) { return float.Parse(text, CultureInfo.InvariantCulture); }

    /// <summary>
    /// Text that bool.TryParse accepts, such as True, is stored as a bool. Anything else, numbers
    /// included, stays a string, so hp=50 stores the text 50.
    /// </summary>
    private static void SetValue(ZDO zdo, string key, string value) {
        if (bool.TryParse(value, out bool flag)) zdo.Set(key, flag);
        else zdo.Set(key, value);
    }

    private static void Execute(string line, bool server) {
        var part = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (part.Length == 0) return;
        // Rest rejoins the words with single spaces. At builds a ground position from two words,
        // with y set to 0.
        string Rest(int index) => string.Join(" ", part.Skip(index));
        Vector3 At(int index) => new Vector3(Number(part[index]), 0f, Number(part[index + 1]));
        var map = Minimap.instance;
        var player = Player.m_localPlayer;
        switch (part[0]) {
        case "wait": waitUntil = Time.time + Number(part[1]); return;
        case "quit": running = false; return;
        case "objects":
            foreach (var zdo in ZDOMan.instance.Objects) Console.WriteLine("object " + zdo.m_uid + " " + PrefabName(zdo.GetPrefab()) + " " + zdo.GetPosition());
            return;
        case "players":
            foreach (var info in ZNet.instance.GetPlayerList()) Console.WriteLine("player " + info.m_name + " character=" + info.m_characterID + " public=" + info.m_publicPosition);
            return;
        }
        if (server) {
            // Each server command names an object id as its second word. For an unknown id, Find
            // throws and the command is reported as an error.
            var zdo = part.Length > 1 ? Find(part[1]) : null;
            switch (part[0]) {
            // move changes x and z only and keeps the object's stored height.
            case "move": zdo.SetPosition(new Vector3(Number(part[2]), zdo.GetPosition().y, Number(part[3]))); break;
            case "destroy": ZDOMan.instance.DestroyZDO(zdo); break;
            // The value is the whole rest of the line, and all of it goes through the bool test.
            case "set": SetValue(zdo, part[2], Rest(3)); break;
            default: Console.WriteLine("unknown command: " + part[0]); return;
            }
            // ok is printed only after success; unknown commands return before reaching it.
            Console.WriteLine("ok " + line);
            return;
        }
        // Until a local player exists, every command not handled above is refused.
        if (!player) {
            Console.WriteLine("not in the world yet: " + line);
            return;
        }
        switch (part[0]) {
        case "goto": player.transform.position = At(1); break;
        case "pin":
            // Usage: pin X Z TYPE NAME. TYPE must match a Minimap.PinType member exactly, or
            // Enum.Parse throws.
            map.m_selectedType = (Minimap.PinType)Enum.Parse(typeof(Minimap.PinType), part[3]);
            map.ShowPinNameInput(At(1));
            map.OnPinTextEntered(Rest(4));
            break;
        case "dialog":
        case "edit":
            // Usage: dialog or edit, then X Z A B FLAG TEXT. If the companion mod is not loaded,
            // Submit is skipped but ok is still printed.
            var dialog = Companion("SeneaLUI.Map.PinDialog")?.GetField("Instance").GetValue(null);
            // edit requires a pin within 3 units of X Z and submits at that pin's own position
            // instead of X Z.
            var edited = part[0] == "edit" ? Nearest(map, At(1)) : null;
            if (part[0] == "edit" && edited == null) {
                Console.WriteLine("no pin at " + At(1));
                return;
            }
            dialog?.GetType().GetMethod("Submit").Invoke(dialog, new object[] {
                edited?.m_pos ?? At(1), edited, Rest(6), int.Parse(part[3]), int.Parse(part[4]), bool.Parse(part[5])
            });
            break;
        case "style":
            var pins = Companion("SeneaLUI.Map.MapPins");
            if (pins == null) return;
            object Style(string method) => pins.GetMethod(method).Invoke(null, new object[] { At(1) });
            Console.WriteLine("style custom=" + Style("CustomOf") + " color=" + Style("ColorOf") + " marked=" + Style("IsMarked") + " hidden=" + Style("IsHidden"));
            return;
        case "check":
            // The two numbers become the pointer's x and y, unlike At, which fills x and z.
            ZInput.pointerPosition = new Vector3(Number(part[1]), Number(part[2]), 0f);
            map.OnMapLeftClick();
            break;
        case "remove": Console.WriteLine("removed " + map.RemovePin(At(1), map.PinInteractRadius)); return;
        case "hit":
            // MineRock5 is tried first, then MineRock, then Destructible. An object with none of
            // them throws.
            var target = ZNetScene.instance.FindInstance(Find(part[1]));
            float damage = Number(part[2]);
            if (target.GetComponent<MineRock5>() is MineRock5 deposit) deposit.Damage(damage);
            else if (target.GetComponent<MineRock>() is MineRock vein) vein.Damage(damage);
            else target.GetComponent<Destructible>().Damage(damage);
            break;
        case "target":
            var hit = ZNetScene.instance.FindInstance(Find(part[1]));
            var view = Companion("SeneaLUI.Hud.TargetHpView");
            if (view == null) return;
            // The last two array entries receive ReadRaw's by-reference results. A collider
            // anywhere below the object is used in preference to its ZNetView.
            var arguments = new object[] { (Component)hit.GetComponentInChildren<Collider>() ?? hit.GetComponent<ZNetView>(), 0, 0 };
            bool read = (bool)view.GetMethod("ReadRaw").Invoke(null, arguments);
            Console.WriteLine("target " + part[1] + (read ? " health " + arguments[1] + "/" + arguments[2] : " health unknown"));
            return;
        case "die": player.OnDeath(); break;
        case "loot":
            // Loots the tombstone nearest the player on the ground plane. If there is none,
            // nothing happens and ok is still printed.
            var grave = UnityEngine.Object.FindObjectsOfType<TombStone>().OrderBy(item => Utils.DistanceXZ(item.transform.position, player.transform.position)).FirstOrDefault();
            grave?.TakeAll(player);
            break;
        case "mapdata":
            // After the count, each pin is read as a length-prefixed name followed by 25 fixed
            // bytes, which are skipped. Only the names are printed.
            using (var reader = new BinaryReader(new MemoryStream(map.GetMapData()))) {
                int count = reader.ReadInt32();
                var names = new List<string>();
                for (int i = 0; i < count; i++) {
                    names.Add(reader.ReadString());
                    reader.ReadBytes(4 + 12 + 1 + 8);
                }
                Console.WriteLine("mapdata " + count + " pins: " + string.Join(", ", names));
            }
            return;
        case "reload": map.SetMapData(map.GetMapData()); break;
        case "large": map.SetMapMode(Minimap.MapMode.Large); break;
        case "small": map.SetMapMode(Minimap.MapMode.Small); break;
        case "ports":
            // Any word other than open closes the port map.
            if (part[1] == "open") Companion("More_World_Locations_AIO.PortUI")?.GetMethod("OnMapButton").Invoke(null, null);
            else Companion("More_World_Locations_AIO.PortMap")?.GetMethod("Close").Invoke(null, null);
            break;
        case "ssm":
            var utility = Companion("ServerSideMap.UtilityPin");
            if (utility == null) return;
            // Any word other than upload downloads the pins.
            utility.GetMethod(part[1] == "upload" ? "UploadAllPins" : "DownloadPins").Invoke(null, null);
            Console.WriteLine("ssm sharing=" + Companion("ServerSideMap.Store").GetMethod("IsSharingPin").Invoke(null, null));
            return;
        // Only the word on turns public position on; any other word turns it off.
        case "public": ZNet.instance.SetPublicReferencePosition(part[1] == "on"); break;
        case "map":
            Console.WriteLine("map " + map.Mode + " center " + map.Center + " " + map.Pins.Count + " pins");
            // A pin whose UI element exists but is inactive is printed as hidden.
            foreach (var pin in map.Pins)
                Console.WriteLine("pin " + pin.m_type + " \"" + Localization.instance.Localize(pin.m_name) + "\" " + pin.m_pos + " checked=" + pin.m_checked +
                    " icon=" + (pin.m_icon ? pin.m_icon.name : "none") + (pin.m_uiElement && !pin.m_uiElement.activeInHierarchy ? " hidden" : ""));
            return;
        default: Console.WriteLine("unknown command: " + part[0]); return;
        }
        Console.WriteLine("ok " + line);
    }

    /// <summary>
    /// Uses the scene's prefab name first, then the name from the world file, then the hash in
    /// decimal.
    /// </summary>
    private static string PrefabName(int hash) {
        var prefab = ZNetScene.instance.GetPrefab(hash);
        return prefab ? prefab.name : PrefabNames.GetValueOrDefault(hash, hash.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// An object by its id, "USER:ID" as the objects command prints it.
    /// </summary>
    private static ZDO Find(string id) {
        // An id without a colon, or with parts that are not integers, throws before the lookup.
        var split = id.Split(':');
        return ZDOMan.instance.GetZDO(new ZDOID(long.Parse(split[0], CultureInfo.InvariantCulture), uint.Parse(split[1], CultureInfo.InvariantCulture)))
            ?? throw new ArgumentException("no object " + id);
    }

    private static Minimap.PinData Nearest(Minimap map, Vector3 position) {
        // Returns the closest pin within 3 units on the ground plane, or null when no pin is that
        // close.
        return map.Pins.Where(pin => Utils.DistanceXZ(pin.m_pos, position) < 3f).OrderBy(pin => Utils.DistanceXZ(pin.m_pos, position)).FirstOrDefault();
    }

    /// <summary>
    /// A companion mod's type, found the way the plug-in finds it: only when its mod is loaded.
    /// </summary>
    private static Type Companion(string name) {
        // The first loaded assembly that defines the name wins. A null result lets callers skip
        // the command.
        var type = AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType(name, false)).FirstOrDefault(found => found != null);
        if (type == null) Console.WriteLine("not loaded: " + name);
        return type;
    }
}
