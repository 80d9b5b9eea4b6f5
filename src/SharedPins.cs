/*
 * Resolves the types, fields, properties and methods of another loaded plugin and of the game's
 * map and world classes through reflection, and wraps each one in a typed accessor so callers
 * never handle reflection directly. Every lookup made by the field initializers and the
 * constructor throws as soon as a type or member is missing, so creating an instance either yields
 * a complete set of bindings or fails. The accessors cast the reflected values to their expected
 * types. They cover map pins, ore scout entries, live tracks, the pin dialog, config switches and
 * rock health. The closing enum gives pin categories fixed byte values, which TypeFor turns into
 * map pin types.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace PelraNix;

sealed class TalmeVikBindings
{
	/// <summary>
	/// Combines static with instance and public with non-public, so this one set finds private
	/// statics such as "_of" as well as instance fields such as "_edit".
	/// </summary>
	internal const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
	/// <summary>
	/// Second step of the icon lookup in ReadDialog: the dialog's selected index picks a value from
	/// the plugin's Customs array, and that value indexes this array, so an out-of-range number at
	/// either step throws.
	/// </summary>
	internal static readonly string[] CustomIcons = ["", "ore", "chest", "danger", "ship"];
	internal readonly Type Pins = RequireType("SeneaLUI.Map.MapPins");
	internal readonly Type OreScout = RequireType("SeneaLUI.Map.OreScout");
	internal readonly Type LiveMarks = RequireType("SeneaLUI.Map.LiveMarks");
	internal readonly Type PinDialog = RequireType("SeneaLUI.Map.PinDialog");
	internal readonly Type MapView = RequireType("SeneaLUI.Map.MapView");

	/// <summary>
	/// Field initializers run before this body, so rockAreas is already bound when its element type
	/// is read below.
	/// </summary>
	internal TalmeVikBindings()
	{
		// GetNestedType can return null, in which case the later Field calls throw
		// MissingFieldException with a null type name.
		Type? entryType = OreScout.GetNestedType("Entry", Members);
		Type? trackType = LiveMarks.GetNestedType("Track", Members);
		extend = Method(Pins, "Extend", null);
		invalidate = Method(Pins, "Invalidate", null);
		request = Method(MapView, "RequestPins", null);
		percent = Method(OreScout, "Percent", null);
		oreName = Method(OreScout, "OreName", [typeof(Component)]);
		saveOreDiscoveries = Method(OreScout, "Save", [typeof(Player)]);
		Type targetView = RequireType("SeneaLUI.Hud.TargetHpView");
		// A by-ref int type matches ReadRaw's ref or out int parameters when selecting the
		// overload.
		Type intRef = typeof(int).MakeByRefType();
		ReadTargetHealth = Method(targetView, "ReadRaw", [typeof(Component), intRef, intRef]);
		// Takes the first generic argument of m_hitAreas' declared type, which is the per-area
		// element type, and binds its m_health field.
		rockAreaHealth = Field(rockAreas.FieldType.GetGenericArguments()[0], "m_health");
		liveOn = Method(LiveMarks, "On", null);
		liveHidden = Field(LiveMarks, "Hidden");
		known = Field(OreScout, "Known");
		rocks = Field(OreScout, "Live");
		places = Field(OreScout, "Places");
		player = Field(OreScout, "_of");
		tracked = Field(LiveMarks, "Tracks");
		entryPin = Field(entryType, "Pin");
		entryId = Field(entryType, "Id");
		entryPos = Field(entryType, "Pos");
		entryZdo = Field(entryType, "Zdo");
		entryDungeon = Field(entryType, "Dungeon");
		entryOff = Field(entryType, "Off");
		entryName = Field(entryType, "Name");
		trackPin = Field(trackType, "Pin");
		trackId = Field(trackType, "Id");
		trackHidden = Field(trackType, "Hid");
		customIcons = Field(PinDialog, "Customs");
		selected = Field(PinDialog, "_selected");
		color = Field(PinDialog, "_color");
		compass = Field(PinDialog, "_compass");
		editing = Field(PinDialog, "_edit");
		dialogOpen =
			PinDialog.GetProperty("Open", Members)
			?? throw new MissingMemberException(PinDialog.FullName, "Open");
		compassValue =
			compass.FieldType.GetProperty("Value", Members)
			?? throw new MissingMemberException(compass.FieldType.FullName, "Value");
		Type plugin = RequireType("SeneaLUI.Plugin");
		oreDetect = Property(plugin, "OreDetect");
		orePin = Property(plugin, "OrePin");
		oreThreshold = Property(plugin, "OreThreshold");
		Type policy = RequireType("SeneaLUI.Net.Policy");
		allowOre = Property(policy, "CanOreDetect");
		detectionRadius = Property(policy, "OreRadius");
		dungeonWanted = Method(OreScout, "Wanted", [typeof(string)]);
		oreType = Field(Pins, "Ore");
		dungeonType = Field(Pins, "Dungeon");
		vehicleType = Field(Pins, "Vehicle");
		shipType = Field(LiveMarks, "PinShip");
		cartType = Field(LiveMarks, "PinCart");
		portalType = Field(LiveMarks, "PinPortal");
	}

	/// <summary>
	/// Scans the loaded assemblies in the order the AppDomain reports them and returns the first
	/// match, or null when no assembly defines the name.
	/// </summary>
	internal static Type FindType(string name)
	{
		foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
		{
			Type? type = assembly.GetType(name, false);
			if (type != null) return type;
		}
		return null;
	}

	internal static Type RequireType(string name) =>
		FindType(name) ?? throw new TypeLoadException(name);

	internal static FieldInfo Field(Type? type, string name) =>
		type?.GetField(name, Members) is { } field ? field
			: throw new MissingFieldException(type?.FullName, name);

	static PropertyInfo Property(Type type, string name) =>
		type.GetProperty(name, Members) ?? throw new MissingMemberException(type.FullName, name);

	/// <summary>
	/// With no parameter list, GetMethod matches by name only and throws AmbiguousMatchException if
	/// several overloads exist, so overloaded targets must pass a signature.
	/// </summary>
	internal static MethodInfo Method(Type? type, string name, Type[]? parameters = null)
	{
		MethodInfo? method = parameters == null
			? type?.GetMethod(name, Members)
			: type?.GetMethod(name, Members, null, parameters, null);
		return method ?? throw new MissingMethodException(type?.FullName, name);
	}

	internal List<Minimap.PinData> MapPins(Minimap map) =>
		(List<Minimap.PinData>)mapPins.GetValue(map);

	internal Minimap.PinData NamePin(Minimap map) =>
		(Minimap.PinData)namePin.GetValue(map);

	internal bool DialogOpen(object dialog) => (bool)dialogOpen.GetValue(dialog);

	internal Minimap.PinData Editing(object dialog) =>
		(Minimap.PinData)editing.GetValue(dialog);

	/// <summary>
	/// Reads the static Customs array, then the dialog's selected index, colour and compass toggle,
	/// which is stored in a wrapper whose Value property holds the bool.
	/// </summary>
	internal void ReadDialog(object dialog, out string icon, out int tint, out bool onCompass)
	{
		int[] customs = (int[])customIcons.GetValue(null);
		icon = CustomIcons[customs[(int)selected.GetValue(dialog)]];
		tint = (int)color.GetValue(dialog);
		onCompass = (bool)compassValue.GetValue(compass.GetValue(dialog));
	}

	/// <summary>
	/// Shift binds tighter than XOR, so the rounded x fills the high 32 bits, e.g. x 10.2 and z 2.6
	/// give (10 &lt;&lt; 32) ^ 3 = 42949672963.
	/// </summary>
	internal static long PositionKey(Vector3 pos) =>
		(long)Mathf.RoundToInt(pos.x) << 32 ^ Mathf.RoundToInt(pos.z);

	readonly MethodInfo dungeonWanted;
	readonly FieldInfo known;
	readonly FieldInfo rocks;
	readonly FieldInfo places;
	readonly FieldInfo player;
	readonly FieldInfo tracked;
	readonly FieldInfo entryPin;
	readonly FieldInfo entryId;
	readonly FieldInfo entryPos;
	readonly FieldInfo entryZdo;
	readonly FieldInfo entryDungeon;
	readonly FieldInfo entryOff;
	readonly FieldInfo entryName;
	readonly FieldInfo trackPin;
	readonly FieldInfo trackId;
	readonly FieldInfo trackHidden;
	readonly FieldInfo customIcons;
	readonly FieldInfo selected;
	readonly FieldInfo color;
	readonly FieldInfo compass;
	readonly FieldInfo editing;
	readonly PropertyInfo dialogOpen;
	readonly PropertyInfo compassValue;
	readonly PropertyInfo oreDetect;
	readonly PropertyInfo orePin;
	readonly PropertyInfo oreThreshold;
	readonly PropertyInfo allowOre;
	readonly PropertyInfo detectionRadius;
	/// <summary>
	/// Short-circuits, so the config entry is read only when the policy allows ore detection;
	/// CanReportDiscoveries additionally requires OreDetect.
	/// </summary>
	internal bool CanShowDiscoveries => (bool)allowOre.GetValue(null)
		&& ((ConfigEntry<bool>)orePin.GetValue(null)).Value;
	internal bool CanReportDiscoveries => CanShowDiscoveries
		&& ((ConfigEntry<bool>)oreDetect.GetValue(null)).Value;

	internal float DetectionRadius => (float)detectionRadius.GetValue(null);

	internal bool WantsDungeons =>
		(bool)dungeonWanted.Invoke(null, ["dungeon"]);

	internal IDictionary Known => (IDictionary)known.GetValue(null);

	/// <summary>
	/// Falls back to 5 when the property's value is not a ConfigEntry&lt;int&gt;, including when it
	/// is null.
	/// </summary>
	internal int OreThreshold =>
		oreThreshold.GetValue(null) is ConfigEntry<int> entry ? entry.Value : 5;

	internal IEnumerable<Location> DungeonPlaces =>
		(IEnumerable<Location>)places.GetValue(null);

	internal void TrackDock(Location location) =>
		((IList)places.GetValue(null)).Add(location);

	internal IDictionary Rocks => (IDictionary)rocks.GetValue(null);

	internal IDictionary Tracks => (IDictionary)tracked.GetValue(null);

	/// <summary>
	/// GetValue returns object, so == is plain reference equality here, not UnityEngine.Object's
	/// overloaded comparison.
	/// </summary>
	internal bool OwnPlayerLoaded => player.GetValue(null) == Player.m_localPlayer;

	internal bool EntryOff(object entry) => (bool)entryOff.GetValue(entry);

	internal void DisableEntry(object entry) => entryOff.SetValue(entry, true);

	internal bool EntryDungeon(object entry) => (bool)entryDungeon.GetValue(entry);

	internal ZDOID EntryZdo(object entry) => (ZDOID)entryZdo.GetValue(entry);

	internal string EntryId(object entry) => (string)entryId.GetValue(entry);

	internal Vector3 EntryPos(object entry) => (Vector3)entryPos.GetValue(entry);

	internal string EntryName(object entry) => (string)entryName.GetValue(entry);

	internal Minimap.PinData EntryPin(object entry) =>
		(Minimap.PinData)entryPin.GetValue(entry);

	internal void ClearEntryPin(object entry) => entryPin.SetValue(entry, null);

	readonly MethodInfo percent;

	readonly MethodInfo oreName;

	readonly MethodInfo saveOreDiscoveries;

	readonly MethodInfo screenToWorld =
		Method(typeof(Minimap), "ScreenToWorldPoint", null);

	readonly MethodInfo pinInteractRadius =
		Method(typeof(Minimap), "get_PinInteractRadius", null);

	internal readonly MethodInfo ReadTargetHealth;

	internal int ReadPercent(Component rock) =>
		(int)percent.Invoke(null, [rock]);

	internal string OreName(Component rock) =>
		(string)oreName.Invoke(null, [rock]);

	internal void SaveOreDiscoveries(Player owner) =>
		saveOreDiscoveries.Invoke(null, [owner]);

	/// <summary>
	/// Compares against the five plugin-defined types read at call time; the vehicle type is not
	/// among them.
	/// </summary>
	internal bool IsNativeAutomaticPin(Minimap.PinData pin)
	{
		return pin.m_type == (Minimap.PinType)oreType.GetValue(null)
			|| pin.m_type == (Minimap.PinType)dungeonType.GetValue(null)
			|| pin.m_type == (Minimap.PinType)shipType.GetValue(null)
			|| pin.m_type == (Minimap.PinType)cartType.GetValue(null)
			|| pin.m_type == (Minimap.PinType)portalType.GetValue(null);
	}

	internal void ClearLiveHides() => ((HashSet<string>)liveHidden.GetValue(null)).Clear();

	internal Vector3 PointerWorldPosition(Minimap map) =>
		(Vector3)screenToWorld.Invoke(map, [ZInput.pointerPosition]);

	internal float PinInteractRadius(Minimap map) =>
		(float)pinInteractRadius.Invoke(map, null);

	/// <summary>
	/// First replaces a collider or child component with its owning MineRock5, else MineRock, and
	/// returns false with zeros when neither exists or the object has no valid network view.
	/// </summary>
	internal bool TryReadRockHealth(Component target, out int health, out int maximum)
	{
		health = maximum = 0;
		// Normalize colliders or detached vein components first.
		if (target is not MineRock5 and not MineRock)
		{
			Component? owner = target.GetComponentInParent<MineRock5>();
			if (!owner) owner = target.GetComponentInParent<MineRock>();
			if (!owner) return false;
			target = owner;
		}

		ZNetView? view = target.GetComponent<ZNetView>();
		if (!view || !view.IsValid()) return false;

		ZDO? zdo = view.GetZDO();
		if (target is MineRock5 rock5)
		{
			// A non-empty health string stored on the ZDO wins; only when it is absent does the
			// code fall back to the live hit areas, then to a full-health estimate.
			string healths = zdo.GetString(ZDOVars.s_health, "");
			float maximumPerArea = SharedPinsPlugin.ScaledOreHealth(rock5.m_health);
			if (!string.IsNullOrEmpty(healths))
				return OreHealth.TryReadRockHealth(healths, maximumPerArea,
					out health, out maximum);
			if (TryReadInitializedRock(rock5, out health, out maximum)) return true;
			// Estimate used when nothing has been recorded: one area per child collider, each at
			// the scaled maximum, so current equals maximum.
			int areaCount = rock5.GetComponentsInChildren<Collider>().Length;
			return OreHealth.TryGetDisplayHealth((double)maximumPerArea * areaCount,
				(double)maximumPerArea * areaCount, out health, out maximum);
		}

		MineRock vein = (MineRock)target;
		// MineRock path. Each area's health is stored under the key "Health" plus its index, and a
		// missing key counts as full health.
		Array? areas = oldRockAreas.GetValue(vein) as Array;
		if (areas == null || areas.Length == 0) return false;
		float maximumArea = vein.GetHealth();
		double current = 0;
		// With 3 areas, a maximum of 100 and Health1 stored as -5, the clamp gives 100 + 0 + 100 =
		// 200 out of 300.
		for (int i = 0; i < areas.Length; i++)
			current += Math.Max(0f, zdo.GetFloat("Health" + i, maximumArea));
		return OreHealth.TryGetDisplayHealth(current, (double)maximumArea * areas.Length,
			out health, out maximum);
	}

	/// <summary>
	/// Sums the in-memory per-area health of an initialized MineRock5 against the scaled maximum
	/// per area; returns false when the list is missing or empty.
	/// </summary>
	bool TryReadInitializedRock(MineRock5 rock, out int health, out int maximum)
	{
		health = maximum = 0;
		IList? areas = rockAreas.GetValue(rock) as IList;
		if (areas == null || areas.Count == 0) return false;
		double current = 0;
		foreach (object area in areas)
		{
			float value = (float)rockAreaHealth.GetValue(area);
			// A single NaN or infinite area aborts the sum so the caller falls back to the
			// collider estimate.
			if (float.IsNaN(value) || float.IsInfinity(value)) return false;
			current += Math.Max(0f, value);
		}
		return OreHealth.TryGetDisplayHealth(current,
			(double)SharedPinsPlugin.ScaledOreHealth(rock.m_health) * areas.Count,
			out health, out maximum);
	}

	internal ZDOID TrackId(object track) => (ZDOID)trackId.GetValue(track);

	internal Minimap.PinData TrackPin(object track) =>
		(Minimap.PinData)trackPin.GetValue(track);

	internal bool TrackHidden(object track) => (bool)trackHidden.GetValue(track);

	/// <summary>
	/// Known kinds map to the plugin's fields, and wreck and crate kinds map to None; Manual and
	/// any other kind fall through to parsing the record's Icon.
	/// </summary>
	internal Minimap.PinType TypeFor(PinRecord record)
	{
		switch (record.Kind)
		{
			case PinKind.Ore:
				return (Minimap.PinType)oreType.GetValue(null);
			case PinKind.Dungeon:
				return (Minimap.PinType)dungeonType.GetValue(null);
			case PinKind.Ship:
				return (Minimap.PinType)shipType.GetValue(null);
			case PinKind.Cart:
				return (Minimap.PinType)cartType.GetValue(null);
			case PinKind.Portal:
				return (Minimap.PinType)portalType.GetValue(null);
			case PinKind.ArtisanNavigation:
				return (Minimap.PinType)vehicleType.GetValue(null);
			case PinKind.ArtisanWreck:
			case PinKind.ArtisanCrate:
				return Minimap.PinType.None;
		}
		// Enum.TryParse also accepts numeric text, so IsDefined rejects values like "999"; "Icon1"
		// yields Icon1, and anything unparsable yields Icon3.
		return Enum.TryParse(record.Icon, out Minimap.PinType type)
			&& Enum.IsDefined(typeof(Minimap.PinType), type)
				? type
				: Minimap.PinType.Icon3;
	}

	/// <summary>
	/// Only portal and cart types are recognised; every other type, including unrelated ones, is
	/// reported as Ship.
	/// </summary>
	internal PinKind TrackKind(Minimap.PinType type)
	{
		if (type == (Minimap.PinType)portalType.GetValue(null))
			return PinKind.Portal;
		return type == (Minimap.PinType)cartType.GetValue(null)
			? PinKind.Cart : PinKind.Ship;
	}
	readonly MethodInfo liveOn;

	internal bool ShowLive(PinRecord record) =>
		(bool)liveOn.Invoke(null, [TypeFor(record)]);

	readonly MethodInfo zoneGenerated =
		Method(typeof(ZoneSystem), "IsZoneGenerated", [typeof(Vector2s)]);

	internal bool IsZoneGenerated(ZoneSystem zones, Vector3 position) =>
		(bool)zoneGenerated.Invoke(zones, [ZoneSystem.GetZone(position)]);

	readonly FieldInfo liveHidden;

	readonly FieldInfo oreType;
	readonly FieldInfo dungeonType;
	readonly FieldInfo vehicleType;
	readonly FieldInfo shipType;
	readonly FieldInfo cartType;
	readonly FieldInfo portalType;
	readonly FieldInfo mapPins = Field(typeof(Minimap), "m_pins");
	readonly FieldInfo namePin = Field(typeof(Minimap), "m_namePin");
	readonly FieldInfo mapUpdate =
		Field(typeof(Minimap), "m_pinUpdateRequired");
	readonly FieldInfo knownObjectUsers = Field(typeof(ZDOID), "m_userIDs");
	readonly FieldInfo oreSectors = Field(typeof(ZDOMan), "m_objectsBySector");
	readonly FieldInfo rockAreas = Field(typeof(MineRock5), "m_hitAreas");
	readonly FieldInfo rockAreaHealth;
	readonly FieldInfo oldRockAreas =
		Field(typeof(MineRock), "m_hitAreas");

	internal List<ZDO>[] OreSectors(ZDOMan manager) =>
		(List<ZDO>[])oreSectors.GetValue(manager);

	internal bool KnowsObjectUser(long userId) =>
		((List<long>)knownObjectUsers.GetValue(null)).Contains(userId);

	readonly MethodInfo vanillaSprite = Method(typeof(Minimap), "GetSprite", null);

	internal Sprite VanillaSprite(Minimap map, Minimap.PinType type) =>
		(Sprite)vanillaSprite.Invoke(map, [type]);

	readonly MethodInfo extend;

	/// <summary>
	/// Passes the pin type's integer value plus one, e.g. type 4 sends 5.
	/// </summary>
	internal void Extend(Minimap map, Minimap.PinType type) =>
		extend.Invoke(null, [map, (int)type + 1]);

	readonly MethodInfo sprite =
		Method(RequireType("SeneaLUI.Theme.Icons"), "Get", [typeof(string)]);

	internal Sprite Sprite(string key) => (Sprite)sprite.Invoke(null, [key]);

	readonly MethodInfo invalidate;
	readonly MethodInfo request;

	/// <summary>
	/// With rebuild, the pin is invalidated before the map is asked for pins again; the update flag
	/// is set in both cases so the map redraws.
	/// </summary>
	internal void Refresh(Minimap map, Minimap.PinData pin, bool rebuild)
	{
		if (rebuild)
		{
			invalidate.Invoke(null, [pin]);
			request.Invoke(null, [map]);
		}
		mapUpdate.SetValue(map, true);
	}

	/// <summary>
	/// Copies the stored coordinates unchanged, keeping Y as the height axis.
	/// </summary>
	internal static Vector3 Position(PinRecord pin) =>
		new(pin.X, pin.Y, pin.Z);
}

/// <summary>
/// Byte-backed with explicit values, so each kind keeps a fixed number.
/// </summary>
enum PinKind : byte
{
	Manual = 0,
	Ore = 1,
	Dungeon = 2,
	Ship = 3,
	Cart = 4,
	Portal = 5,
	ArtisanNavigation = 6,
	ArtisanWreck = 7,
	ArtisanCrate = 8,
}
