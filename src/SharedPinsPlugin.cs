/*
 * Shares minimap pins among the players of a dedicated Valheim server through one custom RPC,
 * using Harmony hooks into the vanilla Minimap, the TalmeVik UI types, ServerSideMap and two
 * optional mods. On the dedicated server, records live in a PinStore that is loaded from and saved
 * to a file beside the world database. Non-manual uploads are checked against world objects, and
 * accepted changes are coalesced in serverChanges and broadcast to subscribed peers in batches. A
 * client sends Hello and receives a snapshot into clientRecords. Every quarter second it mirrors
 * those records onto its map through View objects, uploads its own manual pins, and reports ore,
 * dungeon and live-object discoveries. Static hooks reach plugin state through Instance, which
 * Awake sets and OnDestroy clears.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PelraNix
{
    /// <summary>
    /// The first two dependencies are hard requirements. The last two are soft: BindArtisan and
    /// BindAioPortPins look their types up by name and return without hooking anything when those
    /// types are absent.
    /// </summary>
    [BepInPlugin(Id, "TalmeVik Shared Pins", "0.1.12")]
    [BepInDependency("talmeVik.valheim.ui", "1.2.8")]
    [BepInDependency("eu.mydayyy.plugins.serversidemap", "1.3.14")]
    [BepInDependency("Dreanegade.Artisan_Mastery", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("warpalicious.More_World_Locations_AIO", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class SharedPinsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id in Awake; the AIO hooks use a separate Harmony instance with
        /// a derived id, so each set can be unpatched alone.
        /// </summary>
        public const string Id = "dalvino.valheim.pelranix";
        /// <summary>
        /// Registered on every peer's ZRpc in TickNetwork. Server and clients must use the same
        /// name, or packets from one side are never delivered to the other's Receive.
        /// </summary>
        private const string RpcName = "MIRORIA_PelraNix_2";
        /// <summary>
        /// Written into the save header. LoadWorld also accepts version 1, reads its records in the
        /// older layout, and arranges a one-time backup of that file on the next save.
        /// </summary>
        private const int FileVersion = 2;
        /// <summary>
        /// Upper bound on records per Changes packet on both ends: SendChanges splits at this size
        /// and ReceiveClient rejects larger counts. For example, 100 pending changes go out as 48,
        /// 48 and 4.
        /// </summary>
        private const int BatchSize = 48;
        /// <summary>
        /// ZDO key for the random nonzero token that RememberGravePosition writes onto the local
        /// player's own tombstone; zero means the tombstone carries no tag.
        /// </summary>
        private static readonly int GraveMarkerId = StringExtensionMethods.GetStableHashCode("talmevik_shared_grave_marker_id");
        /// <summary>
        /// ZDO key for the death point stored beside the token, so RemoveRecoveredGravePin can look
        /// for the death pin there rather than at the tombstone's current position.
        /// </summary>
        private static readonly int GraveMarkerPosition = StringExtensionMethods.GetStableHashCode("talmevik_shared_grave_marker_position");
        /// <summary>
        /// XZ distance within which a port ZDO, a native AIO anchor pin, a backfilled pin and a
        /// shared shipping-port dungeon record are treated as the same port.
        /// </summary>
        private const float PortMatchRadius = 64f;
        /// <summary>
        /// knownPortMarkers maps a port GUID to the pin that represents it. addedPortMarkers holds
        /// only the pins this plugin created, and those are the only ones it ever removes.
        /// pickerPortMarkers holds the pins of AIO's open port picker.
        /// </summary>
        private readonly Dictionary<string, Minimap.PinData> knownPortMarkers = new(); private readonly HashSet<Minimap.PinData> addedPortMarkers = new(), pickerPortMarkers = new();
        /// <summary>
        /// Keyed by the record Id derived from the container's ZDO. Filled by ArtisanWaterCreated
        /// and pruned in ScanArtisan once the container is gone or its pin has been replaced.
        /// </summary>
        private readonly Dictionary<string, (Component Container, Minimap.PinData Pin, PinRecord Record)> artisanWater = new();
        /// <summary>
        /// Reusable buffer for the iterative galleon scan. It is cleared only after a complete
        /// pass, so partial results build up across ticks.
        /// </summary>
        private readonly List<ZDO> galleons = new();
        /// <summary>
        /// Reflection handles for the AIO port integration, resolved in BindAioPortPins. A non-null
        /// portHarmony is the sign that resolution succeeded; outside the AIO hooks, the code reads
        /// these handles only behind that check.
        /// </summary>
        private Harmony portHarmony; private FieldInfo portType, portEntries, portEntryPin, portEntryInfo, portInfoPosition, portNativeAnchor, portPreview, talmevikPinViews, talmevikPinIcon, mapLocationPins, mapMode, mapVisibility, dungeonTypeForPorts;
        /// <summary>
        /// portNameKey and portGuidKey are AIO's ZDO keys for a port's name and GUID. portMinimap
        /// and portPlayer record which map and player the current port pins belong to, so a change
        /// of either discards them.
        /// </summary>
        private MethodInfo portsOpen, portClick, portNear, getPorts, isKnownPort; private ConstructorInfo portIdConstructor; private int portNameKey, portGuidKey; private Minimap portMinimap; private Player portPlayer;
        /// <summary>
        /// Unscaled-time deadlines: nextPortRefresh throttles the known-port rescan to every 10 s;
        /// nextPortBind spaces binding retries 5 s apart.
        /// </summary>
        private float nextPortRefresh, nextPortBind;
        /// <summary>
        /// portBindingAttempted becomes true once AIO's PortMap type is found, after which binding
        /// is never retried, even if it failed. pickerWasOpen marks the first frame of an open
        /// picker.
        /// </summary>
        private bool portBindingAttempted, pickerWasOpen;
        /// <summary>
        /// Artisan Mastery reflection handles. artisanWaterPin is left null when binding fails,
        /// which turns ArtisanWaterCreated into a no-op.
        /// </summary>
        private FieldInfo artisanNativeNavigation, artisanShipId, artisanWaterPin, artisanWaterIcon, artisanSprites;
        /// <summary>
        /// galleonSector is the resume cursor that GetAllZDOsWithPrefabIterative advances across
        /// calls; it is reset to 0 after each full pass.
        /// </summary>
        private MethodInfo artisanNavigationSprite; private int galleonSector; private float nextGalleonScan;
        /// <summary>
        /// Prefab names, ZDO keys and sprite asset names that the Artisan marker code compares
        /// against and looks up.
        /// </summary>
        private const string Galleon = "ShipGalleon_DO", NavigationId = "navigation_mark_ship_id", NavigationActive = "navigation_mark_active", NavigationIcon = "PinNavigationMark_DO", WreckIcon = "PinShipwreckShip_DO", CrateIcon = "PinShipwreckCrate_DO";
        /// <summary>
        /// Harmony patch methods are static, so they reach this plugin through Instance and return
        /// early whenever it is null.
        /// </summary>
        private static SharedPinsPlugin Instance;

        /// <summary>
        /// Client-side display state for one shared record. Pin is the map pin. Desired is a local
        /// edit not yet confirmed, InFlight is the copy last sent, and Displayed is what the pin
        /// currently shows. Sending is true while a request awaits the server's answer, and
        /// Removing is true when that request is a Delete.
        /// </summary>
        private sealed class View
        {
            internal Minimap.PinData Pin;
            internal PinRecord Desired, InFlight, Displayed;
            internal bool Sending, Removing;
        }

        /// <summary>
        /// Style captured from the TalmeVik pin dialog when Save begins; Pin is null when the
        /// dialog is creating a new pin.
        /// </summary>
        private sealed class DialogState
        {
            internal Minimap.PinData Pin;
            internal string Icon;
            internal int Tint;
            internal bool Compass;
        }

        /// <summary>
        /// The first byte of every packet. Its numeric value is the wire format, so the members
        /// must keep their order. The server handles Hello, Upsert, CheckOre and Delete; the client
        /// handles SnapshotStart, SnapshotEnd, Changes, OreAbsent and Reject.
        /// </summary>
        private enum Message : byte
        {
            Hello,
            SnapshotStart,
            SnapshotEnd,
            Upsert,
            Delete,
            /// <summary>
            /// Carries a count of at most BatchSize followed by that many change entries; each
            /// entry is either a full record or a deletion id.
            /// </summary>
            Changes,
            /// <summary>
            /// Sent only to the peer whose Upsert or Delete failed. It carries the server's current
            /// record, or a deletion when there is none.
            /// </summary>
            Reject,
            /// <summary>
            /// Carries an ore record with no prefab, asking the server to resolve it against world
            /// objects. The answer is either a published ore record or OreAbsent.
            /// </summary>
            CheckOre,
            OreAbsent
        }

        /// <summary>
        /// Main Harmony instance for the required hooks. Awake unpatches it completely if any of
        /// them cannot be resolved.
        /// </summary>
        private Harmony harmony;
        /// <summary>
        /// Reflection wrapper around the TalmeVik UI internals. Almost every client path reads it,
        /// and Awake constructs it before any hook is installed.
        /// </summary>
        private TalmeVikBindings ui;
        private ConfigEntry<int> oreThreshold;
        private ConfigEntry<bool> removeDepletedOre, liveMarkers, artisanMarkers;

        /// <summary>
        /// The ZNet of the current session. When TickNetwork sees a different instance, it ends the
        /// session and starts a new one.
        /// </summary>
        private ZNet currentNet;
        /// <summary>
        /// The server peer's RPC on a client. Null on the server, and null before the first Hello
        /// or after the server peer disappears.
        /// </summary>
        private ZRpc serverRpc;
        /// <summary>
        /// The current world's uid, or 0 when there is no world. It is written into the save
        /// header, and LoadWorld checks the header against it.
        /// </summary>
        private long worldId;
        private string savePath;
        /// <summary>
        /// serverActive is set only after LoadWorld succeeds on a dedicated server. saveDirty marks
        /// unsaved store changes. backupLegacySave asks the next save to keep a copy of a version-1
        /// file.
        /// </summary>
        private bool serverActive, saveDirty, backupLegacySave;

        /// <summary>
        /// Every peer RPC on which the RPC name has been registered, mapped back to its peer so
        /// Receive can check readiness and position.
        /// </summary>
        private readonly Dictionary<ZRpc, ZNetPeer> registered = new();
        /// <summary>
        /// Peers that sent Hello. Only these may send Upsert, CheckOre or Delete, and only these
        /// receive FlushChanges broadcasts.
        /// </summary>
        private readonly HashSet<ZRpc> subscribers = new();
        private readonly PinStore store = new();
        /// <summary>
        /// Pending broadcasts keyed by record id. A null value means a deletion, and a later change
        /// for the same id overwrites an earlier one.
        /// </summary>
        private readonly Dictionary<string, PinRecord> serverChanges = new();
        /// <summary>
        /// Time a live record's object was first found missing. RefreshWorldObjects drops the
        /// record only after 4 s without its object.
        /// </summary>
        private readonly Dictionary<string, float> missingObjects = new();
        /// <summary>
        /// The client's copy of the server store, filled by the snapshot and kept current by
        /// Changes and Reject packets.
        /// </summary>
        private readonly Dictionary<string, PinRecord> clientRecords = new();
        private readonly Dictionary<string, View> views = new();
        /// <summary>
        /// Reverse of views: maps a map pin created or adopted by this plugin to its record id.
        /// Hooks use it to tell shared pins from native ones.
        /// </summary>
        private readonly Dictionary<Minimap.PinData, string> ownedPins = new();
        /// <summary>
        /// Style of shared manual pins keyed by TalmeVik's position key, so the hooked TalmeVik
        /// style getters can answer for pins they do not own.
        /// </summary>
        private readonly Dictionary<long, PinRecord> manualStyle = new();
        /// <summary>
        /// Pins added by the player since the last tick, with the style captured at creation.
        /// CaptureNewManual turns them into views.
        /// </summary>
        private readonly Dictionary<Minimap.PinData, PinRecord> newManual = new();
        /// <summary>
        /// Per-key upload throttle holding the last percent sent and an expiry 8 s later. A legacy
        /// ore query stores -1, and an OreAbsent answer is accepted only for a key present here.
        /// </summary>
        private readonly Dictionary<string, (int Percent, float Until)> observed = new();
        /// <summary>
        /// Legacy ore query keys that the server reported as having no ore object. Matching
        /// TalmeVik entries are disabled and their shared markers treated as covered.
        /// </summary>
        private readonly HashSet<string> absentNativeOre = new(StringComparer.Ordinal);
        /// <summary>
        /// Shared ore records indexed by zone. Rebuilt lazily in HasSharedOreMarker whenever
        /// oreIndexDirty is set by an ore record change.
        /// </summary>
        private readonly Dictionary<Vector2s, List<PinRecord>> sharedOreByZone = new();
        /// <summary>
        /// clientReady is true once SnapshotEnd arrives; snapshotStarted covers the time between
        /// SnapshotStart and SnapshotEnd. serverHidesDepletedOre is the flag delivered with
        /// SnapshotEnd.
        /// </summary>
        private bool clientReady, snapshotStarted, serverHidesDepletedOre, oreIndexDirty;
        /// <summary>
        /// The map the current views were built on. TickClient clears every view when
        /// Minimap.instance changes.
        /// </summary>
        private Minimap clientMap;
        /// <summary>
        /// Native live marker per record id, rebuilt each discovery scan. A shared record whose
        /// native marker is on the map is not shown, to avoid a duplicate.
        /// </summary>
        private readonly Dictionary<string, Minimap.PinData> nativeLive = new();
        /// <summary>
        /// Server-side (owner, token) pairs of tombstones destroyed this session. Death pins
        /// carrying one of these are refused in AcceptPin.
        /// </summary>
        private readonly HashSet<(long, uint)> recoveredGraves = new();
        /// <summary>
        /// realtimeSinceStartup deadlines for the update, Hello, world scan, save, discovery scan
        /// and failure-log throttles.
        /// </summary>
        private float nextTick, nextHello, nextWorldScan, nextSave, nextDiscoveryScan, nextFailureLog;
        /// <summary>
        /// internalMapChange is nonzero while this plugin adds or removes pins itself, so its own
        /// AddPin and RemovePin hooks ignore those calls. loadingMap and oreRefresh are nesting
        /// counters for map loads and TalmeVik ore refreshes.
        /// </summary>
        private int internalMapChange, loadingMap, oreRefresh;
        /// <summary>
        /// Last character ZDOID checked by RefreshPublicCharacter. ZDOID.None forces a fresh check.
        /// </summary>
        private ZDOID publishedCharacter;
        private float nextPublicCharacterCheck;
        /// <summary>
        /// Non-null only between BeginDialog and EndDialog. PinAdded and the style-setter hooks
        /// read it.
        /// </summary>
        private DialogState activeDialog;
        private float nextFalseOreCleanup;
        /// <summary>
        /// Nonzero grave token set by RememberGravePosition and consumed by the first matching
        /// death pin. A token of 0 means none is pending.
        /// </summary>
        private uint pendingGraveMarker;
        private Vector3 pendingGravePosition;


        /// <summary>
        /// Resolves every AIO member up front and installs the hooks; any missing member throws
        /// into the catch, which unpatches all AIO hooks. Awake calls it once, and Update retries
        /// every 5 s until AIO's PortMap type is found.
        /// </summary>
        private void BindAioPortPins()
        {
            if (portBindingAttempted) return;
            // The flag is set only after the type is found, so a missing AIO keeps retries going,
            // while a failed binding is not retried.
            var map = TalmeVikBindings.FindType("More_World_Locations_AIO.PortMap"); if (map == null) return; portBindingAttempted = true;
            portHarmony = new Harmony("dalvino.valheim.pelranix.mwl");
            try {
                var info=TalmeVikBindings.RequireType("More_World_Locations_AIO.Port+PortInfo"); var entry=map.GetNestedType("PortEntry",TalmeVikBindings.Members); var anchor=TalmeVikBindings.RequireType("More_World_Locations_AIO.Traders.MinimapTraderIcons"); var portUI=TalmeVikBindings.RequireType("More_World_Locations_AIO.PortUI");
                portType=TalmeVikBindings.Field(map,"s_pinType"); portEntries=TalmeVikBindings.Field(map,"s_entries"); portEntryPin=TalmeVikBindings.Field(entry,"Pin"); portEntryInfo=TalmeVikBindings.Field(entry,"Info"); portInfoPosition=TalmeVikBindings.Field(info,"position"); var port=TalmeVikBindings.Field(info,"portID"); var vars=TalmeVikBindings.RequireType("More_World_Locations_AIO.Port+PortVars"); portNameKey=(int)TalmeVikBindings.Field(vars,"Name").GetValue(null); portGuidKey=(int)TalmeVikBindings.Field(vars,"GUID").GetValue(null); portNativeAnchor=TalmeVikBindings.Field(anchor,"achorSprite"); portPreview=TalmeVikBindings.Field(portUI,"m_tempPin");
                // AIO's KnownPorts check takes a port-id object, so the (guid, name) constructor
                // is resolved here to build one per port ZDO later.
                portsOpen=TalmeVikBindings.Method(map,"get_IsOpen"); portClick=TalmeVikBindings.Method(map.GetNestedType("LeftClickTeleports",TalmeVikBindings.Members),"Prefix"); portNear=TalmeVikBindings.Method(map,"EntryNear"); getPorts=TalmeVikBindings.Method(TalmeVikBindings.RequireType("More_World_Locations_AIO.ShipmentManager"),"GetPorts"); isKnownPort=TalmeVikBindings.Method(TalmeVikBindings.RequireType("More_World_Locations_AIO.KnownPorts"),"IsKnownPort"); portIdConstructor=port.FieldType.GetConstructor(new[]{typeof(string),typeof(string)})??throw new MissingMethodException(port.FieldType.FullName,".ctor(string, string)");
                // talmevikPinViews and talmevikPinIcon reach TalmeVik's per-pin UI images, so port
                // pins can be restyled after TalmeVik renders them. dungeonTypeForPorts is the
                // floor that EnsurePortType allocates above.
                talmevikPinViews=TalmeVikBindings.Field(ui.Pins,"Uis"); talmevikPinIcon=TalmeVikBindings.Field(ui.Pins.GetNestedType("PinUi",TalmeVikBindings.Members),"Icon"); dungeonTypeForPorts=TalmeVikBindings.Field(ui.Pins,"Dungeon");
                mapLocationPins=TalmeVikBindings.Field(typeof(Minimap),"m_locationPins"); mapMode=TalmeVikBindings.Field(typeof(Minimap),"m_mode"); mapVisibility=TalmeVikBindings.Field(typeof(Minimap),"m_visibleIconTypes");
                // AIO rewrites every visible map pin during UpdatePins. Observe after that owner,
                // stylize after its native-anchor pass, and let its prefixes select their own pin.
                PatchPort(typeof(Minimap),"Update",postfix:nameof(ObservePortMap),priority:0); PatchPort(typeof(Minimap),"UpdatePins",postfix:nameof(StylePortPins),priority:0);
                // Priority 800 places these prefixes ahead of hooks at the default 400 on the same
                // methods. While the picker is open, AIO's own decision about the click and the
                // name input comes first.
                PatchPort(typeof(Minimap),"OnMapLeftClick",nameof(LetAioHandlePortClick),null,800); PatchPort(typeof(Minimap),"ShowPinNameInput",nameof(LetAioHandlePortNameInput),null,800);
                // Optional hooks: a failure here is only logged, and the integration keeps working
                // without backfill matching or preview styling.
                TryPatchPort(map,"FindLocationPin",null,nameof(FindBackfilledPortPin)); TryPatchPort(portUI,"OnMapButton",null,nameof(StylePortPreview));
                // A collected grave shares its native icon with other TalmeVik automatic pins.
                // That generic grouping lets an AIO port near the grave absorb the grave pin.
                TryPatchPort(ui.Pins,"Groupable",nameof(KeepPortPinSeparate),null);
                Logger.LogInfo("More World Locations AIO port map integration resolved.");
            } catch(Exception ex) { portHarmony.UnpatchSelf(); portHarmony=null; Logger.LogWarning("More World Locations AIO port map integration could not be loaded: "+ex); }
        }
        /// <summary>
        /// Builds HarmonyMethods on this class at the given priority and patches through
        /// portHarmony, so OnDestroy and a failed binding can remove all AIO hooks at once. It
        /// throws if the target method cannot be found.
        /// </summary>
        private void PatchPort(Type type,string name,string prefix=null,string postfix=null,int priority=400) {
            HarmonyMethod ToPatch(string method) => method==null?null:new HarmonyMethod(TalmeVikBindings.Method(typeof(SharedPinsPlugin),method)){priority=priority};
            portHarmony.Patch(TalmeVikBindings.Method(type,name),prefix:ToPatch(prefix),postfix:ToPatch(postfix));
        }
        private void TryPatchPort(Type type,string name,string prefix=null,string postfix=null) {
            try { PatchPort(type,name,prefix,postfix); } catch(Exception ex) { Logger.LogWarning("AIO port hook "+name+" unavailable: "+ex.Message); }
        }
        /// <summary>
        /// Returns the pin type used for port pins. AIO's own type is reused when it is valid;
        /// otherwise a new type is allocated. The new type is max(visible array length, dungeon
        /// type + 1): a length of 20 with a dungeon type of 18 gives 20, and a length of 15 gives
        /// 19. The new type is then registered with TalmeVik and the map icon list and written back
        /// into AIO's static field.
        /// </summary>
        private Minimap.PinType EnsurePortType(Minimap map) {
            bool[] visible=(bool[])mapVisibility.GetValue(map); int current=(int)portType.GetValue(null);
            // AIO's pin type is reused when it lies above the TalmeVik dungeon type, inside the
            // visibility array, and has a sprite. Its visibility is always forced on.
            if(current>(int)(Minimap.PinType)dungeonTypeForPorts.GetValue(null)&&current<visible.Length&&map.m_icons.Exists(icon=>(int)icon.m_name==current)) {visible[current]=true;return (Minimap.PinType)current;}
            var type=(Minimap.PinType)Math.Max(visible.Length,(int)(Minimap.PinType)dungeonTypeForPorts.GetValue(null)+1);
            ui.Extend(map,type);
            map.m_icons.Add(new Minimap.SpriteData{m_name=type,m_icon=PortDisplaySprite()}); portType.SetValue(null,(int)type); return type;
        }

        /// <summary>
        /// Reads AIO's static IsOpen through reflection. It is false whenever the integration is
        /// not bound.
        /// </summary>
        private bool IsPortPickerOpen => portHarmony!=null && (bool)portsOpen.Invoke(null,null);
        /// <summary>
        /// Returning true lets Minimap.OnMapLeftClick run. While the picker is open, AIO's
        /// LeftClickTeleports prefix makes that decision instead.
        /// </summary>
        private static bool LetAioHandlePortClick() { var self=Instance; return self==null || !self.IsPortPickerOpen || (bool)self.portClick.Invoke(null,null); }
        /// <summary>
        /// Suppresses the vanilla pin-name input when the picker is open and AIO has a port entry
        /// near the clicked point.
        /// </summary>
        private static bool LetAioHandlePortNameInput(Vector3 __0) { var self=Instance; return self==null || !self.IsPortPickerOpen || self.portNear.Invoke(null,new object[]{__0})==null; }
        /// <summary>
        /// While the picker is open, gives each AIO entry pin the port type and AIO's recorded
        /// position, and refreshes it only on first sight or after its type changes. The first open
        /// frame centres the map on the entry nearest the local player.
        /// </summary>
        private void UpdatePickerPins(Minimap map) {
            var type=EnsurePortType(map); Minimap.PinData nearest=null; float nearestDistance=float.MaxValue;
            foreach(var entry in (IEnumerable)portEntries.GetValue(null)) { var pin=(Minimap.PinData)portEntryPin.GetValue(entry); if(pin==null) continue;
                if(pickerPortMarkers.Add(pin)||pin.m_type!=type) {pin.m_type=type;pin.m_pos=(Vector3)portInfoPosition.GetValue(portEntryInfo.GetValue(entry));ui.Refresh(map,pin,true);}
                float distance=Utils.DistanceXZ(Player.m_localPlayer.transform.position,pin.m_pos); if(distance<nearestDistance) {nearest=pin;nearestDistance=distance;}
            }
            if(!pickerWasOpen&&nearest!=null) {pickerWasOpen=true;Logger.LogInfo("AIO Port Map has "+pickerPortMarkers.Count+" eligible destinations.");map.ShowPointOnMap(nearest.m_pos);ui.Refresh(map,nearest,false);}
            // Runs every picker frame, so TalmeVik's icon follows the highlight colour that AIO
            // puts on the native icon element.
            CopyPortHighlight();
        }
        /// <summary>
        /// Postfix on AIO's FindLocationPin. When AIO found nothing on the tracked map, it offers
        /// the nearest pin this plugin added within PortMatchRadius, skipping pins in the exclusion
        /// set and pins already gone from the map.
        /// </summary>
        private static void FindBackfilledPortPin(Minimap __0,Vector3 __1,HashSet<Minimap.PinData> __2,ref Minimap.PinData __result) {
            var self=Instance; if(__result!=null || __0!=self.portMinimap) return;
            var pins=self.ui.MapPins(__0); float nearest=PortMatchRadius;
            foreach(var pin in self.addedPortMarkers) { float distance=Utils.DistanceXZ(__1,pin.m_pos); if(!__2.Contains(pin)&&pins.Contains(pin)&&distance<nearest) {__result=pin;nearest=distance;} }
        }
        /// <summary>
        /// Postfix on Minimap.Update. It resets port pins on a new map or player. While the large
        /// map has the picker open it updates picker pins every frame; otherwise it rescans known
        /// ports at most every 10 s, and only while the large map is showing.
        /// </summary>
        private static void ObservePortMap(Minimap __instance) {
            var self=Instance; var player=Player.m_localPlayer; if(self==null||player==null||ZDOMan.instance==null) return; // World objects and icons must be current.
            try {
                if(__instance!=self.portMinimap||player!=self.portPlayer) {self.ClearKnownPortPins();self.portMinimap=__instance;self.portPlayer=player;}
                bool large=(Minimap.MapMode)self.mapMode.GetValue(__instance)==Minimap.MapMode.Large;
                if(large&&self.IsPortPickerOpen) {self.UpdatePickerPins(__instance);return;}
                // The first frame after the picker closes forgets picker pins and zeroes the
                // refresh deadline, so the known-port scan runs on the same frame.
                if(self.pickerWasOpen){self.pickerWasOpen=false;self.pickerPortMarkers.Clear();self.nextPortRefresh=0;}
                if(!large||Time.unscaledTime<self.nextPortRefresh) return; self.nextPortRefresh=Time.unscaledTime+10f;
                self.RefreshKnownPortPins(__instance,player);
            } catch(Exception ex) {self.LogFailure("AIO port markers",ex);} }
        /// <summary>
        /// For every port ZDO with a GUID and a name that the local player knows, it picks a pin in
        /// this order: the closest unclaimed native AIO anchor pin within 64 units, the pin added
        /// earlier for that GUID, or a new double-size pin. Ports no longer known lose their added
        /// pins.
        /// </summary>
        private void RefreshKnownPortPins(Minimap map,Player player) {
            var type=EnsurePortType(map); var markers=(Dictionary<Vector3,Minimap.PinData>)mapLocationPins.GetValue(map); var anchor=(Sprite)portNativeAnchor.GetValue(null);
            var activeIds=new HashSet<string>(StringComparer.Ordinal); var matchedPins=new HashSet<Minimap.PinData>();
            foreach(ZDO zdo in (IEnumerable)getPorts.Invoke(null,null)) {
                // Ports with a blank GUID or name are skipped, and so is any repeat of a GUID
                // already handled this pass.
                string guid=zdo.GetString(portGuidKey,""),name=zdo.GetString(portNameKey,""); if(string.IsNullOrEmpty(guid)||string.IsNullOrEmpty(name)||activeIds.Contains(guid)) continue;
                object port=portIdConstructor.Invoke(new object[]{guid,name}); if(!(bool)isKnownPort.Invoke(null,new[]{player,port})) continue;
                activeIds.Add(guid);
                Vector3 position=zdo.GetPosition(); Minimap.PinData match=null; float matchDistance=PortMatchRadius;
                // matchedPins stops two nearby ports from claiming the same native anchor pin.
                foreach(var native in markers) { float distance=Utils.DistanceXZ(position,native.Key); if(anchor&&native.Value.m_icon==anchor&&distance<matchDistance&&!matchedPins.Contains(native.Value)) {match=native.Value;matchDistance=distance;} }
                // A previously added pin is reused only if it is still in addedPortMarkers and
                // still on the map.
                knownPortMarkers.TryGetValue(guid,out var owned); if(match==null&&owned!=null&&addedPortMarkers.Contains(owned)&&ui.MapPins(map).Contains(owned)) match=owned;
                if(match==null) {match=map.AddPin(position,type,name,false,false,0L,default);match.m_doubleSize=true;addedPortMarkers.Add(match);}
                // When a port moves from a backfilled pin to a native one, the backfilled pin is
                // removed; RemoveBackfilledPortPin ignores native pins.
                if(owned!=match) RemoveBackfilledPortPin(map,owned); knownPortMarkers[guid]=match; matchedPins.Add(match);
                // Position and name are rewritten only on change. A name label object is created
                // if missing before its text is set.
                if(match.m_name!=name||match.m_pos!=position) {match.m_pos=position;match.m_name=name;if(match.m_NamePinData==null)match.m_NamePinData=new Minimap.PinNameData(match);if(match.m_NamePinData.PinNameText)match.m_NamePinData.PinNameText.text=name;ui.Refresh(map,match,true);}
            }
            var stale=new List<string>(); foreach(var owned in knownPortMarkers) if(!activeIds.Contains(owned.Key)) stale.Add(owned.Key);
            foreach(var id in stale) {RemoveBackfilledPortPin(map,knownPortMarkers[id]);knownPortMarkers.Remove(id);}
        }
        /// <summary>
        /// The addedPortMarkers.Remove check makes this a no-op for any pin that AIO or the game
        /// owns.
        /// </summary>
        private void RemoveBackfilledPortPin(Minimap map,Minimap.PinData pin) {
            if(pin!=null&&addedPortMarkers.Remove(pin)&&map) map.RemovePin(pin); // Only pins this hook added.
        }
        /// <summary>
        /// Removes only the pins this plugin added. It runs when the map or player changes and when
        /// the session ends.
        /// </summary>
        private void ClearKnownPortPins() {
            if(portMinimap) foreach(var pin in addedPortMarkers) portMinimap.RemovePin(pin);
            knownPortMarkers.Clear();addedPortMarkers.Clear();pickerPortMarkers.Clear();pickerWasOpen=false;portMinimap=null;portPlayer=null;nextPortRefresh=0;
        }
        /// <summary>
        /// Postfix on PortUI.OnMapButton: gives AIO's temporary preview pin the port type and
        /// anchor sprite, provided that pin is still on the map.
        /// </summary>
        private static void StylePortPreview() {
            var self=Instance; var map=Minimap.instance; var pin=(Minimap.PinData)self.portPreview.GetValue(null); if(!map||pin==null||!self.ui.MapPins(map).Contains(pin)) return;
            pin.m_type=self.EnsurePortType(map); var anchor=self.PortDisplaySprite(); if(anchor)pin.m_icon=anchor; self.ui.Refresh(map,pin,true);
        }
        /// <summary>
        /// A pin counts as a port marker if it has AIO's anchor icon, has the port pin type,
        /// belongs to the open picker, or is a shared dungeon record whose icon names a shipping
        /// port.
        /// </summary>
        private bool IsPortMarker(Minimap.PinData pin) {
            var anchor=(Sprite)portNativeAnchor.GetValue(null);
            return (anchor&&pin.m_icon==anchor) || pin.m_type==(Minimap.PinType)portType.GetValue(null) || pickerPortMarkers.Contains(pin)
                || (ownedPins.TryGetValue(pin,out var id)&&clientRecords.TryGetValue(id,out var record)&&record.Kind==PinKind.Dungeon&&DungeonNames.IsShippingPort(record.Icon));
        }
        /// <summary>
        /// Returning false skips TalmeVik's check and reports a port pin as never groupable.
        /// </summary>
        private static bool KeepPortPinSeparate(Minimap.PinData __0,ref bool __result) {
            // For any pin that is not a port marker, returning true leaves TalmeVik's own grouping
            // check to decide.
            if(!Instance.IsPortMarker(__0)) return true; __result=false; return false;
        }
        /// <summary>
        /// Uses TalmeVik's "anchor" sprite first, then AIO's native anchor sprite, then TalmeVik's
        /// "ship" sprite; the result can still be null.
        /// </summary>
        private Sprite PortDisplaySprite() {
            var anchor=ui.Sprite("anchor"); if(anchor)return anchor;
            var native=(Sprite)portNativeAnchor.GetValue(null); return native?native:ui.Sprite("ship");
        }
        /// <summary>
        /// Postfix on Minimap.UpdatePins. It makes picker pins and their names visible again and
        /// sets the port sprite on both TalmeVik's view image and the native icon element. It does
        /// nothing when no port sprite exists.
        /// </summary>
        private static void StylePortPins(Minimap __instance) {
            var self=Instance; var anchor=self.PortDisplaySprite(); if(!anchor) return;
            var views=(IDictionary)self.talmevikPinViews.GetValue(null);
            foreach(var pin in self.ui.MapPins(__instance)) {
                if(pin.m_uiElement&&self.IsPortMarker(pin)) {
                    if(self.pickerPortMarkers.Contains(pin)) {pin.m_uiElement.gameObject.SetActive(true);if(pin.m_NamePinData?.PinNameGameObject)pin.m_NamePinData.PinNameGameObject.SetActive(true);}
                    // A pin may have no TalmeVik view; it then gets only the native icon.
                    var view=views[pin]; if(view!=null&&self.talmevikPinIcon.GetValue(view) is UnityEngine.UI.Image icon&&icon)icon.sprite=anchor; if(pin.m_iconElement)pin.m_iconElement.sprite=anchor;
                }
            }
        }
        private static void CopyPortHighlight() {
            var self=Instance; var views=(IDictionary)self.talmevikPinViews.GetValue(null);
            foreach(var pin in self.pickerPortMarkers) if(pin.m_iconElement&&views[pin] is object view&&self.talmevikPinIcon.GetValue(view) is UnityEngine.UI.Image icon&&icon)icon.color=pin.m_iconElement.color;
        }
        /// <summary>
        /// True when a shared shipping-port dungeon record lies within 64 units of a known or
        /// picker port pin. ShouldDisplay then hides the shared pin, so each port shows a single
        /// marker.
        /// </summary>
        private bool UsesAioPortMarker(PinRecord record) {
            if(portHarmony==null||record.Kind!=PinKind.Dungeon||!DungeonNames.IsShippingPort(record.Icon)) return false;
            var position=TalmeVikBindings.Position(record);
            foreach(var pin in knownPortMarkers.Values) if(Utils.DistanceXZ(position,pin.m_pos)<PortMatchRadius) return true;
            foreach(var pin in pickerPortMarkers) if(Utils.DistanceXZ(position,pin.m_pos)<PortMatchRadius) return true;
            return false;
        }
        /// <summary>
        /// Binds only when both Artisan types exist. Only the water-container pin is hooked; the
        /// navigation pin is read directly during ScanArtisan.
        /// </summary>
        private void BindArtisan() {
            var tracker = TalmeVikBindings.FindType("Artisan_Mastery.NavigationMarkTracker");
            var water = TalmeVikBindings.FindType("Artisan_Mastery.WaterContainerSpawner");
            if(tracker==null || water==null) return;
            try {
                artisanNativeNavigation=TalmeVikBindings.Field(tracker,"_pin");
                artisanShipId=TalmeVikBindings.Field(tracker,"_trackedShipId");
                artisanNavigationSprite=TalmeVikBindings.Method(tracker,"GetPinSprite");
                artisanSprites=TalmeVikBindings.Field(water,"PinSprites");
                var component=water.GetNestedType("WaterContainerPinComponent",TalmeVikBindings.Members)?? throw new TypeLoadException("WaterContainerPinComponent");
                artisanWaterPin=TalmeVikBindings.Field(component,"Pin"); artisanWaterIcon=TalmeVikBindings.Field(component,"PinSprite");
                // The postfix sees each container's pin right after Artisan creates it.
                Hook(component,"TryCreatePin",postfix:nameof(ArtisanWaterCreated));
                Logger.LogInfo("Artisan Mastery marker integration resolved.");
            } catch(Exception ex) { artisanWaterPin=null; Logger.LogWarning("Artisan Mastery marker hooks could not be resolved: "+ex.Message); }
        }
        /// <summary>
        /// Builds a wreck or crate record from a newly created Artisan pin, keyed by the
        /// container's network object id, and keeps it until ScanArtisan reports it. Pins with any
        /// other icon and containers without a valid ZNetView are ignored.
        /// </summary>
        private static void ArtisanWaterCreated(Component __instance) {
            var self=Instance; if(self==null||self.artisanWaterPin==null||!self.artisanMarkers.Value) return;
            if(!(self.artisanWaterPin.GetValue(__instance) is Minimap.PinData native)) return;
            var view=__instance.GetComponentInParent<ZNetView>(); if(!view||!view.IsValid()) return;
            string icon=self.artisanWaterIcon.GetValue(__instance) as string;
            if(icon!=WreckIcon&&icon!=CrateIcon) return;
            var record=new PinRecord{Kind=icon==WreckIcon?PinKind.ArtisanWreck:PinKind.ArtisanCrate,Name=native.m_name??"",Icon=icon};
            SetObject(record,view.GetZDO().m_uid); SetPosition(record,native.m_pos); self.artisanWater[record.Id]=(__instance,native,record);
        }
        /// <summary>
        /// Registers each remembered Artisan pin as the native marker for its record and reports
        /// records the server does not have yet. Entries whose container was destroyed, or whose
        /// pin Artisan replaced, are dropped first.
        /// </summary>
        private void ScanArtisan(float now) {
            if(!artisanMarkers.Value) return;
            foreach(var entry in artisanWater.ToArray()) {
                if(entry.Value.Container==null || artisanWaterPin.GetValue(entry.Value.Container)!=entry.Value.Pin) artisanWater.Remove(entry.Key);
                else { nativeLive[entry.Key]=entry.Value.Pin; if(!clientRecords.ContainsKey(entry.Key)) Report(entry.Value.Record,now); }
            }
            var navigation=artisanNativeNavigation?.GetValue(null) as Minimap.PinData;
            if(navigation!=null) {
                string shipId=(string)artisanShipId.GetValue(null);
                // ValidateArtisan stores the tracked ship's navigation id in Icon, so the single
                // Artisan navigation pin is mapped to the record with that Icon.
                if(!string.IsNullOrEmpty(shipId)) foreach(var record in clientRecords.Values) if(record.Kind==PinKind.ArtisanNavigation&&record.Icon==shipId) nativeLive[record.Id]=navigation;
            }
        }
        private Sprite ArtisanSprite(PinKind kind) {
            // When Artisan's sprite method is missing or returns no sprite, TalmeVik's "ship"
            // sprite is used instead.
            if(kind==PinKind.ArtisanNavigation) return artisanNavigationSprite?.Invoke(null,new object[]{NavigationIcon}) as Sprite ?? ui.Sprite("ship");
            string asset = kind==PinKind.ArtisanWreck?WreckIcon:CrateIcon;
            if(artisanSprites?.GetValue(null) is IDictionary<string,Sprite> sprites && sprites.TryGetValue(asset,out var sprite)) return sprite;
            return ui.Sprite(kind==PinKind.ArtisanWreck?"ship":"bag");
        }
        /// <summary>
        /// Server-side check of an Artisan record against its world object. A navigation mark needs
        /// a galleon with the active flag set; its Icon is then replaced by the ship's navigation
        /// id, its name is cleared, and an empty id fails the check. Wrecks and crates must match
        /// one of three prefab names each.
        /// </summary>
        private static bool ValidateArtisan(PinRecord pin,ZDO zdo,GameObject prefab) {
            string name=prefab.name;
            switch(pin.Kind) {
            case PinKind.ArtisanNavigation: if(name!=Galleon || !zdo.GetBool(NavigationActive,false)) return false; pin.Icon=zdo.GetString(NavigationId,""); pin.Name=""; return pin.Icon.Length>0;
            case PinKind.ArtisanWreck: return name=="ShipwreckFloatingShipFull_DO" || name=="ShipwreckFloatingShipFront_DO" || name=="ShipwreckFloatingShipBack_DO";
            case PinKind.ArtisanCrate: return name=="ShipwreckFloatingCrateLarge_DO" || name=="ShipwreckFloatingCrateMedium_DO" || name=="ShipwreckFloatingCrateSmall_DO";
            default: return false;
            }
        }
        /// <summary>
        /// Server task: once a full iterative sweep of galleon ZDOs completes, it upserts a
        /// navigation record for each galleon that passes validation. It then starts a new sweep no
        /// sooner than 2 s later. It does nothing when the option is off or the galleon prefab is
        /// not registered.
        /// </summary>
        private void ScanGalleonMarks(float now) {
            var zdos=ZDOMan.instance; var net=ZNetScene.instance; if(!artisanMarkers.Value || zdos==null || !net || !net.GetPrefab(Galleon) || now<nextGalleonScan) return;
            // Returns false while the sweep is still incomplete; galleons and galleonSector keep
            // their progress for the next tick.
            if(!zdos.GetAllZDOsWithPrefabIterative(Galleon,galleons,ref galleonSector)) return;
            var galleonPrefab = net.GetPrefab(Galleon);
            foreach(var zdo in galleons) if(zdo!=null&&zdo.IsValid()) {
                var pin=new PinRecord{Kind=PinKind.ArtisanNavigation};SetObject(pin,zdo.m_uid);
                if(PrepareLive(pin,zdo,galleonPrefab)&&store.Upsert(pin,SharedOreThreshold,out var accepted,false,false)) RecordChange(pin.Id,accepted);
            }
            galleons.Clear();galleonSector=0;nextGalleonScan=now+2f;
        }
        private void ResetArtisanClient() { artisanWater.Clear(); }
        /// <summary>
        /// Client side of the protocol. SnapshotStart clears the mirror only before the client is
        /// ready. Changes are accepted once a snapshot has begun. OreAbsent is accepted only for a
        /// key this client asked about, with no trailing bytes. Reject is accepted only after the
        /// snapshot.
        /// </summary>
        private void ReceiveClient(Message message,BinaryReader reader) {
            switch(message) {
            case Message.SnapshotStart: if(!clientReady){snapshotStarted=true;clientRecords.Clear();oreIndexDirty=true;} break;
            case Message.SnapshotEnd:
                if(snapshotStarted&&!clientReady) {
                    // The depletion flag is optional: a SnapshotEnd without it leaves depleted ore
                    // unhidden.
                    serverHidesDepletedOre=reader.BaseStream.Position<reader.BaseStream.Length&&reader.ReadBoolean();
                    snapshotStarted=false;clientReady=true;Logger.LogInfo("Shared pin snapshot received. "+clientRecords.Count+" records.");
                }
                break;
            case Message.Changes:
                if(!snapshotStarted&&!clientReady) return;
                // A bad count throws; Receive logs the exception and drops the rest of the packet.
                int count=reader.ReadInt32(); if(count<0||count>BatchSize) throw new InvalidDataException("Invalid pin batch.");
                for(int i=0;i<count;i++) ReadChange(reader,false); break;
            case Message.OreAbsent: {
                var key=reader.ReadString(); if(!clientReady||reader.BaseStream.Position!=reader.BaseStream.Length||!observed.ContainsKey(key)) break;
                absentNativeOre.Add(key); break;
            }
            case Message.Reject: if(clientReady) ReadChange(reader,true); break;
            }
        }
        /// <summary>
        /// Applies one change entry. A false flag is followed by a deleted id; true is followed by
        /// a full record. Any ore change marks the zone index stale. Only a manual record answering
        /// this client's own pending request goes on to settle its View.
        /// </summary>
        private void ReadChange(BinaryReader reader,bool rejected) {
            if(!reader.ReadBoolean()) {
                string id=reader.ReadString();
                if(clientRecords.TryGetValue(id,out var old)&&old.Kind==PinKind.Ore) oreIndexDirty=true;
                clientRecords.Remove(id);RemoveView(id);return;
            }
            var pin=PinRecord.Read(reader,true);
            clientRecords[pin.Id]=pin;if(pin.Kind==PinKind.Ore)oreIndexDirty=true;if(pin.Kind!=PinKind.Manual||!views.TryGetValue(pin.Id,out var view)||!view.Sending) return;
            // Once the server answers, a Desired edit equal to what was sent is finished. A newer
            // edit made while the request was in flight stays in Desired and goes out on the next
            // tick. A Reject always discards the local edit, because the record just stored is the
            // server's current one. A refused removal drops the removed pin, so TickClient shows the
            // record again.
            if(rejected&&view.Removing){RemoveView(pin.Id);return;}
            // Example: an upload sends name A and the user renames the pin to B before the answer
            // arrives. Desired then holds B, differs from InFlight, and survives for the next
            // upload.
            if(rejected||view.Desired==null||view.InFlight==null||view.InFlight.SameDisplay(view.Desired)) view.Desired=null;
            view.Sending=view.Removing=false;view.InFlight=null;
        }
        /// <summary>
        /// Runs at 4 Hz while ClientActive. Manual capture and upload run every tick; discovery and
        /// live scans run at most once a second. Each record then gets a pin created or restyled,
        /// or its view removed when it should not show. Views with a pending removal are left
        /// untouched.
        /// </summary>
        private void TickClient(float now) {
            var map=Minimap.instance;
            if(map!=clientMap){ClearViews();clientMap=map;}
            // Copied into a set once per tick, so the many membership checks below do not walk
            // TalmeVik's pin list again.
            var currentPins=new HashSet<Minimap.PinData>(ui.MapPins(map));
            CaptureNewManual(map,currentPins);SendManualChanges(currentPins);
            if(now>=nextDiscoveryScan) {nextDiscoveryScan=now+1f;ScanDiscoveries(now);ReconcileNativeOreMarkers(map);ScanLive(now);}
            foreach(var record in clientRecords.Values) {
                if(record.Kind==PinKind.Dungeon) {
                    // A shared dungeon record replaces TalmeVik's own entry pin for the same spot.
                    var entry=GetEntry(record);if(entry!=null&&ui.EntryPin(entry)!=null){var native=ui.EntryPin(entry);ui.ClearEntryPin(entry);DropPin(map,native);}
                }
                if(!ShouldDisplay(record,currentPins)) {RemoveView(record.Id);continue;}
                if(!views.TryGetValue(record.Id,out var view)) {view=new View();views.Add(record.Id,view);}
                // A pending local edit is shown in place of the server's record, so the user's
                // change does not flicker back while the upload is in flight.
                if(view.Removing) continue; var desired=view.Desired??record;
                if(view.Pin==null) MakePin(map,view,desired);else if(view.Displayed==null||!view.Displayed.SameDisplay(desired)) ApplyPin(map,view,desired);
            }
        }
        /// <summary>
        /// Order matters. AIO-covered ports and ore hidden by policy are hidden first. Discoveries
        /// then follow TalmeVik's discovery switch, and non-live records always show. Live records
        /// are hidden when their native marker is on the map.
        /// </summary>
        private bool ShouldDisplay(PinRecord record,HashSet<Minimap.PinData> currentPins) {
            if(UsesAioPortMarker(record)) return false;
            if(record.IsHiddenByOrePolicy(serverHidesDepletedOre)) return false;
            if(record.IsDiscovery) return ui.CanShowDiscoveries;
            if(!record.IsLive) return true;
            // A native marker for the same object is shown instead of the shared one.
            if(nativeLive.TryGetValue(record.Id,out var native)&&currentPins.Contains(native)) return false;
            // This depends on PinKind order: kinds below ArtisanNavigation follow TalmeVik's live
            // visibility, and the Artisan kinds follow their own option.
            if(record.Kind<PinKind.ArtisanNavigation) return ui.ShowLive(record);
            return artisanMarkers.Value;
        }
        /// <summary>
        /// TalmeVik keys dungeon entries by rounded coordinates. A record at X=100.6, Z=-20.4 looks
        /// up "d101_-20". Returns null before the own player is loaded.
        /// </summary>
        private object GetEntry(PinRecord record) {
            if(!ui.OwnPlayerLoaded) return null;
            return ui.Known["d"+Mathf.RoundToInt(record.X)+"_"+Mathf.RoundToInt(record.Z)];
        }
        /// <summary>
        /// For every non-dungeon TalmeVik entry, it disables the entry when the server reported no
        /// ore for it and no loaded rock confirms it. It drops TalmeVik's icon pin wherever a
        /// shared ore marker covers the entry. Changed entries are saved once at the end.
        /// </summary>
        private void ReconcileNativeOreMarkers(Minimap map) {
            if(!ui.OwnPlayerLoaded) return; bool recordsChanged=false;
            foreach(DictionaryEntry item in ui.Known) {
                object entry=item.Value; if(ui.EntryDungeon(entry)) continue;
                if(absentNativeOre.Count>0 && !ui.EntryOff(entry)) {
                    var checkedNative=NativeOreRecord(entry);
                    // Disabling is skipped when the rock is loaded close to the entry, since a
                    // live object outweighs the server's absence answer.
                    if(absentNativeOre.Contains(checkedNative.LegacyOreQueryKey)&&ReadNativeOre(checkedNative,ui.Rocks[ui.EntryId(entry)] as Component)==null) {ui.DisableEntry(entry);recordsChanged=true;}
                }
                // Native discovery records remain persisted for reversibility, but their icon is unnecessary.
                var marker=ui.EntryPin(entry); if(marker==null||!HasSharedOreMarker(entry)) continue;
                ui.ClearEntryPin(entry);DropPin(map,marker);
            }
            if(recordsChanged) ui.SaveOreDiscoveries(Player.m_localPlayer);
        }
        /// <summary>
        /// Decides whether a TalmeVik ore entry is already covered by a shared record. When the
        /// rock is loaded, the exact object id decides. A server absence answer counts as covered.
        /// Otherwise it scans every zone touched by a square of ±LegacyOreRadius for shared ore
        /// within 2 units, and the best-ranked match wins unless the ranking is ambiguous.
        /// </summary>
        private bool HasSharedOreMarker(object entry) {
            var native=NativeOreRecord(entry);
            var exact=ReadNativeOre(native,ui.Rocks[ui.EntryId(entry)] as Component);
            if(exact!=null) return clientRecords.ContainsKey(exact.Id);
            if(absentNativeOre.Contains(native.LegacyOreQueryKey)) return true;
            if(oreIndexDirty) {
                sharedOreByZone.Clear();
                foreach(var pin in clientRecords.Values) if(pin.Kind==PinKind.Ore) {
                    var zone=ZoneSystem.GetZone(TalmeVikBindings.Position(pin));
                    if(!sharedOreByZone.TryGetValue(zone,out var zonePins))sharedOreByZone[zone]=zonePins=new List<PinRecord>();
                    zonePins.Add(pin);
                }
                oreIndexDirty=false;
            }
            Vector3 position=TalmeVikBindings.Position(native);var extent=new Vector3(PinRecord.LegacyOreRadius,0,PinRecord.LegacyOreRadius);
            var min=ZoneSystem.GetZone(position-extent);var max=ZoneSystem.GetZone(position+extent);
            PinRecord match=null;int bestRank=0;bool ambiguous=false;
            for(int x=min.x;x<=max.x;x++)for(int z=min.y;z<=max.y;z++)if(sharedOreByZone.TryGetValue(new Vector2s((short)x,(short)z),out var zonePins))
                foreach(var pin in zonePins) {
                    // 4 is the squared distance, so only records within 2 units of the entry are
                    // ranked.
                    if(native.DistanceSquared(pin.X,pin.Y,pin.Z)>4f) continue;
                    int rank=native.LegacyOreMatchRank(pin.X,pin.Y,pin.Z,pin.Name);
                    PinRecord.ConsiderOreMatch(pin,rank,ref match,ref bestRank,ref ambiguous);
                }
            return match!=null&&!ambiguous;
        }
        /// <summary>
        /// Builds a legacy-style ore record from a TalmeVik entry: name, entry position and the
        /// remembered object id, with no prefab.
        /// </summary>
        private PinRecord NativeOreRecord(object entry) {
            var native=new PinRecord{Kind=PinKind.Ore,Name=ui.EntryName(entry)};
            SetPosition(native,ui.EntryPos(entry));SetObject(native,ui.EntryZdo(entry));return native;
        }
        /// <summary>
        /// Upgrades a legacy record to an exact one when its rock is loaded with a valid ZDO within
        /// 0.125 units (0.015625 squared) of the entry. The copy takes the prefab, the live
        /// position and the object id. Returns null otherwise.
        /// </summary>
        private PinRecord ReadNativeOre(PinRecord legacy,Component rock) {
            var view=rock?rock.GetComponent<ZNetView>():null;if(!view||!view.IsValid())return null;
            var zdo=view.GetZDO();var position=zdo.GetPosition();
            if(legacy.DistanceSquared(position.x,position.y,position.z)>0.015625f)return null;
            var exact=legacy.Copy();exact.OrePrefab=zdo.GetPrefab();SetPosition(exact,position);SetObject(exact,zdo.m_uid);return exact;
        }
        /// <summary>
        /// Converts pins from PinAdded into manual views. The pin still showing the name input
        /// waits for a later tick, and pins removed in the meantime are discarded. A pin whose id
        /// is already shared, as a deterministic boss or quest id can be, is dropped as a
        /// duplicate.
        /// </summary>
        private void CaptureNewManual(Minimap map,HashSet<Minimap.PinData> currentPins) {
            foreach(var pair in newManual.ToArray()) {
                var pin=pair.Key;if(pin==ui.NamePin(map))continue;
                newManual.Remove(pin);if(!currentPins.Contains(pin))continue;
                var record=pair.Value;record.Id=ManualId(pin);record.Kind=PinKind.Manual;ReadManual(pin,record);
                if(views.ContainsKey(record.Id)||clientRecords.ContainsKey(record.Id)) DropPin(map,pin);
                else {var view=new View{Pin=pin,Desired=record,Displayed=record};views.Add(record.Id,view);ownedPins.Add(pin,record.Id);manualStyle[TalmeVikBindings.PositionKey(pin.m_pos)]=record;}
            }
        }
        /// <summary>
        /// Returns a 32-character hex id. Boss pins and the four Hildir quest types hash type and
        /// exact position with SHA-256 and keep the first 16 bytes, so the same vanilla pin yields
        /// the same id for every player. Other pins get a random GUID.
        /// </summary>
        private static string ManualId(Minimap.PinData pin) {
            // Boss and quest location pins get an ID derived from type and position, so every player derives the same one.
            if(pin.m_type==Minimap.PinType.Boss||(pin.m_type>=Minimap.PinType.Hildir1&&pin.m_type<=Minimap.PinType.Hildir1+3)) {
                // "R" formatting with the invariant culture writes floats the same way on every
                // machine; without it the hashes could differ between players.
                string seed=string.Format(System.Globalization.CultureInfo.InvariantCulture,"{0}:{1:R}:{2:R}:{3:R}",pin.m_type,pin.m_pos.x,pin.m_pos.y,pin.m_pos.z);
                using(var sha=System.Security.Cryptography.SHA256.Create()){var bytes=sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(seed));Array.Resize(ref bytes,16);return new Guid(bytes).ToString("N");}
            }
            return Guid.NewGuid().ToString("N");
        }
        /// <summary>
        /// Uploads each manual view's changes. A pin gone from the map is deleted on the server
        /// using the accepted revision, or simply forgotten if it was never accepted. An edited pin
        /// is sent as an Upsert at the accepted revision. Only one request per view is in flight at
        /// a time.
        /// </summary>
        private void SendManualChanges(HashSet<Minimap.PinData> currentPins) {
            foreach(var pair in views.ToArray()) {
                if(pair.Value.Pin==null)continue;
                clientRecords.TryGetValue(pair.Key,out var accepted);
                var record=pair.Value.Desired??accepted;if(record==null||record.Kind!=PinKind.Manual)continue;
                if(!currentPins.Contains(pair.Value.Pin)) {
                    if(!pair.Value.Sending) { if(accepted==null)RemoveView(pair.Key);else{pair.Value.Sending=pair.Value.Removing=true;Send(serverRpc,Message.Delete,writer=>{writer.Write(pair.Key);writer.Write(accepted.Revision);});} }
                    continue;
                }
                // With nothing pending, a Displayed record that differs from the accepted one
                // means a server update not yet drawn. Reading the pin now would push the stale
                // state back, so this tick skips it.
                if(!pair.Value.Sending&&pair.Value.Desired==null&&pair.Value.Displayed!=null&&!pair.Value.Displayed.SameDisplay(record))continue;
                var updated=record.Copy();ReadManual(pair.Value.Pin,updated);
                // SetCustom often runs immediately after add once the user picks a TalmeVik icon.
                if(pair.Value.Desired==null&&pair.Value.Displayed!=null&&!pair.Value.Displayed.SameDisplay(updated)) pair.Value.Desired=updated; else if(pair.Value.Desired!=null) pair.Value.Desired=updated;
                if(pair.Value.Sending||pair.Value.Desired==null)continue;
                // An edit that already equals the server's record needs no request.
                if(accepted!=null&&accepted.SameDisplay(pair.Value.Desired)){pair.Value.Desired=null;continue;}
                // An invalid record stays in Desired and is retried each tick without being sent.
                updated=pair.Value.Desired.Copy();updated.Revision=accepted?.Revision??0;if(!updated.IsValid())continue;
                pair.Value.Sending=true;pair.Value.InFlight=updated;Send(serverRpc,Message.Upsert,updated.Write);
            }
        }
        /// <summary>
        /// Copies the pin into the record. The name is capped at 200 characters. A custom TalmeVik
        /// icon is kept only at a positive CustomIcons index; otherwise the vanilla type name is
        /// used, or "Icon3" for type values the enum does not define.
        /// </summary>
        private static void ReadManual(Minimap.PinData pin,PinRecord record) {
            string name=pin.m_name ?? "";record.Name=name.Substring(0,Math.Min(name.Length,200));
            if(Array.IndexOf(TalmeVikBindings.CustomIcons,record.Icon)<=0)record.Icon=Enum.IsDefined(typeof(Minimap.PinType),pin.m_type)?pin.m_type.ToString():"Icon3";
            record.Checked=pin.m_checked;SetPosition(record,pin.m_pos);
        }
        /// <summary>
        /// At most every 1.5 s, from the ore-refresh prefix. It removes TalmeVik entries where a
        /// loaded component or a world object within 1 unit fails IsOreComponent. Their pins are
        /// dropped and the discovery list is saved.
        /// </summary>
        private void RemoveFalseOreDiscoveries() {
            var map=Minimap.instance;var player=Player.m_localPlayer;
            if(!map||!player||!ui.OwnPlayerLoaded||!ZNetScene.instance||ZDOMan.instance==null||Time.unscaledTime<nextFalseOreCleanup) return;
            nextFalseOreCleanup=Time.unscaledTime+1.5f;
            var remove=new List<string>();
            foreach(DictionaryEntry item in ui.Known) {
                var entry=item.Value;if(ui.EntryDungeon(entry))continue;
                var key=(string)item.Key;var component=ui.Rocks[key] as Component;
                if(component&&(component.transform.position-ui.EntryPos(entry)).sqrMagnitude<=1f&&!IsOreComponent(component)) {remove.Add(key);continue;}
                var zdoId=ui.EntryZdo(entry);if(zdoId.IsNone())continue;
                var zdo=ZDOMan.instance.GetZDO(zdoId);
                if(zdo==null||(zdo.GetPosition()-ui.EntryPos(entry)).sqrMagnitude>1f)continue;
                var prefab=ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                if(prefab&&!IsOreComponent(OreComponent(prefab))) remove.Add(key);
            }
            foreach(var key in remove) {
                var marker=ui.EntryPin(ui.Known[key]);if(marker!=null)DropPin(map,marker);ui.Known.Remove(key);
            }
            if(remove.Count>0)ui.SaveOreDiscoveries(player);
        }
        /// <summary>
        /// Reports TalmeVik entries within 120 units: dungeons once each, exact ore when it is new,
        /// missing, or lower than the shared percent, and unloaded ore as a legacy query. Example:
        /// shared 60% and local 45% reports; local 70% does not, so percentages only decrease.
        /// </summary>
        private void ScanDiscoveries(float now) {
            if(!ui.OwnPlayerLoaded||!ui.CanReportDiscoveries) return;
            var playerPosition=Player.m_localPlayer.transform.position;
            if(ui.WantsDungeons) ScanDungeonEntrances(playerPosition,now);
            foreach(DictionaryEntry item in ui.Known) {
                var entry=item.Value;var position=ui.EntryPos(entry);if(Utils.DistanceXZ(playerPosition,position)>120f)continue;
                var record=new PinRecord{Name=ui.EntryName(entry)};SetPosition(record,position);
                if(ui.EntryDungeon(entry)) {if(!ui.EntryOff(entry)){record.Kind=PinKind.Dungeon;record.Id=record.CanonicalId;if(!clientRecords.ContainsKey(record.Id))Report(record,now);}continue;}
                record.Kind=PinKind.Ore;SetObject(record,ui.EntryZdo(entry));var rock=ui.Rocks[ui.EntryId(entry)] as Component;
                var exact=ReadNativeOre(record,rock);
                if(exact==null){ReportLegacyOre(record,playerPosition,now);continue;}
                exact.Percent=ui.ReadPercent(rock);
                if(!clientRecords.TryGetValue(exact.Id,out var current)||current.IsMissingOre||(exact.Percent>=0&&(current.Percent<0||exact.Percent<current.Percent)))Report(exact,now);
            }
            // Shared discoveries update when a player passes nearby, not only their own record.
            foreach(var record in clientRecords.Values) {
                // Records without a prefab, missing ore and ore already at 0% are skipped.
                if(record.Kind!=PinKind.Ore||record.OrePrefab==0||record.IsMissingOre||record.Percent==0||Utils.DistanceXZ(TalmeVikBindings.Position(record),playerPosition)>120f)continue;
                if(!IsSameOre(record,FindObject(record)))continue;
                var rock=ui.Rocks[record.ObjectKey] as Component;if(!rock)continue;
                int live=ui.ReadPercent(rock);if(live<0)continue;
                if(record.Percent<0||live<record.Percent){var updated=record.Copy();updated.Percent=live;Report(updated,now);}
            }
        }
        /// <summary>
        /// Asks the server about unloaded ore within 45 units, at most once per key every 8 s. Keys
        /// already known to be absent are skipped. The -1 entry in observed is what later lets
        /// OreAbsent be accepted.
        /// </summary>
        private void ReportLegacyOre(PinRecord ore,Vector3 playerPosition,float now) {
            if(DistanceXZ(ore,playerPosition)>45f||!ore.IsValid())return;
            string key=ore.LegacyOreQueryKey;
            if(absentNativeOre.Contains(key)||(observed.TryGetValue(key,out var known)&&now<known.Until))return;
            observed[key]=(-1,now+8f);Send(serverRpc,Message.CheckOre,ore.Write);
        }
        /// <summary>
        /// Reports dungeon locations near the player: within 45 units vertically, within the
        /// detection radius plus the exterior radius, and below 3000 height. A stored entrance-text
        /// name is final; other names are replaced only by a label of higher priority.
        /// </summary>
        private void ScanDungeonEntrances(Vector3 playerPosition,float now) {
            float radius=ui.DetectionRadius;
            foreach(var location in ui.DungeonPlaces) {
                if(!location)continue;var position=location.transform.position;
                if(position.y>3000f||Mathf.Abs(position.y-playerPosition.y)>45f||Utils.DistanceXZ(position,playerPosition)>radius+location.m_exteriorRadius)continue;
                string id=PinRecord.DungeonKey(position.x,position.z);
                clientRecords.TryGetValue(id,out var current);
                int currentPriority=current==null?0:DungeonNames.Priority(current.Icon,current.Name);
                if(currentPriority==DungeonNames.EntrancePriority) continue;
                var record=new PinRecord{Id=id,Kind=PinKind.Dungeon};SetPosition(record,position);
                if(TryDungeonLabel(location,out string label,out string source)) {
                    // Example: a current record named from a discovery label keeps that name
                    // unless the new label's priority is strictly higher.
                    if(DungeonNames.Priority(source,label)<=currentPriority) continue;
                    record.Name=label;record.Icon=source;
                } else {
                    // Without a label, only a dungeon not yet shared is reported, named from the
                    // TalmeVik entry at that spot.
                    var entry=GetEntry(record);if(current!=null||entry==null)continue;record.Name=ui.EntryName(entry);
                }
                Report(record,now);
            }
        }
        /// <summary>
        /// Picks a dungeon name in order: a shipping-port ancestor prefab; the useful enter text of
        /// the closest teleport; the discovery label or a dock label; the first ancestor prefab
        /// with a known name. source records which rule produced the label.
        /// </summary>
        private static bool TryDungeonLabel(Location location,out string label,out string source) {
            label=source=null;if(!location)return false;
            // A shipping port takes its name from the prefab it belongs to.
            for(Transform transform=location.transform; transform; transform=transform.parent) if(DungeonNames.IsShippingPort(transform.name)) {source=transform.name;label=DungeonNames.ForPrefab(source);return true;}
            // The teleport search radius is max(20, exterior radius) + 8, compared squared. An
            // exterior radius of 12 gives 28, so bestDistance starts at 784.
            var position=location.transform.position;float innerRadius=Mathf.Max(20f,location.m_exteriorRadius)+8f;float bestDistance=innerRadius*innerRadius;
            foreach(var teleport in location.GetComponentsInChildren<Teleport>(true)) {
                if(!teleport||!teleport.m_targetPoint)continue;
                var start=teleport.transform.position;var destination=teleport.m_targetPoint.transform.position;
                // The && binds first: a teleport is skipped when it is too far, or when it sits
                // above 3000 and leads downward.
                float distance=(start-position).sqrMagnitude;if(distance>=bestDistance||start.y>3000f&&destination.y<start.y)continue;
                string detail=UsefulDungeonLabel(teleport.m_enterText);if(detail==null)continue;
                bestDistance=distance;label=detail;
            }
            if(label!=null){source=DungeonNames.EntranceText;return true;}
            label=UsefulDungeonLabel(location.m_discoverLabel);
            if(label==null&&DungeonNames.IsDockLabel(location.m_discoverLabel)) label=DungeonNames.DiscoveryPingName(location.m_discoverLabel,null);
            if(label!=null){source=DungeonNames.DiscoveryLabel;return true;}
            for(Transform transform=location.transform; transform; transform=transform.parent) {
                label=DungeonNames.ForPrefab(transform.name);
                if(label!=null){source=transform.name;return true;}
            }
            return false;
        }
        /// <summary>
        /// A raw label is kept only when its localized text is also specific. Without
        /// Localization.instance the raw label is returned as is.
        /// </summary>
        private static string UsefulDungeonLabel(string text) {
            string raw=DungeonNames.SpecificLabel(text);if(raw==null||Localization.instance==null)return raw;
            return DungeonNames.SpecificLabel(Localization.instance.Localize(raw))==null?null:raw;
        }
        /// <summary>
        /// Id must be recomputed after the object fields change, because CanonicalId is derived
        /// from them.
        /// </summary>
        private static void SetObject(PinRecord record,ZDOID id) {record.ObjectUser=id.UserID;record.ObjectId=id.ID;record.Id=record.CanonicalId;}
        /// <summary>
        /// Uploads a valid record unless the same id was sent within 8 s with the same percent. A
        /// changed percent bypasses the throttle.
        /// </summary>
        private void Report(PinRecord record,float now) {
            if(!record.IsValid())return;
            if(observed.TryGetValue(record.Id,out var seen)&&record.Percent==seen.Percent&&now<seen.Until)return;
            observed[record.Id]=(record.Percent,now+8f);Send(serverRpc,Message.Upsert,record.Write);
        }
        // TalmeVik pins exist per client. Share each unique vanilla live marker for its discoverer.
        private void ScanLive(float now) {
            // Rebuilt from scratch each scan, so native markers that disappeared stop hiding their
            // shared records.
            nativeLive.Clear();
            foreach(DictionaryEntry item in ui.Tracks) {
                var track=item.Value;var native=ui.TrackPin(track);
                if(native!=null) {
                    // Each record is keyed by its tracked object's id, so a native marker and the
                    // shared record for the same object share an Id.
                    var record=new PinRecord{Kind=ui.TrackKind(native.m_type),Name=native.m_name??""};
                    SetPosition(record,native.m_pos);SetObject(record,ui.TrackId(track));nativeLive[record.Id]=native;
                    if(!clientRecords.ContainsKey(record.Id)&&!ui.TrackHidden(track)) Report(record,now);
                }
            }
            ScanArtisan(now);
        }
        /// <summary>
        /// Creates the map pin inside the internalMapChange guard, so PinAdded does not capture it
        /// as a new manual pin. Only manual records are created with save enabled. ApplyPin then
        /// sets label and style.
        /// </summary>
        private void MakePin(Minimap map,View view,PinRecord record) {
            var type=ui.TypeFor(record);ui.Extend(map,type);
            internalMapChange++;
            try{view.Pin=map.AddPin(TalmeVikBindings.Position(record),type,Label(record),record.Kind==PinKind.Manual,record.Checked,0L,default(Splatform.PlatformUserID));ownedPins[view.Pin]=record.Id;}
            finally{internalMapChange--;}ApplyPin(map,view,record);
        }
        /// <summary>
        /// Brings a pin in line with a record: position, checked state, label object, type, and a
        /// sprite when any visual field changed. The manual style entry moves to the new position,
        /// and Displayed is updated last.
        /// </summary>
        private void ApplyPin(Minimap map,View view,PinRecord record) {
            var pin=view.Pin;bool iconChanged=view.Displayed==null||view.Displayed.Name!=record.Name||view.Displayed.Icon!=record.Icon||view.Displayed.Color!=record.Color||view.Displayed.Percent!=record.Percent||view.Displayed.Checked!=record.Checked;
            if(view.Displayed!=null&&view.Displayed.Kind==PinKind.Manual)ForgetManualStyle(view.Displayed);
            pin.m_pos=TalmeVikBindings.Position(record);pin.m_checked=record.Checked;
            string label=Label(record);if(pin.m_name!=label) { pin.m_name=label;
                // An empty label destroys the name object; a non-empty one creates it if missing
                // and shows the localized text.
                if(label.Length==0&&pin.m_NamePinData!=null){if(pin.m_NamePinData.PinNameGameObject)UnityEngine.Object.Destroy(pin.m_NamePinData.PinNameGameObject);pin.m_NamePinData=null;}
                else if(label.Length>0) { if(pin.m_NamePinData==null)pin.m_NamePinData=new Minimap.PinNameData(pin); if(pin.m_NamePinData.PinNameText)pin.m_NamePinData.PinNameText.text=Localization.instance.Localize(label); }
            }
            if(record.Kind==PinKind.Manual)manualStyle[TalmeVikBindings.PositionKey(pin.m_pos)]=record;
            var type=ui.TypeFor(record);pin.m_type=type;
            if(iconChanged){var sprite=GetSprite(record,type);if(sprite)pin.m_icon=sprite;}
            view.Displayed=record;ui.Refresh(map,pin,iconChanged);
        }
        /// <summary>
        /// Automatic kinds use fixed TalmeVik sprites and Artisan kinds use Artisan's. Manual pins
        /// map the "chest" and "danger" aliases to "bag" and "alert", use a TalmeVik sprite when
        /// the icon is custom, and fall back to the vanilla sprite for the type.
        /// </summary>
        private Sprite GetSprite(PinRecord record,Minimap.PinType type) {
            switch(record.Kind) {
            case PinKind.Ore:return ui.Sprite("ore");
            case PinKind.Dungeon:return ui.Sprite("dungeon");
            case PinKind.Ship:return ui.Sprite("ship");
            case PinKind.Cart:return ui.Sprite("cart");
            case PinKind.Portal:return ui.Sprite("portal");
            case PinKind.ArtisanNavigation:
            case PinKind.ArtisanWreck:
            case PinKind.ArtisanCrate:
                return ArtisanSprite(record.Kind);
            default:
                string icon=record.Icon=="chest"?"bag":record.Icon=="danger"?"alert":record.Icon;
                if(Array.IndexOf(TalmeVikBindings.CustomIcons,record.Icon)>0)return ui.Sprite(icon);
                return ui.VanillaSprite(Minimap.instance,type);
            }
        }
        /// <summary>
        /// Example: ore "Copper" at 35 gives "Copper 35%"; at -1 (unknown) the label is just
        /// "Copper".
        /// </summary>
        private static string Label(PinRecord pin) { return pin.Kind==PinKind.Ore&&pin.Percent>=0?pin.Name+" "+pin.Percent+"%":pin.Name; }
        /// <summary>
        /// Removes the entry only if it still belongs to this record, so another pin now at the
        /// same position key keeps its style.
        /// </summary>
        private void ForgetManualStyle(PinRecord record) {long key=TalmeVikBindings.PositionKey(TalmeVikBindings.Position(record));if(manualStyle.TryGetValue(key,out var current)&&current.Id==record.Id)manualStyle.Remove(key);}
        /// <summary>
        /// Drops the view, its style entry and its pin. The pin's m_save is cleared on removal by
        /// DropPin.
        /// </summary>
        private void RemoveView(string id) {
            if(!views.TryGetValue(id,out var view))return;views.Remove(id);
            if(view.Displayed!=null&&view.Displayed.Kind==PinKind.Manual)ForgetManualStyle(view.Displayed);
            if(view.Pin!=null) {ownedPins.Remove(view.Pin);DropPin(clientMap,view.Pin);}
        }
        /// <summary>
        /// Clears m_save before removing, and runs inside the guard so BeforeRemovePin lets the
        /// removal through.
        /// </summary>
        private void DropPin(Minimap map,Minimap.PinData pin) {
            if(!map||pin==null)return;internalMapChange++;
            try{pin.m_save=false;map.RemovePin(pin);}finally{internalMapChange--;}
        }
        /// <summary>
        /// Also empties newManual, so pins captured on the old map are not uploaded.
        /// </summary>
        private void ClearViews() {foreach(var id in views.Keys.ToArray())RemoveView(id);views.Clear();ownedPins.Clear();manualStyle.Clear();newManual.Clear();}
        /// <summary>
        /// Returns the client to its state before Hello, dropping the mirror, throttles and views.
        /// </summary>
        private void ResetClient() {clientReady=snapshotStarted=serverHidesDepletedOre=false;serverRpc=null;if(ui!=null)ClearViews();clientRecords.Clear();observed.Clear();absentNativeOre.Clear();sharedOreByZone.Clear();oreIndexDirty=false;nativeLive.Clear();ResetArtisanClient();clientMap=null;}

        /// <summary>
        /// Together with the finalizer below, this keeps a grave token alive only from the
        /// tombstone's Setup until OnDeath returns; PinAdded must tag the death pin within that
        /// window.
        /// </summary>
        private static void BeginPlayerDeath(Player __instance) {
            if(Instance!=null && __instance==Player.m_localPlayer) Instance.pendingGraveMarker=0;
        }

        private static Exception EndPlayerDeath(Player __instance,Exception __exception) {
            if(Instance!=null && __instance==Player.m_localPlayer) Instance.pendingGraveMarker=0;
            return __exception;
        }

        /// <summary>
        /// Postfix on TombStone.Setup. It acts only for a tombstone owned by the local player and
        /// network-owned here, and only when the profile has a death point. It writes a random
        /// token and the death point onto the ZDO and arms pendingGraveMarker.
        /// </summary>
        private static void RememberGravePosition(TombStone __instance,long __1) {
            var self=Instance;var profile=Game.instance?Game.instance.GetPlayerProfile():null;
            var view=__instance.GetComponent<ZNetView>();
            if(self==null||profile==null||__1!=profile.GetPlayerID()||!profile.HaveDeathPoint()||!view||!view.IsValid()||!view.IsOwner()) return;
            // 0 is reserved for "no token", so a random 0 becomes 1.
            int token=BitConverter.ToInt32(Guid.NewGuid().ToByteArray(),0); if(token==0) token=1;
            var zdo=view.GetZDO();var position=profile.GetDeathPoint();
            // Valheim's $piece_gravestone is also built by players. Require this persisted tombstone signature.
            zdo.Set(GraveMarkerId,token,false);zdo.Set(GraveMarkerPosition,position);
            self.pendingGraveMarker=(uint)token;
            self.pendingGravePosition=position;
        }

        /// <summary>
        /// Tags a new death pin within 0.5 units (0.25 squared) of the pending grave with the local
        /// player id and token, then disarms the token.
        /// </summary>
        private void TagDeathMarker(Minimap.PinData pin,PinRecord record) {
            // First matching grave is enough; nearby graves have distinct persisted tokens.
            if(pin.m_type!=Minimap.PinType.Death||pendingGraveMarker==0||(pin.m_pos-pendingGravePosition).sqrMagnitude>0.25f) return;
            record.ObjectUser=Game.instance.GetPlayerProfile().GetPlayerID();
            record.ObjectId=pendingGraveMarker;
            pendingGraveMarker=0;
        }

        /// <summary>
        /// The despawn path requires network ownership and a grave not in use; taking all items
        /// does not.
        /// </summary>
        private static void BeforeGraveDespawn(TombStone __instance) {RemoveRecoveredGravePin(__instance,true);}
        private static void GraveTaken(TombStone __instance) {RemoveRecoveredGravePin(__instance,false);}

        /// <summary>
        /// When the local player's own grave is emptied, removes its death pin. A shared pin tagged
        /// with this grave's owner and token wins outright. Otherwise exactly one untagged death
        /// pin within 2 units of the stored death point is needed; two or more make it ambiguous
        /// and nothing is removed.
        /// </summary>
        private static void RemoveRecoveredGravePin(TombStone grave,bool requireNetworkOwner) {
            var self=Instance;var map=Minimap.instance;var profile=Game.instance?Game.instance.GetPlayerProfile():null;
            if(self==null||!map||profile==null)return;
            var view=grave.GetComponent<ZNetView>();var container=grave.GetComponent<Container>();
            if(!view||!view.IsValid()||(requireNetworkOwner&&!view.IsOwner())||!container||container.GetInventory().NrOfItems()!=0||requireNetworkOwner&&container.IsInUse()) return;
            var zdo=view.GetZDO();
            long owner=zdo.GetLong(ZDOVars.s_owner,0);
            if(owner==0||owner!=profile.GetPlayerID())return;
            uint markerId=(uint)zdo.GetInt(GraveMarkerId,0);
            Vector3 graveMarkerPosition=zdo.GetVec3(GraveMarkerPosition,grave.transform.position);
            Minimap.PinData nativeGrave=null;
            bool ambiguous=false;
            foreach(var candidate in self.ui.MapPins(map)) {
                if(candidate.m_type!=Minimap.PinType.Death) continue;
                if(self.ownedPins.TryGetValue(candidate,out var id) && self.clientRecords.TryGetValue(id,out var existing) && existing.ObjectId!=0) {
                    if(existing.MatchesGrave(owner,markerId)){nativeGrave=candidate;ambiguous=false;break;}
                    continue;
                }
                if((candidate.m_pos-graveMarkerPosition).sqrMagnitude>4f)continue;
                ambiguous|=nativeGrave!=null;nativeGrave=candidate;
            }
            // This RemovePin passes BeforeRemovePin for manual shared pins. SendManualChanges then
            // sees the pin gone and sends the Delete.
            if(nativeGrave!=null&&!ambiguous)map.RemovePin(nativeGrave);
        }

        /// <summary>
        /// Server prefix on ZDO destruction. When a tagged tombstone is destroyed it remembers
        /// (owner, token) and deletes the matching shared death pin. Later uploads of that pin are
        /// refused in AcceptPin.
        /// </summary>
        private static void BeforeWorldObjectDestroyed(ZDOMan __instance,ZDOID __0) {
            var self=Instance;if(self==null||!self.serverActive)return;
            var zdo=__instance.GetZDO(__0);if(zdo==null)return;
            uint token=(uint)zdo.GetInt(GraveMarkerId,0);if(token==0)return;
            long owner=zdo.GetLong(ZDOVars.s_owner,0);var prefab=ZNetScene.instance?ZNetScene.instance.GetPrefab(zdo.GetPrefab()):null;
            if(owner==0||!prefab||!prefab.GetComponent<TombStone>())return;
            self.recoveredGraves.Add((owner,token));
            var marker=self.store.Pins.Values.FirstOrDefault(pin=>pin.MatchesGrave(owner,token));
            if(marker==null||!self.store.DeleteManual(marker.Id,marker.Revision,out _))return;
            self.RecordChange(marker.Id,null);
        }
        /// <summary>
        /// Any missing required method throws here, and Awake then disables the plugin. The
        /// optional integrations bind last and handle their own failures.
        /// </summary>
        private void InstallHooks() {
            Hook(typeof(Minimap),"AddPin",postfix:nameof(PinAdded));
            Hook(typeof(Minimap),"SetMapData",nameof(BeginMapLoad),null,nameof(EndMapLoad));Hook(typeof(Minimap),"GetMapData",nameof(BeginMapExport),null,nameof(EndMapExport));Hook(typeof(Minimap),"GetSharedMapData",nameof(BeginMapExport),null,nameof(EndMapExport));
            // Only the PinData overload is guarded here. The (Vector3, float) overload gets its
            // own prefix further down.
            Hook(typeof(Minimap),"RemovePin",nameof(BeforeRemovePin),null,null,new Type[]{typeof(Minimap.PinData)},400);Hook(typeof(ZNet),"Shutdown",nameof(BeforeShutdown));
            Hook(ui.PinDialog,"Save",nameof(BeginDialog),null,nameof(EndDialog));Hook(ui.Pins,"CustomOf",null,nameof(CustomStyle));Hook(ui.Pins,"ColorOf",null,nameof(ColorStyle));Hook(ui.Pins,"IsMarked",null,nameof(MarkedStyle));Hook(ui.Pins,"IsHidden",null,nameof(HiddenStyle));Hook(ui.Pins,"SetCustom",nameof(BeforeSetStyle));Hook(ui.Pins,"SetColor",nameof(BeforeSetStyle));Hook(ui.Pins,"SetOnCompass",nameof(BeforeSetStyle));Hook(ui.Pins,"RemoveCustom",nameof(BeforeRemoveStyle));
            // Prefix on TalmeVik's target-health reader; ReadRockHealth substitutes the rock
            // health read by TalmeVikBindings when that succeeds.
            harmony.Patch(ui.ReadTargetHealth, prefix:new HarmonyMethod(TalmeVikBindings.Method(typeof(SharedPinsPlugin),nameof(ReadRockHealth))));
            Hook(typeof(Player),"OnDeath",nameof(BeginPlayerDeath),null,nameof(EndPlayerDeath));Hook(typeof(ZDOMan),"HandleDestroyedZDO",nameof(BeforeWorldObjectDestroyed));
            Hook(typeof(TombStone),"Setup",null,nameof(RememberGravePosition));Hook(typeof(TombStone),"OnTakeAllSuccess",null,nameof(GraveTaken));Hook(typeof(TombStone),"UpdateDespawn",nameof(BeforeGraveDespawn));
            Hook(typeof(Minimap),"OnMapLeftClick",nameof(BeforeClickMapPin),null,null,null,600);
            Hook(typeof(Minimap),"RemovePin",nameof(BeforeRemoveMapPin),null,null,new Type[]{typeof(Vector3),typeof(float)});
            Hook(ui.OreScout,"Refresh",nameof(BeginOreRefresh),null,nameof(EndOreRefresh));Hook(ui.OreScout,"Place",nameof(BeforePlaceDiscovery));Hook(ui.OreScout,"Forget",nameof(BeforeForgetDiscovery));Hook(ui.OreScout,"DungeonName",null,nameof(NameDungeon));Hook(ui.OreScout,"Discover",nameof(BeforeDiscovery));Hook(typeof(Chat),"AddInworldText",nameof(LocalizeDiscoveryChat),null,null,null,800);Hook(ui.OreScout,"PlaceAwake",null,nameof(RegisterDock));Hook(ui.OreScout,"OreName",nameof(BeforeOreName));Hook(ui.OreScout,"NearKnown",nameof(BeforeNearKnown));
            Hook(ui.LiveMarks,"Toggle",nameof(BeforeToggleLive));Hook(ui.LiveMarks,"LoadHidden",null,nameof(ResetOldLiveHides));Hook(ui.MapView,"RemoveListed",nameof(BeforeForgetDiscovery));
            InstallServerSideMapHooks(); BindArtisan(); BindAioPortPins();
        }

        private static bool ReadRockHealth(Component __0,ref int __1,ref int __2,ref bool __result) {
            var self=Instance;
            if(self==null||!__0||!self.ui.TryReadRockHealth(__0,out var health,out var maxHealth)) return true;
            __1=health;__2=maxHealth;__result=true;return false;
        }

        // The public ServerSideMap plugin otherwise writes every shared-direct marker, including ours.
        private void InstallServerSideMapHooks() {
            var store = TalmeVikBindings.RequireType("ServerSideMap.Store");
            Hook(store,"IsSharingPin",nameof(DisableServerSideMapPinSharing));
            var initial = TalmeVikBindings.RequireType("ServerSideMap.InitialPinSync");
            Hook(initial,"OnReceiveInitialDataPin",nameof(SkipServerSideMapPinTransfer));Hook(initial,"SendPinsToServer",nameof(SkipServerSideMapPinTransfer));
            var utility = TalmeVikBindings.RequireType("ServerSideMap.UtilityPin");
            Hook(utility,"UploadAllPins",nameof(SkipServerSideMapPinTransfer));Hook(utility,"DownloadPins",nameof(SkipServerSideMapPinTransfer));
        }
        private static bool DisableServerSideMapPinSharing(ref bool __result){__result=false;return false;}
        private static bool SkipServerSideMapPinTransfer(){return false;}
        /// <summary>
        /// Patches a method found by name and optional parameter types, with this class's static
        /// methods as prefix, postfix and finalizer at one priority.
        /// </summary>
        private void Hook(Type type,string method,string prefix=null,string postfix=null,string finalizer=null,Type[] parameters=null,int priority=400) {
            HarmonyMethod ToPatch(string name) => name==null?null:new HarmonyMethod(TalmeVikBindings.Method(typeof(SharedPinsPlugin),name)){priority=priority};
            harmony.Patch(TalmeVikBindings.Method(type,method,parameters),prefix:ToPatch(prefix),postfix:ToPatch(postfix),finalizer:ToPatch(finalizer));
        }
        /// <summary>
        /// Records a user-placed pin for capture on the next tick. Pins added during map loads or
        /// by this plugin, unsaved pins, pins owned by another player, and transient types such as
        /// beds, shouts, players, events and pings are ignored.
        /// </summary>
        private static void PinAdded(Minimap.PinData __result) {
            var self=Instance;if(self==null||!self.ClientActive||__result==null||self.loadingMap!=0||self.internalMapChange!=0)return;
            if(!__result.m_save||__result.m_ownerID!=0)return;
            switch(__result.m_type) {case Minimap.PinType.Bed:case Minimap.PinType.Shout:case Minimap.PinType.Player:case Minimap.PinType.RandomEvent:case Minimap.PinType.Ping:case Minimap.PinType.EventArea:return;}
            // A pin placed through the TalmeVik dialog takes its icon, tint and compass flag; any
            // other pin defaults to compass on.
            var dialog=self.activeDialog;self.newManual[__result]=dialog==null?new PinRecord{Compass=true}:new PinRecord{Icon=dialog.Icon,Color=dialog.Tint,Compass=dialog.Compass};self.TagDeathMarker(__result,self.newManual[__result]);
        }
        private static void BeginMapLoad(){if(Instance!=null)Instance.loadingMap++;}
        /// <summary>
        /// Views are cleared only when the outermost load ends, so TickClient rebuilds shared pins
        /// on top of the loaded map.
        /// </summary>
        private static Exception EndMapLoad(Exception __exception){var self=Instance;if(self!=null&&--self.loadingMap==0&&self.ClientActive)self.ClearViews();return __exception;}
        // Save and export the native map without the shared pins.
        private static void BeginMapExport(out Minimap.PinData[] __state){__state=Instance==null?Array.Empty<Minimap.PinData>():Instance.ownedPins.Keys.Where(pin=>pin.m_save).ToArray();foreach(var pin in __state)pin.m_save=false;}
        /// <summary>
        /// Restores m_save on the pins that BeginMapExport cleared, even when the export threw.
        /// </summary>
        private static Exception EndMapExport(Minimap.PinData[] __state,Exception __exception){if(__state!=null)foreach(var pin in __state)pin.m_save=true;return __exception;}
        /// <summary>
        /// Lets removal proceed unless the pin is one of this plugin's automatic shared pins. While
        /// TalmeVik refreshes ore, every shared pin is kept. Manual shared pins may be removed,
        /// which later triggers a server Delete.
        /// </summary>
        private static bool BeforeRemovePin(Minimap.PinData __0) {
            var self=Instance;
            if(self==null||__0==null||!self.ClientActive||self.internalMapChange>0||self.loadingMap>0||!self.ownedPins.TryGetValue(__0,out var id))return true;
            // Shared pins stay in place while the ore scan refreshes.
            if(self.oreRefresh>0)return false;
            return !self.clientRecords.TryGetValue(id,out var record)||record.Kind==PinKind.Manual;
        }
        private static void BeforeShutdown(){Instance?.SaveWorld();}
        /// <summary>
        /// Captures the dialog's icon, tint and compass flag for new pins and shared pins only, and
        /// publishes them through activeDialog for PinAdded and BeforeSetStyle.
        /// </summary>
        private static void BeginDialog(object __instance,out DialogState __state) {
            __state=null;var self=Instance;if(self==null||!self.ClientActive||!self.ui.DialogOpen(__instance))return;
            // A null pin means a new pin. Editing a pin that is not shared leaves the dialog
            // entirely to TalmeVik.
            var pin=self.ui.Editing(__instance);if(pin!=null&&!self.ownedPins.ContainsKey(pin))return;
            self.ui.ReadDialog(__instance,out var icon,out var tint,out var compass);
            self.activeDialog=__state=new DialogState{Pin=pin,Icon=icon,Tint=tint,Compass=compass};
        }
        /// <summary>
        /// After a successful save of an existing shared pin, it stores the dialog's style and the
        /// pin's current state in Desired, so the next tick uploads them.
        /// </summary>
        private static Exception EndDialog(DialogState __state,Exception __exception) {
            var self=Instance;if(self==null||__state==null)return __exception;self.activeDialog=null;
            if(__exception!=null||__state.Pin==null||!self.ownedPins.TryGetValue(__state.Pin,out var id)||!self.views.TryGetValue(id,out var view))return __exception;
            var updated=(view.Desired??view.Displayed).Copy();updated.Icon=__state.Icon;updated.Color=__state.Tint;updated.Compass=__state.Compass;
            ReadManual(__state.Pin,updated);view.Desired=updated;
            return __exception;
        }
        /// <summary>
        /// While the dialog saves a shared or new pin, TalmeVik's own style setters are skipped, and
        /// the style comes from the dialog instead.
        /// </summary>
        private static bool BeforeSetStyle(){return Instance?.activeDialog==null;}
        /// <summary>
        /// TalmeVik's RemoveCustom is skipped for positions holding a shared manual style.
        /// </summary>
        private static bool BeforeRemoveStyle(Vector3 __1){return !TryStyle(__1,out _);}
        /// <summary>
        /// Looks up the shared manual style by TalmeVik's position key; false when no shared manual
        /// pin sits there.
        /// </summary>
        private static bool TryStyle(Vector3 position,out PinRecord record){var self=Instance;record=null;return self!=null&&self.manualStyle.TryGetValue(TalmeVikBindings.PositionKey(position),out record);}
        /// <summary>
        /// TalmeVik looks styles up by position, so shared manual pins answer from manualStyle. An
        /// icon missing from CustomIcons reads as index 0.
        /// </summary>
        private static void CustomStyle(Vector3 __0,ref int __result){if(TryStyle(__0,out var record))__result=Math.Max(0,Array.IndexOf(TalmeVikBindings.CustomIcons,record.Icon));}
        /// <summary>
        /// These getters override TalmeVik's answers only for positions with a shared style. The
        /// hidden flag is the inverse of Compass.
        /// </summary>
        private static void ColorStyle(Vector3 __0,ref int __result){if(TryStyle(__0,out var record))__result=record.Color;}
        private static void MarkedStyle(Vector3 __0,ref bool __result){if(TryStyle(__0,out var record))__result=record.Compass;}
        private static void HiddenStyle(Vector3 __0,ref bool __result){if(TryStyle(__0,out var record))__result=!record.Compass;}
        /// <summary>
        /// Runs the false-ore cleanup at the start of each TalmeVik ore refresh. Errors are logged
        /// rather than rethrown, so the refresh itself still runs.
        /// </summary>
        private static void BeginOreRefresh() {
            var self=Instance;if(self==null)return;self.oreRefresh++;try{self.RemoveFalseOreDiscoveries();}catch(Exception ex){self.LogFailure("Cleaning false ore discoveries",ex);}
        }
        private static Exception EndOreRefresh(Exception __exception){if(Instance!=null)Instance.oreRefresh--;return __exception;}
        /// <summary>
        /// Prevents TalmeVik from placing its own pin where a shared dungeon record or a shared ore
        /// marker already covers the entry.
        /// </summary>
        private static bool BeforePlaceDiscovery(object __1) {
            var self=Instance;if(self==null||!self.ClientActive)return true;
            if(self.ui.EntryDungeon(__1)) {Vector3 position=self.ui.EntryPos(__1);return !self.clientRecords.ContainsKey(PinRecord.DungeonKey(position.x,position.z));}
            return !self.HasSharedOreMarker(__1);
        }
        /// <summary>
        /// Automatic markers cannot be forgotten through TalmeVik; other pins follow TalmeVik's own
        /// handling.
        /// </summary>
        private static bool BeforeForgetDiscovery(Minimap.PinData __0){var self=Instance;return self==null||!self.IsAutomaticMarker(__0);}
        private static void NameDungeon(Location __0,ref string __result) {
            if(Instance==null)return;
            if(TryDungeonLabel(__0,out string label,out _)) __result=label;
        }
        /// <summary>
        /// Only localization tokens starting with '$' are rewritten; plain names pass through
        /// unchanged.
        /// </summary>
        private static string DiscoveryLabel(string name) {
            if(string.IsNullOrEmpty(name)||name[0]!='$')return name;
            return DungeonNames.DiscoveryPingName(name,Localization.instance?.Localize(name));
        }
        /// <summary>
        /// Discovery is skipped for components that are neither locations nor ore. For the rest,
        /// the label is converted to its ping name.
        /// </summary>
        private static bool BeforeDiscovery(Component __2,ref string __4) {
            if(!(__2 is Location)&&!IsOreComponent(__2))return false;
            __4=DiscoveryLabel(__4);return true;
        }
        /// <summary>
        /// Only ping chat texts prefixed "SNO|" are relabelled; the prefix is kept.
        /// </summary>
        private static void LocalizeDiscoveryChat(Talker.Type __3,ref string __5) {
            if(__3==Talker.Type.Ping&&__5!=null&&__5.StartsWith("SNO|",StringComparison.Ordinal))__5="SNO|"+DiscoveryLabel(__5.Substring("SNO|".Length));
        }

        /// <summary>
        /// Registers interior-less locations as docks when their discovery label, raw or localized,
        /// is a dock label, or when an ancestor prefab is a shipping port or maps to a dock label.
        /// </summary>
        private static void RegisterDock(Location __0) {
            var self=Instance;if(self==null||!__0||__0.m_hasInterior)return;
            if(DungeonNames.IsDockLabel(__0.m_discoverLabel)||DungeonNames.IsDockLabel(Localization.instance?.Localize(__0.m_discoverLabel??""))) {self.ui.TrackDock(__0);return;}
            for(Transform transform=__0.transform; transform; transform=transform.parent) if(DungeonNames.IsShippingPort(transform.name)||DungeonNames.IsDockLabel(DungeonNames.ForPrefab(transform.name))){self.ui.TrackDock(__0);return;}
        }
        /// <summary>
        /// Non-ore components get a null name and TalmeVik's method is skipped.
        /// </summary>
        private static bool BeforeOreName(Component __0,ref string __result){if(IsOreComponent(__0))return true;__result=null;return false;}

        /// <summary>
        /// Replaces TalmeVik's check entirely: a position counts as known when it lies within 0.125
        /// units of a shared exact, non-missing ore record whose world object still matches.
        /// </summary>
        private static bool BeforeNearKnown(Vector3 __0,ref bool __result) {
            var self=Instance;if(self==null||!self.ClientActive)return true;
            __result=self.clientRecords.Values.Any(pin=>pin.Kind==PinKind.Ore&&pin.OrePrefab!=0&&!pin.IsMissingOre&&pin.DistanceSquared(__0.x,__0.y,__0.z)<=0.015625f&&IsSameOre(pin,self.FindObject(pin)));
            return false;
        }
        private static bool BeforeToggleLive(Minimap.PinData __1){return BeforeForgetDiscovery(__1);}
        private static void ResetOldLiveHides(Player __0){if(Instance!=null&&__0==Player.m_localPlayer)Instance.ui.ClearLiveHides();}
        /// <summary>
        /// Blocks left clicks that land on an automatic marker, so it cannot be edited like a
        /// manual pin.
        /// </summary>
        private static bool BeforeClickMapPin(Minimap __instance){var self=Instance;return self==null||!self.AutomaticMarkerAt(__instance,self.ui.PointerWorldPosition(__instance),self.ui.PinInteractRadius(__instance));}
        /// <summary>
        /// Refuses positional removal of automatic markers unless this plugin is removing a pin
        /// itself.
        /// </summary>
        private static bool BeforeRemoveMapPin(Minimap __instance,Vector3 __0,float __1,ref bool __result){var self=Instance;if(self==null||self.internalMapChange!=0||!self.AutomaticMarkerAt(__instance,__0,__1))return true;__result=false;return false;}
        /// <summary>
        /// Finds the nearest visible candidate within radius, shrinking radius as closer pins
        /// appear. A saved manual pin nearer than an automatic one therefore shields it from the
        /// block.
        /// </summary>
        private bool AutomaticMarkerAt(Minimap map,Vector3 position,float radius) {
            Minimap.PinData best=null;
            foreach(var pin in ui.MapPins(map)) {
                if(!pin.m_uiElement||!pin.m_uiElement.gameObject.activeInHierarchy||(!pin.m_save&&!IsAutomaticMarker(pin)))continue;
                float distance=Utils.DistanceXZ(position,pin.m_pos);if(distance<radius){best=pin;radius=distance;}
            }
            return IsAutomaticMarker(best);
        }
        private bool IsAutomaticMarker(Minimap.PinData pin) {return pin!=null&&((ownedPins.TryGetValue(pin,out var id)&&clientRecords.TryGetValue(id,out var record)&&record.Kind!=PinKind.Manual)||ui.IsNativeAutomaticPin(pin)||portHarmony!=null&&IsPortMarker(pin));}
        /// <summary>
        /// Server acceptance of exact ore. The object must be within 150 units of the reporter,
        /// match the record and be real ore. A readable health percent is authoritative. Otherwise
        /// a reported 0, or any MineRock5 ore, becomes -1.
        /// </summary>
        private void AcceptOre(ZNetPeer peer,PinRecord pin) {
            if(pin.OrePrefab==0||DistanceXZ(pin,peer.m_refPos)>150f)return;
            var zdo=FindObject(pin);if(!IsSameOre(pin,zdo))return;
            var prefab=ZNetScene.instance?ZNetScene.instance.GetPrefab(pin.OrePrefab):null;
            if(!IsOreComponent(OreComponent(prefab)))return;
            int health; bool live=TryReadOrePercent(zdo,prefab,out health);
            if(live)pin.Percent=health;else if(pin.Percent==0||prefab.GetComponent<MineRock5>())pin.Percent=-1;
            pin.Name=CleanOreName(pin.Name);pin.Icon="";PublishOre(pin,live);
        }
        /// <summary>
        /// Server answer to a legacy query from within 55 units. An inconclusive search sends
        /// nothing, and the client asks again once its 8 s throttle expires. A conclusive empty
        /// search sends OreAbsent; a found rock is published as exact ore.
        /// </summary>
        private void CheckLegacyOre(ZNetPeer peer,PinRecord report) {
            var zdos=ZDOMan.instance;if(report.Kind!=PinKind.Ore||report.OrePrefab!=0||zdos==null||DistanceXZ(report,peer.m_refPos)>55f)return;
            if(!TryFindOreAt(report,ui.OreSectors(zdos),out var zdo))return;
            if(zdo==null){Send(peer.m_rpc,Message.OreAbsent,writer=>writer.Write(report.LegacyOreQueryKey));return;}
            PublishOre(ReadWorldOre(report,zdo));
        }
        /// <summary>
        /// Periodic server check of each shared ore record. Legacy records are converted or removed
        /// through the store. Exact records are refreshed from their rock, or turned into a
        /// missing-ore record at 0% with the object cleared. Exact records already missing are left
        /// alone.
        /// </summary>
        private void ReconcileSharedOre(PinRecord pin,List<ZDO>[] sectors) {
            if(pin.OrePrefab!=0&&pin.IsMissingOre)return;
            // When the exact object no longer matches and the area search is inconclusive, the
            // record is left alone until a later pass.
            var zdo=pin.OrePrefab==0?null:FindObject(pin);if(!IsSameOre(pin,zdo)&&!TryFindOreAt(pin,sectors,out zdo))return;
            // A found object whose prefab is not ore is treated as absent.
            if(zdo!=null){var prefab=ZNetScene.instance.GetPrefab(zdo.GetPrefab());if(prefab&&!IsOreComponent(OreComponent(prefab)))zdo=null;}
            if(pin.OrePrefab==0) {
                var exact=zdo==null?null:ReadWorldOre(pin,zdo);
                if(store.ReconcileLegacyOre(pin.Id,exact,SharedOreThreshold,out var replacement)) {
                    RecordChange(pin.Id,null);if(replacement!=null)RecordChange(replacement.Id,replacement);
                }
                return;
            }
            if(zdo!=null) {PublishOre(ReadWorldOre(pin,zdo));return;}
            var missing=pin.Copy();missing.Icon=PinRecord.MissingOreIcon;missing.Percent=0;missing.ObjectUser=0;missing.ObjectId=0;
            PublishOre(missing,true);
        }
        /// <summary>
        /// Copies the record with the object's prefab, position and id, then reads health; -1 means
        /// unreadable.
        /// </summary>
        private PinRecord ReadWorldOre(PinRecord source,ZDO zdo) {
            var updated=source.Copy();updated.OrePrefab=zdo.GetPrefab();SetPosition(updated,zdo.GetPosition());SetObject(updated,zdo.m_uid);updated.Icon="";
            var prefab=ZNetScene.instance.GetPrefab(updated.OrePrefab);if(!TryReadOrePercent(zdo,prefab,out updated.Percent))updated.Percent=-1;
            updated.Name=CleanOreName(updated.Name);return updated;
        }
        private void PublishOre(PinRecord ore,bool authoritativePercent=true){if(store.Upsert(ore,SharedOreThreshold,out var accepted,authoritativePercent,true))RecordChange(ore.Id,accepted);}
        /// <summary>
        /// Angle brackets become spaces, so a name cannot carry rich-text tags.
        /// </summary>
        private static string CleanOreName(string name){return name.Replace("<"," ").Replace(">"," ");}
        /// <summary>
        /// Looks for MineRock5 first, then MineRock, then Destructible.
        /// </summary>
        private static Component OreComponent(GameObject prefab) {
            if(!prefab)return null;Component component=prefab.GetComponent<MineRock5>();
            if(!component)component=prefab.GetComponent<MineRock>();
            if(!component)component=prefab.GetComponent<Destructible>();
            return component;
        }
        /// <summary>
        /// Rejects loot-like prefab names and anything inside a built piece or a container. A
        /// Destructible also needs hover text mentioning a deposit.
        /// </summary>
        private static bool IsOreComponent(Component component) {
            if(!component||IsOreLootPrefab(component.name)||component.GetComponentInParent<Piece>()||component.GetComponentInParent<Container>())return false;
            return !(component is Destructible destructible)||IsNaturalDeposit(destructible);
        }
        private static bool IsOreLootPrefab(string name){return name.IndexOf("barrel",StringComparison.OrdinalIgnoreCase)>=0||name.IndexOf("crate",StringComparison.OrdinalIgnoreCase)>=0||name.IndexOf("chest",StringComparison.OrdinalIgnoreCase)>=0||name.IndexOf("cask",StringComparison.OrdinalIgnoreCase)>=0;}
        private static bool IsNaturalDeposit(Destructible destructible){var hover=destructible.GetComponent<HoverText>();return hover&&!string.IsNullOrEmpty(hover.m_text)&&hover.m_text.IndexOf("deposit",StringComparison.OrdinalIgnoreCase)>=0;}
        private static bool IsSameOre(PinRecord pin,ZDO zdo){if(zdo==null||!zdo.IsValid())return false;var position=zdo.GetPosition();return pin.MatchesOreObject(zdo.GetPrefab(),position.x,position.y,position.z);}
        /// <summary>
        /// Returns true only when the search is conclusive, with match null meaning no ore is
        /// there. An exact record returns its first matching object. A legacy record ranks ore
        /// within 2 units by name. Ambiguity, an out-of-range sector, an ungenerated zone, or an
        /// unknown prefab nearby (unless the best rank is at least 2) makes it inconclusive.
        /// </summary>
        private bool TryFindOreAt(PinRecord pin,List<ZDO>[] sectors,out ZDO match) {
            match=null;
            if(sectors==null || !currentNet || ZNet.m_loadError || !ZoneSystem.instance || !ZNetScene.instance) return false;
            var position=TalmeVikBindings.Position(pin);var extent=new Vector3(PinRecord.LegacyOreRadius,0f,PinRecord.LegacyOreRadius);
            if(!ui.IsZoneGenerated(ZoneSystem.instance,position))return false;
            var first=ZoneSystem.GetZone(position-extent);var last=ZoneSystem.GetZone(position+extent);
            int strongest=0;bool ambiguous=false;
            bool unknownRockType=false;
            for(int x=first.x;x<=last.x;x++)for(int z=first.y;z<=last.y;z++) {
                uint index=ZoneSystem.SectorToIndex(x,z).Sector;
                // An index of 0 or one beyond the sector table makes the whole search
                // inconclusive.
                if(index==0||index>=sectors.Length)return false;
                var sector=sectors[index];
                if(sector==null)continue;
                foreach(var candidate in sector) {
                    if(candidate==null||!candidate.IsValid())continue;
                    if(pin.OrePrefab!=0) {
                        if(!IsSameOre(pin,candidate))continue;
                        match=candidate;return true;
                    }
                    Vector3 found=candidate.GetPosition();
                    if(pin.DistanceSquared(found.x,found.y,found.z)>4f)continue;
                    var prefab=ZNetScene.instance.GetPrefab(candidate.GetPrefab());
                    if(!prefab){unknownRockType=true;continue;}
                    var component=OreComponent(prefab);
                    if(!IsOreComponent(component))continue;
                    string candidateName=ui.OreName(component);
                    if(string.IsNullOrEmpty(candidateName))continue;
                    int rank=pin.LegacyOreMatchRank(found.x,found.y,found.z,candidateName);
                    PinRecord.ConsiderOreMatch(candidate,rank,ref match,ref strongest,ref ambiguous);
                }
            }
            if(!ambiguous) return !unknownRockType || strongest >= 2;
            return false;
        }
        /// <summary>
        /// -1 uses the TalmeVik threshold on this machine.
        /// </summary>
        private int SharedOreThreshold => oreThreshold.Value>=0?oreThreshold.Value:ui.OreThreshold;
        /// <summary>
        /// The client paths run only after the snapshot, while the server peer is known and a
        /// minimap exists.
        /// </summary>
        private bool ClientActive => clientReady && serverRpc!=null && Minimap.instance!=null;

        /// <summary>
        /// Binds configuration first, then resolves TalmeVik and installs every required hook. Any
        /// failure unpatches everything and disables this component.
        /// </summary>
        private void Awake() {
            Instance=this;
            // Allowed range is -1 to 50. The server's value governs strike-through, and -1 falls
            // back to TalmeVik's threshold.
            oreThreshold=Config.Bind("Ore","StrikeThroughThreshold",-1,new ConfigDescription("Server-wide percentage at or below which an ore pin is struck through. -1 uses TalmeVik UI's OreThreshold on the server.",new AcceptableValueRange<int>(-1,50)));
            removeDepletedOre=Config.Bind("Ore","RemoveDepletedOrePins",true,"Hide automatic shared ore pins for every player once they reach the strike-through threshold.");
            liveMarkers=Config.Bind("Live markers","ShareShipsCartsAndPortals",true,"Share TalmeVik live tracks discovered by connected players.");
            artisanMarkers=Config.Bind("Live markers","ShareArtisanMarkers",true,"Share supported Artisan Mastery navigation, wreck and crate markers.");
            harmony=new Harmony(Id);
            try {
                ui=new TalmeVikBindings();InstallHooks();
                Logger.LogInfo("Shared pin hooks resolved. Protocol 2. ServerSideMap marker sharing is overridden to false.");
            } catch(Exception ex) {
                harmony.UnpatchSelf();Logger.LogError("Shared pins disabled because a required hook could not be resolved: "+ex);
                enabled=false;
            }
        }

        /// <summary>
        /// Ending the session first saves the store and removes added port pins before the hooks go
        /// away.
        /// </summary>
        private void OnDestroy(){EndSession();harmony?.UnpatchSelf();portHarmony?.UnpatchSelf();Instance=null;}

        /// <summary>
        /// Throttled to 4 Hz on realtime, so pausing or time scaling does not stop synchronisation.
        /// </summary>
        private void Update() {
            float now=Time.realtimeSinceStartup;if(now<nextTick)return;nextTick=now+0.25f;
            try {
                // Retries AIO binding every 5 s once a local player exists, since AIO's types may
                // appear after Awake.
                if(!portBindingAttempted&&now>=nextPortBind&&Player.m_localPlayer){nextPortBind=now+5f;BindAioPortPins();}
                TickNetwork(now);if(ClientActive)TickClient(now);
            } catch(Exception ex) {LogFailure("Shared pin update",ex);}
        }

        /// <summary>
        /// Ends the session whenever the ZNet or world uid changes, and loads the store only on a
        /// dedicated server. It registers the RPC on new peers and forgets departed ones, resetting
        /// the client if the server left. The server scans and flushes; a client without a snapshot
        /// sends Hello every 6 s.
        /// </summary>
        private void TickNetwork(float now) {
            var net=ZNet.instance;var world=net?net.GetWorld():null;long uid=world!=null?world.m_uid:0;
            if(net!=currentNet||worldId!=uid) {
                EndSession();currentNet=net;worldId=uid;
                if(net && uid!=0 && net.IsServer() && net.IsDedicated())LoadWorld(world);
            }
            if(!net||worldId==0)return;
            var peers=net.GetPeers();
            // Registering once per RPC keeps a peer from getting a second handler.
            foreach(var peer in peers) if(!registered.ContainsKey(peer.m_rpc)) {registered.Add(peer.m_rpc,peer);peer.m_rpc.Register<ZPackage>(RpcName,Receive);}
            foreach(var pair in registered.ToArray()) if(!peers.Contains(pair.Value)){registered.Remove(pair.Key);subscribers.Remove(pair.Key);if(serverRpc==pair.Key)ResetClient();}
            if(!net.IsServer()) RefreshPublicCharacter(net,peers,now);
            if(serverActive) {
                ScanGalleonMarks(now);
                if(now>=nextWorldScan){nextWorldScan=now+1.5f;RefreshWorldObjects();}
                FlushChanges();
                if(saveDirty&&now>=nextSave){nextSave=now+3f;SaveWorld();}
            } else if(!net.IsServer()&&Minimap.instance&&Player.m_localPlayer&&now>=nextHello) {
                var server=peers.FirstOrDefault(peer=>peer.m_server&&peer.IsReady());
                if(server!=null && !clientReady) {serverRpc=server.m_rpc;snapshotStarted=false;nextHello=now+6f;Send(serverRpc,Message.Hello);}
            }
        }

        /// <summary>
        /// While reference positions are public and a server peer is ready, it checks every 10 s or
        /// on a new character id. If the server's player list does not show this character with a
        /// public position, it sets the character id again.
        /// </summary>
        private void RefreshPublicCharacter(ZNet net,List<ZNetPeer> peers,float now) {
            var player=Player.m_localPlayer;if(!player||!net.IsReferencePositionPublic()||!peers.Any(peer=>peer.m_server&&peer.IsReady())) {
                publishedCharacter=ZDOID.None;nextPublicCharacterCheck=0;return;
            }
            var id=player.GetZDOID();if(id==ZDOID.None)return;
            if(id!=publishedCharacter||now>=nextPublicCharacterCheck) {
                publishedCharacter=id;nextPublicCharacterCheck=now+10f;
                bool publicIdentity=net.GetPlayerList().Any(info=>info.m_characterID==id&&info.m_publicPosition);
                if(!publicIdentity) net.SetCharacterID(id);
            }
        }

        /// <summary>
        /// Accepts packets only from ready, registered peers, and on a client only from the server.
        /// Empty packets and packets over 64 KiB are dropped, and exceptions are logged without
        /// propagating.
        /// </summary>
        private void Receive(ZRpc rpc,ZPackage package) {
            if(!registered.TryGetValue(rpc,out var peer)||!peer.IsReady())return;
            if(!serverActive&&rpc!=serverRpc)return;
            try {
                var bytes=package.GetArray();if(bytes.Length==0||bytes.Length>65536)return;
                using(var reader=new BinaryReader(new MemoryStream(bytes,false))){var message=(Message)reader.ReadByte();if(serverActive)ReceiveServer(peer,message,reader);else ReceiveClient(message,reader);}
            } catch(Exception ex){LogFailure("Shared pin packet rejected",ex);}
        }

        /// <summary>
        /// The server routes by message, and only subscribers may send anything other than Hello.
        /// </summary>
        private void ReceiveServer(ZNetPeer peer,Message message,BinaryReader reader) {
            var rpc=peer.m_rpc;
            // Hello must carry no payload. The peer is subscribed before pending changes are
            // flushed, so that flush reaches it too. A full snapshot follows in batches, ending
            // with the depletion flag.
            if(message==Message.Hello){if(reader.BaseStream.Position!=reader.BaseStream.Length)return;subscribers.Add(rpc);RefreshWorldObjects();FlushChanges();Send(rpc,Message.SnapshotStart);var snapshot=store.Pins.Values.Select(pin=>(pin.Id,pin)).ToArray();SendChanges(rpc,snapshot);Send(rpc,Message.SnapshotEnd,writer=>writer.Write(removeDepletedOre.Value));return;}
            if(!subscribers.Contains(rpc))return;
            // Records followed by trailing bytes are ignored.
            if(message==Message.Upsert){var pin=PinRecord.Read(reader,true);if(reader.BaseStream.Position==reader.BaseStream.Length)AcceptPin(peer,pin);}
            else if(message==Message.CheckOre){var pin=PinRecord.Read(reader,true);if(reader.BaseStream.Position==reader.BaseStream.Length)CheckLegacyOre(peer,pin);}
            else if(message==Message.Delete){
                string id=reader.ReadString();int revision=reader.ReadInt32();
                // Only 32-hex-digit GUIDs in "N" format are accepted as manual pin ids.
                if(reader.BaseStream.Position!=reader.BaseStream.Length||!Guid.TryParseExact(id,"N",out _))return;
                // A stale revision or unknown id fails, and the sender gets the current record (or
                // a deletion) to resync.
                if(store.DeleteManual(id,revision,out var current)) RecordChange(id,null); else Reject(rpc,id,current);
            }
        }

        /// <summary>
        /// Manual pins go straight to the store with brackets removed, and a store refusal is
        /// answered with Reject. Ore is handled by AcceptOre. Dungeons must be within 150 units of
        /// the sender. Any other kind must have a world object that passes PrepareLive.
        /// </summary>
        private void AcceptPin(ZNetPeer peer,PinRecord pin) {
            if(pin.Kind==PinKind.Manual) {
                // Death pins of graves destroyed this session are refused. A null record in the
                // Reject makes the client delete its copy.
                if(pin.Icon=="Death" && recoveredGraves.Contains((pin.ObjectUser,pin.ObjectId))) { Reject(peer.m_rpc,pin.Id,null); return; }
                pin.Name=pin.Name.Replace("<"," ").Replace(">"," ");
                if(store.Upsert(pin,SharedOreThreshold,out var accepted,false,false)) RecordChange(pin.Id,accepted);else Reject(peer.m_rpc,pin.Id,accepted);
                return;
            }
            if(pin.Kind==PinKind.Ore) {AcceptOre(peer,pin);return;}
            else if(pin.Kind==PinKind.Dungeon){if(DistanceXZ(pin,peer.m_refPos)>150f)return;}
            else{
                var zdo=FindObject(pin);if(zdo==null)return;
                var prefab=ZNetScene.instance?ZNetScene.instance.GetPrefab(zdo.GetPrefab()):null;
                if(!PrepareLive(pin,zdo,prefab))return;
            }
            pin.Name=pin.Name.Replace("<"," ").Replace(">"," ");if(store.Upsert(pin,SharedOreThreshold,out var current,false,false))RecordChange(pin.Id,current);
        }

        /// <summary>
        /// Runs every 1.5 s and on Hello. It reconciles ore and revalidates each live record
        /// against its object. A record whose object stays missing for 4 s, or fails validation, is
        /// deleted and broadcast.
        /// </summary>
        private void RefreshWorldObjects() {
            var zdos=ZDOMan.instance;if(zdos==null||!ZNetScene.instance)return;
            var sectors=ui.OreSectors(zdos);
            foreach(var pin in store.Pins.Values.ToArray()) {
                if(!pin.IsLive&&pin.Kind!=PinKind.Ore)continue;
                if(pin.Kind==PinKind.Ore){ReconcileSharedOre(pin,sectors);continue;}
                var zdo=FindObject(pin);if(zdo==null&&!ObjectMissing(pin.Id))continue;
                if(zdo!=null)missingObjects.Remove(pin.Id);
                var updated=pin.Copy();var prefab=zdo==null?null:ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                if(zdo==null||!PrepareLive(updated,zdo,prefab)){store.Pins.Remove(pin.Id);missingObjects.Remove(pin.Id);RecordChange(pin.Id,null);continue;}
                if(store.Upsert(updated,SharedOreThreshold,out var accepted,false,false))RecordChange(pin.Id,accepted);
            }
        }

        /// <summary>
        /// Reads ore health as a percent. MineRock5 parses per-area health from the ZDO. A plain
        /// MineRock has no readable value. A Destructible below one million base health is compared
        /// against its world-level-scaled maximum.
        /// </summary>
        private static bool TryReadOrePercent(ZDO zdo,GameObject prefab,out int percent){
            percent=-1;if(!prefab)return false;
            var rock=prefab.GetComponent<MineRock5>();
            if(rock) percent=OreHealth.ReadRockAreas(zdo.GetString(ZDOVars.s_health,""),ScaledOreHealth(rock.m_health));
            else if(!prefab.GetComponent<MineRock>()){
                var destructible=prefab.GetComponent<Destructible>();
                if(destructible && destructible.m_health<1000000f){
                    float baseMax=ScaledOreHealth(destructible.m_health);percent=OreHealth.Percent(zdo.GetFloat(ZDOVars.s_health,baseMax),baseMax);
                }
            }
            return percent>=0;
        }
        /// <summary>
        /// Applies the world-level mining multiplier. Example: base 100 at world level 2 with a
        /// multiplier of 0.5 gives 100 * (1 + 2 * 0.5) = 200.
        /// </summary>
        internal static float ScaledOreHealth(float baseHealth){var game=Game.instance;return game?baseHealth*(1f+Game.m_worldLevel*game.m_worldLevelMineHPMultiplier):baseHealth;}
        /// <summary>
        /// The first miss records the time and returns false; later calls return true once 4 s have
        /// passed since then.
        /// </summary>
        private bool ObjectMissing(string id) {float now=Time.realtimeSinceStartup;if(missingObjects.TryGetValue(id,out float first))return now-first>=4f;missingObjects.Add(id,now);return false;}
        /// <summary>
        /// Validates a live record against its prefab and configuration switches, then takes the
        /// object's position and clears Checked. Portals take their tag as the name, capped at 200
        /// with brackets removed, or "$piece_portal" when untagged.
        /// </summary>
        private bool PrepareLive(PinRecord pin,ZDO zdo,GameObject prefab) {
            if(!prefab)return false;
            switch(pin.Kind) {
            case PinKind.Ship:if(!liveMarkers.Value || !prefab.GetComponent<Ship>())return false;break;
            case PinKind.Cart:if(!liveMarkers.Value || !prefab.GetComponent<Vagon>())return false;break;
            case PinKind.Portal:if(!liveMarkers.Value || !prefab.GetComponent<TeleportWorld>())return false;
                string tag=zdo.GetString("tag","");pin.Name=tag.Length==0?"$piece_portal":tag.Substring(0,Math.Min(tag.Length,200));pin.Name=pin.Name.Replace("<"," ").Replace(">"," ");
                break;
            default:if(!artisanMarkers.Value || !ValidateArtisan(pin,zdo,prefab)) return false;break;
            }
            SetPosition(pin,zdo.GetPosition());pin.Checked=false;return true;
        }
        /// <summary>
        /// Objects are looked up only for user ids TalmeVik knows.
        /// </summary>
        private ZDO FindObject(PinRecord pin){return ui.KnowsObjectUser(pin.ObjectUser)?ZDOMan.instance?.GetZDO(new ZDOID(pin.ObjectUser,pin.ObjectId)):null;}
        private static void SetPosition(PinRecord pin,Vector3 position){pin.X=position.x;pin.Y=position.y;pin.Z=position.z;}
        /// <summary>
        /// Horizontal distance only. A pin at X=3, Z=4 is 5 units from the origin, whatever its
        /// height.
        /// </summary>
        private static float DistanceXZ(PinRecord pin,Vector3 position){float dx=pin.X-position.x,dz=pin.Z-position.z;return Mathf.Sqrt(dx*dx+dz*dz);}
        /// <summary>
        /// Every packet is the message byte followed by the body, if one is given.
        /// </summary>
        private static void Send(ZRpc rpc,Message message,Action<BinaryWriter> body=null){using(var stream=new MemoryStream())using(var writer=new BinaryWriter(stream)){writer.Write((byte)message);body?.Invoke(writer);writer.Flush();rpc.Invoke(RpcName,new ZPackage(stream.ToArray()));}}
        /// <summary>
        /// The body runs synchronously inside Send, so the captured offset is still the current
        /// one. Example: 100 changes go out as 48, 48 and 4.
        /// </summary>
        private static void SendChanges(ZRpc rpc,(string Id,PinRecord Value)[] changes){for(int offset=0;offset<changes.Length;offset+=BatchSize){int count=Math.Min(BatchSize,changes.Length-offset);Send(rpc,Message.Changes,writer=>{writer.Write(count);for(int i=offset;i<offset+count;i++)WriteChange(writer,changes[i].Id,changes[i].Value);});}}
        /// <summary>
        /// Encodes a change as a flag plus either the full record or just the id for a deletion.
        /// </summary>
        private static void WriteChange(BinaryWriter writer,string id,PinRecord pin){writer.Write(pin!=null);if(pin!=null)pin.Write(writer);else writer.Write(id);}
        private static void Reject(ZRpc rpc,string id,PinRecord current){Send(rpc,Message.Reject,writer=>WriteChange(writer,id,current));}
        /// <summary>
        /// Later changes to the same id replace earlier ones before the flush.
        /// </summary>
        private void RecordChange(string id,PinRecord pin){serverChanges[id]=pin;saveDirty=true;}
        /// <summary>
        /// The batch is taken and cleared before sending, and every subscriber receives the same
        /// batch.
        /// </summary>
        private void FlushChanges(){if(serverChanges.Count==0)return;var batch=serverChanges.Select(pair=>(pair.Key,pair.Value)).ToArray();serverChanges.Clear();foreach(var rpc in subscribers)SendChanges(rpc,batch);}

        /// <summary>
        /// Loads the store from a file beside the world database. The header, world id, record
        /// count, a 16 MiB size limit and the absence of trailing data are all checked. On any
        /// failure the store is emptied and serverActive stays false, so SaveWorld never overwrites
        /// the file.
        /// </summary>
        private void LoadWorld(World world){
            savePath=Path.ChangeExtension(world.GetDBPath(),".talmevik-shared-pins");
            try{
                if(File.Exists(savePath)){
                    using(var reader=new BinaryReader(File.OpenRead(savePath))){
                        int version=reader.ReadInt32();if(reader.BaseStream.Length>16777216L||(version!=1&&version!=FileVersion)||reader.ReadInt64()!=worldId)throw new InvalidDataException("Shared pin file has an invalid header.");
                        int count=reader.ReadInt32();if(count<0||count>PinStore.Capacity)throw new InvalidDataException("Shared pin file has an invalid record count.");
                        for(int i=0;i<count;i++){var pin=PinRecord.Read(reader,version>=2);store.Pins.Add(pin.Id,pin);}
                        if(reader.BaseStream.Position!=reader.BaseStream.Length)throw new InvalidDataException("Shared pin file has unexpected trailing data.");
                        backupLegacySave=version==1;
                    }
                }
                serverActive=true;Logger.LogInfo("Shared pin server ready. Loaded "+store.Pins.Count+" records.");
            }catch(Exception ex){store.Pins.Clear();Logger.LogError("Shared pins disabled for this world. Existing pin data was left in place: "+ex);}
        }
        /// <summary>
        /// Writes to a temporary file, flushes it to disk, then replaces the real file. A version-1
        /// file is first copied to a backup, once, if no backup exists.
        /// </summary>
        private void SaveWorld() {
            if(!serverActive || !saveDirty)return;
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(savePath));
                string temporary=savePath+".tmp";
                using(var stream=new FileStream(temporary,FileMode.Create,FileAccess.Write,FileShare.None))
                using(var writer=new BinaryWriter(stream)) {
                    writer.Write(FileVersion);writer.Write(worldId);writer.Write(store.Pins.Count);
                    foreach(var pin in store.Pins.Values)pin.Write(writer);writer.Flush();stream.Flush(true);
                }
                string backup=savePath+".v1.bak";
                // File.Replace swaps the files and writes the old one to the backup name when one
                // is given; a first save just moves the temporary file into place.
                if(File.Exists(savePath))File.Replace(temporary,savePath,backupLegacySave&&!File.Exists(backup)?backup:null);else File.Move(temporary,savePath);
                backupLegacySave=false;saveDirty=false;
            }catch(Exception ex){LogFailure("Shared pin save",ex);}
        }
        /// <summary>
        /// Saves before clearing the store, since SaveWorld reads it.
        /// </summary>
        private void EndSession(){ClearKnownPortPins();SaveWorld();ResetClient();registered.Clear();subscribers.Clear();store.Pins.Clear();serverChanges.Clear();missingObjects.Clear();recoveredGraves.Clear();serverActive=saveDirty=backupLegacySave=false;savePath=null;galleons.Clear();galleonSector=0;nextGalleonScan=0;nextHello=nextWorldScan=nextSave=0f;publishedCharacter=ZDOID.None;nextPublicCharacterCheck=0f;}
        /// <summary>
        /// Logs at most one warning every 10 s; failures in between are dropped.
        /// </summary>
        private void LogFailure(string operation,Exception ex){float now=Time.realtimeSinceStartup;if(now<nextFailureLog)return;nextFailureLog=now+10f;Logger.LogWarning(operation+": "+ex);}
    }
}
