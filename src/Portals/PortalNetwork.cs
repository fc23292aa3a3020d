/*
 * Runs a shared portal network over Valheim's routed RPCs in place of vanilla portal pairing. The
 * server lists every portal ZDO, sorts the list with a per-world order file and answers each
 * client's requests for destinations, travel targets and map markers. A local player who steps
 * into a portal door, or reads a travel rune, gets a picker panel beside the large map. Picking a
 * row or a pin sends a travel request. The server checks it and replies with the target pose, and
 * the client checks again before moving the player. Nothing works until RegisterRpcs has bound the
 * handlers to the current ZRoutedRpc, and Tick must then be called often to resend unanswered
 * requests and to rebroadcast markers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using TortaTra.Config;
using TortaTra.Core;
using TortaTra.UI;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TortaTra.Portals
{
    /// On-demand shared list of CaltabexVal and plain Portal destinations. The server builds the
    /// list when a player opens a portal or asks to follow a destination.
    internal static class PortalNetwork
    {
        /// --- Map markers ---
        /// The server owns the map. It watches the portal ZDOs, adds or removes a marker when
        /// one appears, goes or is renamed, and sends the complete map to every player then.
        /// A joining player is sent it as soon as they are ready, and the set is checked
        /// again every couple of seconds in case ZDO removals do not reach the routed RPC.
        private const int MapWireVersion = 1;
        /// <summary>
        /// The request goes from a client to the server. The map answer goes to the one client that
        /// asked, or to everyone (target 0) when the server sees the portal set change.
        /// </summary>
        private const string MapRequestRpc = "ZendeRen.TortaTra.PortalMap.Request.v1";
        private const string MapRpc = "ZendeRen.TortaTra.PortalMap.v1";
        /// <summary>
        /// Sets both how often the server rescans portals for a change and how long a client waits
        /// before asking again for a map it has not received.
        /// </summary>
        private const float MapCheckInterval = 2f;
        /// Markers are kept at a fixed pixel size, so they do not swell when the map is opened.
        private const float PinScale = 0.7f;
        /// The portal being used is marked a little larger: it is where the picker is about to look.
        private const float SourcePinScale = 0.85f;
        /// <summary>
        /// Tick does its work at most once per quarter second of unscaled time, whatever rate it is
        /// called at.
        /// </summary>
        private const float TickInterval = 0.25f;
        /// <summary>
        /// Next time each sender may ask for the map, checked by AllowRequest with a one-second
        /// delay.
        /// </summary>
        private static readonly Dictionary<long, float> MapRequestLimits = new Dictionary<long, float>();
        /// <summary>
        /// The last marker set read by ReadMap. RefreshMarkers turns each entry into a minimap pin.
        /// </summary>
        private static readonly List<MarkerEntry> MapEntries = new List<MarkerEntry>();
        /// <summary>
        /// Reused by CollectPortalsForMap so a rescan does not allocate a new list. Holds only
        /// non-null portal ZDOs.
        /// </summary>
        private static readonly List<ZDO> MapScratch = new List<ZDO>();
        /// <summary>
        /// Pins this class added to the minimap for markers. They are removed before every rebuild
        /// on the same map.
        /// </summary>
        private static readonly List<Minimap.PinData> MarkerPins = new List<Minimap.PinData>();
        /// <summary>
        /// Name-label graphics found for marker pins, cached by StylePin so the child search runs
        /// once per pin.
        /// </summary>
        private static readonly Dictionary<Minimap.PinData, Graphic> MarkerNames = new Dictionary<Minimap.PinData, Graphic>();
        /// <summary>
        /// True once a valid map has arrived. A client stops asking while it is set. Settings
        /// changes and re-registration clear it.
        /// </summary>
        private static bool _mapReceived;
        private static float _nextTick;
        private static float _nextMapQuery;
        private static float _nextMapCheck;
        /// <summary>
        /// Signature of the portal set last broadcast. When the valid flag is false, the next
        /// server check broadcasts even if the set is the same.
        /// </summary>
        private static long _mapSignature;
        private static bool _mapSignatureValid;
        /// Set when the markers must be rebuilt, and the map they were added to. The map
        /// reference also notices a new minimap being built.
        private static bool _markersDirty = true;
        /// <summary>
        /// The minimap that MarkerPins belong to. When Minimap.instance differs, the old pins are
        /// dropped without RemovePin, since they were never on the new map.
        /// </summary>
        private static Minimap _markerMap;
        /// <summary>
        /// Checked on both sides. The server refuses list, order and travel requests while it is
        /// false, and the patches leave vanilla portals alone.
        /// </summary>
        public static bool PickerEnabled =>
            Cfg.PortalPicker != null && Cfg.PortalPicker.Value && !StoodDown;
        /// <summary>
        /// Routed RPC names. Each "Request" name goes to the server, and its partner carries the
        /// answer back to the sender.
        /// </summary>
        private const string ListRequestRpc = "ZendeRen.TortaTra.PortalListRequest.v1";
        private const string ListRpc = "ZendeRen.TortaTra.PortalList.v1";
        private const string TravelRequestRpc = "ZendeRen.TortaTra.PortalTravelRequest.v1";
        private const string TravelRpc = "ZendeRen.TortaTra.PortalTravel.v1";
        private const string OrderMoveRpc = "ZendeRen.TortaTra.PortalOrderMove.v1";
        /// <summary>
        /// Caps how many entries a package writes and how many a reader accepts. A larger count in
        /// an incoming package rejects the whole package.
        /// </summary>
        internal const int ListLimit = 1024;
        /// <summary>
        /// Horizontal metres within which the sender must stand of the source portal for the server
        /// to accept a request about it.
        /// </summary>
        private const float RequestDistance = 12f;
        /// <summary>
        /// Per-sender throttles for list, travel and order requests, with delays of 0.2, 0.15 and
        /// 0.1 seconds.
        /// </summary>
        private static readonly Dictionary<long, float> ListRequestLimits = new Dictionary<long, float>();
        private static readonly Dictionary<long, float> TravelRequestLimits = new Dictionary<long, float>();
        private static readonly Dictionary<long, float> OrderRequestLimits = new Dictionary<long, float>();
        /// <summary>
        /// The ZRoutedRpc instance the handlers were registered with. A new instance after a
        /// reconnect makes RegisterRpcs run again and stops Tick until it does.
        /// </summary>
        private static ZRoutedRpc _registeredWith;
        /// <summary>
        /// Position keys read from the order file, in rank order. A key's first position in the
        /// list is its rank.
        /// </summary>
        private static readonly List<string> Order = new List<string>();
        /// <summary>
        /// World UID that Order was loaded for, so joining another world reloads it.
        /// </summary>
        private static long _orderWorld;
        private static bool _orderLoaded;
        /// Another mod whose map pins and portal list TortaTra should stand aside for when
        /// both are installed, so that the two do not try to own the same vanilla systems.
        /// Returns true while that mod wants to be left to act on its own.
        internal static Func<bool> OtherNetwork;
        /// <summary>
        /// True only while a callback is set and it returns true. Every marker and picker path
        /// checks it through PickerEnabled or MarkersWanted.
        /// </summary>
        internal static bool StoodDown => OtherNetwork != null && OtherNetwork();
        /// Reads Starlight's per-world portal order when TortaTra has none of its own yet,
        /// so turning TortaTra's portal list on does not reshuffle a network already laid
        /// out in Starlight's editor.
        internal static Func<long, string> OrderToTakeOver;
        /// <summary>
        /// Tint for destination pins and marker pins. The source pin uses the paler colour below.
        /// </summary>
        private static readonly Color PinColor = new Color(0.61f, 0.55f, 1f, 1f);
        private static readonly Color SourcePinColor = new Color(0.84f, 0.8f, 1f, 1f);
        /// <summary>
        /// The portal component the picker was opened from. It is null for a rune, which is how
        /// several paths tell the two cases apart.
        /// </summary>
        private static TeleportWorld _source;
        private static ItemDrop.ItemData _rune;
        /// <summary>
        /// Where the player stood when a rune opened the picker. Distances are measured from here
        /// because there is no source portal.
        /// </summary>
        private static Vector3 _runeFrom;
        /// <summary>
        /// Sent in each list and travel request and matched against each answer, so an answer meant
        /// for another portal is ignored.
        /// </summary>
        private static ZDOID _sourceId = ZDOID.None;
        private static string _sourceName = "";
        private static GameObject _panel;
        private static RectTransform _listContent;
        private static TMP_Text _statusText;
        private static TMP_Text _editButtonText;
        /// <summary>
        /// The destinations in server order, each with its client-measured distance. Rows maps each
        /// id to its list row so a reorder can move rows in place.
        /// </summary>
        private static readonly List<Destination> Destinations = new List<Destination>();
        private static readonly Dictionary<ZDOID, Row> Rows = new Dictionary<ZDOID, Row>();
        /// <summary>
        /// Picker pins mapped to the destination a click on them should travel to.
        /// </summary>
        private static readonly Dictionary<Minimap.PinData, Destination> MapPins = new Dictionary<Minimap.PinData, Destination>();
        private static readonly Dictionary<Minimap.PinData, Graphic> PinNames = new Dictionary<Minimap.PinData, Graphic>();
        private static Minimap.PinData _sourcePin;
        /// <summary>
        /// The destination of a portal travel request still waiting for an answer. AskAgain resends
        /// it until it is None, which ClosePicker and a failed check set.
        /// </summary>
        private static ZDOID _travelTarget = ZDOID.None;
        private static bool _editMode;
        private static bool _open;
        /// <summary>
        /// Unscaled time until which the door trigger does nothing, so a player who arrives inside
        /// a portal does not reopen the picker at once.
        /// </summary>
        private static float _triggerSuppressUntil;
        /// <summary>
        /// Delay before an unanswered list, travel or journey request is sent again.
        /// </summary>
        private const float AskAgainEvery = 0.5f;
        /// <summary>
        /// False until a list answer is read. AskAgain keeps asking while it is false and the
        /// picker is open.
        /// </summary>
        private static bool _listReceived;
        private static float _nextListRequest;
        private static float _nextTravelRequest;
        /// --- Above the world map ---
        /// The map is normally smaller than the picker panel on screen and drawn behind it,
        /// which made pins too small to use and expose the map elsewhere on the right. While
        /// the picker is open its canvas is raised above the picker and the canvas used to
        /// ask for the mouse is switched on, so pins answer to a click and the page does not.
        private const int MapSortingOrder = 30000;
        /// <summary>
        /// The large map's canvas, plus whether this class added it and its original sorting, so
        /// SetMapOnTop(false) can put it back.
        /// </summary>
        private static Canvas _mapCanvas;
        private static bool _mapCanvasAdded;
        private static bool _mapCanvasOverride;
        private static int _mapCanvasOrder;
        /// --- Through a portal, from anywhere ---
        /// A portal door's own trigger opens the list, and a travel rune opens the same list
        /// from anywhere.
        private static float _runeExit = -1f;
        /// <summary>
        /// A rune journey chosen in the picker, kept after the picker closes. The asked flag, tries
        /// counter and next time control resending once StartJourney begins it.
        /// </summary>
        private static ItemDrop.ItemData _journeyRune;
        private static ZDOID _journeyTarget = ZDOID.None;
        private static bool _journeyAsked;
        private static int _journeyTries;
        private static float _nextJourneyRequest;
        /// The walk starts behind the folding screen. Once it is closed, the two seconds used
        /// to take a vanilla portal walk are spread over the time before it stops rendering, so
        /// the black screen is gone on opening and there is just less to wait through.
        private static bool _untilBlack;
        /// <summary>
        /// Direct access to Player's private teleport timer, written by BlackFirstPatch.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, float> TeleportTimer =
            AccessTools.FieldRefAccess<Player, float>("m_teleportTimer");
        /// The screen may never reach black, so the change is not held for good.
        private const float BlackWaitAtMost = 3f;
        /// <summary>
        /// Unscaled time after which BlackFirstPatch stops holding the timer even if the screen
        /// never turned black.
        /// </summary>
        private static float _blackDeadline;
        /// Registration happens at each login. A reconnect clears the SRPC dictionary, so doing it
        /// only once per process left players unable to request the shared list.
        [HarmonyPatch(typeof(Game), "Start")]
        private static class GameStartPatch
        {
            /// <summary>
            /// Runs after Game.Start on each login, so the handlers are bound to that session's
            /// ZRoutedRpc.
            /// </summary>
            private static void Postfix()
            {
                RegisterRpcs();
            }
        }

        /// <summary>
        /// Subscribes to config changes. Turning the picker off closes an open picker and returns
        /// the map to small, and every setting that affects markers resets the marker state.
        /// </summary>
        internal static void Init()
        {
            Cfg.PortalPicker.SettingChanged += (sender, args) =>
            {
                if (!PickerEnabled && PickerOpen) ClosePicker(true);
            };
            Cfg.PortalPicker.SettingChanged += OnMarkerSettingsChanged;
            Cfg.PortalsOnMap.SettingChanged += OnMarkerSettingsChanged;
            Cfg.PortalsOnMinimap.SettingChanged += OnMarkerSettingsChanged;
            Cfg.PortalNames.SettingChanged += OnMarkerSettingsChanged;
        }

        /// <summary>
        /// Clears all marker state before binding the two map RPCs, so nothing from a previous
        /// session is shown or counted against the new throttles.
        /// </summary>
        private static void RegisterMapRpcs(ZRoutedRpc routed)
        {
            MapRequestLimits.Clear();
            MapEntries.Clear();
            _mapReceived = false;
            _mapSignatureValid = false;
            _nextMapQuery = 0f;
            _nextMapCheck = 0f;
            _markersDirty = true;
            routed.Register<ZPackage>(MapRequestRpc, OnMapRequest);
            routed.Register<ZPackage>(MapRpc, OnMap);
        }

        private static void OnMarkerSettingsChanged(object sender, EventArgs args)
        {
            /// Everything shown follows these settings at the next UpdatePins, so no marker has
            /// to be rebuilt here. Turning either on early enough lets the next map request
            /// bring them in straight away instead of waiting for the next check.
            if (!MarkersWanted)
                MapEntries.Clear();
            // With the flag cleared and the query time at zero, a client asks on its next Tick.
            // With the signature invalid, the server broadcasts on its next check even if nothing
            // moved.
            _mapReceived = false;
            _nextMapQuery = 0f;
            _mapSignatureValid = false;
            _nextMapCheck = 0f;
            _markersDirty = true;
        }

        /// Markers are wanted only while at least one of the two settings is on. With both off,
        /// every minimap is left exactly as Valheim drew it, and nothing is asked for or sent.
        private static bool MarkersWanted
        {
            get
            {
                // False when the config entries are missing, as well as when both are off or
                // another network has taken over.
                return !StoodDown && Cfg.PortalsOnMap != null && Cfg.PortalsOnMinimap != null
                       && (Cfg.PortalsOnMap.Value || Cfg.PortalsOnMinimap.Value);
            }
        }

        /// <summary>
        /// Must be called often. It returns at once until routed RPC is up and registered for this
        /// session, and then runs at most every TickInterval. The server rescans for marker
        /// changes. A client asks for the map until one arrives and resends any unanswered picker,
        /// travel or journey request. Both rebuild markers when needed.
        /// </summary>
        internal static void Tick()
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null) return;
            /// The routed handlers are tied to the previous peer table after a reconnect.
            /// Do not request or broadcast on that table before Game.Start registers a fresh one.
            if (_registeredWith != ZRoutedRpc.instance) return;
            // Unscaled time keeps the timers running when the game's time scale is changed.
            var now = Time.unscaledTime;
            if (now < _nextTick) return;
            _nextTick = now + TickInterval;
            if (ZNet.instance.IsServer())
                MapServerTick(now);
            else if (MarkersWanted && !_mapReceived && now >= _nextMapQuery)
            {
                var server = ServerPeerId();
                var peer = ZNet.instance.GetServerPeer();
                // A server id of 0 means no server connection yet, so nothing is sent and the
                // client asks again on a later tick.
                if (server != 0 && peer != null && peer.IsReady())
                {
                    // The next query time is set before sending, so an answer that never comes is
                    // asked for again two seconds later, until ReadMap sets _mapReceived.
                    _nextMapQuery = now + MapCheckInterval;
                    ZRoutedRpc.instance.InvokeRoutedRPC(server, MapRequestRpc, new ZPackage());
                }
            }
            // A host answers its own requests at once inside the same call, so only clients need
            // to resend.
            if (!ZNet.instance.IsServer())
                AskAgain(now);
            RefreshMarkers();
        }

        /// A quick fingerprint of the portal set, taken while every portal is in hand anyway.
        /// It covers the count, the stable id, the tag and the position. Rotation, area and
        /// ownership fields are deliberately ignored as map noise, so the full wire package is
        /// built only at startup, on client request, on a real change and at a slow sanity check.
        private static long MapSignature(List<ZDO> portals)
        {
            // The seed multiplies the portal count. Each portal adds a hash of its uid, cleaned
            // tag and position, and because the terms are added, the same portals in a different
            // list order give the same signature. Renaming or moving a portal changes its term.
            // Rotating it does not.
            long result = portals.Count * 1000003L;
            foreach (var zdo in portals)
            {
                long h = zdo.m_uid.GetHashCode();
                h = (h * 31L) + WireName(zdo.GetString(ZDOVars.s_tag, "")).GetHashCode();
                h = (h * 31L) + zdo.GetPosition().GetHashCode();
                result += h * unchecked((long)0x9E3779B97F4A7C15);
            }
            return result;
        }

        /// <summary>
        /// Writes version, count, then uid, cleaned tag and position for each portal, in that
        /// order, which ReadMap reads back the same way. With 1500 portals only the first 1024 are
        /// written.
        /// </summary>
        private static ZPackage BuildMapPackage(List<ZDO> portals)
        {
            var package = new ZPackage();
            package.Write(MapWireVersion);
            int count = Mathf.Min(portals.Count, ListLimit);
            package.Write(count);
            for (int i = 0; i < count; i++)
            {
                var zdo = portals[i];
                package.Write(zdo.m_uid);
                package.Write(WireName(zdo.GetString(ZDOVars.s_tag, "")));
                package.Write(zdo.GetPosition());
            }
            return package;
        }

        /// <summary>
        /// Refills MapScratch from the ZDO manager's portal list, skipping nulls. It leaves the
        /// list empty when there is no ZDO manager.
        /// </summary>
        private static void CollectPortalsForMap()
        {
            MapScratch.Clear();
            var portals = ZDOMan.instance?.GetPortalList();
            if (portals == null) return;
            foreach (var portal in portals)
                if (portal != null) MapScratch.Add(portal);
        }

        /// <summary>
        /// While markers are off, the signature is marked invalid so that turning them on forces a
        /// broadcast. Otherwise the server rescans every two seconds and sends the full map to
        /// everyone only when the signature differs from the last one sent.
        /// </summary>
        private static void MapServerTick(float now)
        {
            if (!MarkersWanted)
            {
                _mapSignatureValid = false;
                return;
            }
            if (now < _nextMapCheck) return;
            _nextMapCheck = now + MapCheckInterval;
            CollectPortalsForMap();
            var signature = MapSignature(MapScratch);
            if (_mapSignatureValid && signature == _mapSignature) return;
            _mapSignature = signature;
            _mapSignatureValid = true;
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, MapRpc, BuildMapPackage(MapScratch));
        }

        /// <summary>
        /// Only a server with markers on answers. Each sender may ask once a second, and the reply
        /// goes to that sender alone.
        /// </summary>
        private static void OnMapRequest(long sender, ZPackage package)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
                return;
            if (!MarkersWanted || !AllowRequest(MapRequestLimits, sender, 1f)) return;
            CollectPortalsForMap();
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, MapRpc, BuildMapPackage(MapScratch));
        }

        /// <summary>
        /// A dedicated server never shows markers. Packages over 256 KiB and packages from anyone
        /// but the server are dropped, and so is any map while markers are off.
        /// </summary>
        private static void OnMap(long sender, ZPackage package)
        {
            if (ZNet.instance == null || ZNet.instance.IsDedicated() || package == null || package.Size() > 256 * 1024)
                return;
            if (sender != ServerPeerId() || !MarkersWanted) return;
            ReadMap(package);
        }

        /// <summary>
        /// A wrong version or out-of-range count returns before MapEntries is touched, so the
        /// previous markers stay. A read error clears the entries but leaves _mapReceived false, so
        /// Tick asks again after the check interval. Names go through DisplayName, so an empty tag
        /// shows the localized unnamed text.
        /// </summary>
        private static void ReadMap(ZPackage package)
        {
            try
            {
                if (package.ReadInt() != MapWireVersion) return;
                int count = package.ReadInt();
                if (count < 0 || count > ListLimit) return;
                MapEntries.Clear();
                for (int i = 0; i < count; i++)
                {
                    MapEntries.Add(new MarkerEntry
                    {
                        Id = package.ReadZDOID(),
                        Name = DisplayName(package.ReadString()),
                        Position = package.ReadVector3()
                    });
                }
                _mapReceived = true;
                _markersDirty = true;
            }
            catch (Exception e)
            {
                MapEntries.Clear();
                Log.Warning("Could not read the portal map: " + e.Message);
            }
        }

        /// Rebuilt only when there is a new answer to show. The signature carries the count, so
        /// a change can never look like an unchanged answer, and the old set is taken off the
        /// real minimap before the new one is added.
        private static void RefreshMarkers()
        {
            var map = Minimap.instance;
            /// Most frames find nothing to do, so the check comes first.
            bool same = map == _markerMap;
            if (!_markersDirty && same) return;
            // Pins are removed only from the map they were added to. When the minimap was rebuilt,
            // the old pins went with it.
            if (same && map != null)
                foreach (var pin in MarkerPins)
                    if (pin != null) map.RemovePin(pin);
            MarkerPins.Clear();
            MarkerNames.Clear();
            _markerMap = map;
            _markersDirty = false;
            if (map == null || !MarkersWanted) return;
            var icon = PinSprite(map);
            // Names show when the setting is missing. An empty pin name hides the label, and since
            // changing the setting marks the markers dirty, the next rebuild applies it.
            bool names = Cfg.PortalNames == null || Cfg.PortalNames.Value;
            foreach (var entry in MapEntries)
            {
                var pin = AddPin(map, icon, entry.Position, names ? entry.Name : "");
                if (pin != null) MarkerPins.Add(pin);
            }
        }

        /// Runs every frame after UpdatePins. It changes nothing at all when there is nothing
        /// to do, which is the common case, and reads close to nothing when there are no markers.
        private static void StyleMarkers(Minimap map)
        {
            // Markers show only while the picker is closed and the map is in the mode whose
            // setting is on. Size is that mode's pin size times 0.7, so a large pin size of 32
            // gives 22.4. The name label is a separate object, so it is hidden separately.
            if (MarkerPins.Count == 0) return;
            bool large = map.m_mode == Minimap.MapMode.Large;
            bool visible = !_open && (large ? Cfg.PortalsOnMap.Value
                                     : map.m_mode == Minimap.MapMode.Small && Cfg.PortalsOnMinimap.Value);
            float size = (large ? map.m_pinSizeLarge : map.m_pinSizeSmall) * PinScale;
            foreach (var pin in MarkerPins)
            {
                if (pin == null || pin.m_uiElement == null) continue;
                var go = pin.m_uiElement.gameObject;
                if (go.activeSelf != visible) go.SetActive(visible);
                var nameGo = pin.m_NamePinData != null ? pin.m_NamePinData.PinNameGameObject : null;
                if (!visible)
                {
                    if (nameGo != null && nameGo.activeSelf) nameGo.SetActive(false);
                    continue;
                }
                StylePin(pin, size, PinColor, false, MarkerNames);
            }
        }

        /// <summary>
        /// Does nothing when routed RPC is missing or already bound to this instance, so every
        /// request path can call it cheaply. Otherwise it closes the picker without changing the
        /// map mode, forgets throttles, destinations and the cached order, and binds all handlers,
        /// including the map ones.
        /// </summary>
        internal static void RegisterRpcs()
        {
            var routed = ZRoutedRpc.instance;
            if (routed == null || _registeredWith == routed) return;
            ClosePicker(false);
            ListRequestLimits.Clear();
            TravelRequestLimits.Clear();
            OrderRequestLimits.Clear();
            Destinations.Clear();
            _orderLoaded = false;
            routed.Register<ZPackage>(ListRequestRpc, OnListRequest);
            routed.Register<ZPackage>(ListRpc, OnList);
            routed.Register<ZPackage>(TravelRequestRpc, OnTravelRequest);
            routed.Register<ZPackage>(TravelRpc, OnTravel);
            routed.Register<ZPackage>(OrderMoveRpc, OnOrderMove);
            RegisterMapRpcs(routed);
            _registeredWith = routed;
            Log.Info("Portal network registered for this session.");
        }

        /// <summary>
        /// Returns the ZDO only if it exists and its prefab hash is one of the game's portal
        /// prefabs, so ids sent by a client cannot point at other objects.
        /// </summary>
        internal static ZDO PortalById(ZDOID id)
        {
            if (ZDOMan.instance == null || Game.instance == null || id == ZDOID.None) return null;
            var zdo = ZDOMan.instance.GetZDO(id);
            var hashes = Game.instance.PortalPrefabHash;
            if (zdo == null || hashes == null || !hashes.Contains(zdo.GetPrefab())) return null;
            return zdo;
        }

        /// <summary>
        /// Ignores height. For (0,0,0) and (3,50,4) it returns 5.
        /// </summary>
        internal static float DistanceXZ(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Linear search of the connected peers by uid. It returns null when the sender is not a
        /// peer.
        /// </summary>
        internal static ZNetPeer Peer(long uid)
        {
            var peers = ZNet.instance != null ? ZNet.instance.GetPeers() : null;
            if (peers == null) return null;
            foreach (var peer in peers)
                if (peer != null && peer.m_uid == uid) return peer;
            return null;
        }

        /// <summary>
        /// A host returns its own UID, a client the server peer's uid. 0 means not connected, and
        /// callers treat 0 as "no server".
        /// </summary>
        internal static long ServerPeerId()
        {
            if (ZNet.instance == null) return 0;
            if (ZNet.instance.IsServer()) return ZNet.GetUID();
            var server = ZNet.instance.GetServerPeer();
            return server != null ? server.m_uid : 0;
        }

        /// <summary>
        /// The host's own requests use the local player's position. Remote senders use the
        /// reference position their peer last reported. An unknown sender is never near.
        /// </summary>
        private static bool SenderNear(long sender, ZDO source)
        {
            if (source == null || ZRoutedRpc.instance == null) return false;
            Vector3 position;
            if (sender == ZNet.GetUID() && Player.m_localPlayer != null)
                position = Player.m_localPlayer.transform.position;
            else
            {
                var peer = Peer(sender);
                if (peer == null) return false;
                position = peer.m_refPos;
            }
            return DistanceXZ(position, source.GetPosition()) <= RequestDistance;
        }

        /// <summary>
        /// Stores when the sender may next be heard. With a 0.2 s delay and a request at t = 10, a
        /// request at 10.1 is refused and one at 10.2 is accepted. A refused request does not push
        /// the time back.
        /// </summary>
        private static bool AllowRequest(Dictionary<long, float> limits, long sender, float delay)
        {
            float now = Time.unscaledTime;
            float due;
            if (limits.TryGetValue(sender, out due) && now < due) return false;
            limits[sender] = now + delay;
            return true;
        }

        /// <summary>
        /// Cuts the name to 64 characters and turns each control character (code below space) into
        /// a space. Null or empty gives "".
        /// </summary>
        internal static string WireName(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            if (value.Length > 64) value = value.Substring(0, 64);
            var chars = value.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
                if (chars[i] < ' ') chars[i] = ' ';
            return new string(chars);
        }

        /// <summary>
        /// Trims the cleaned name, shows the localized unnamed text when nothing is left, and swaps
        /// angle brackets for single guillemets so a name cannot be read as TextMeshPro rich-text
        /// tags.
        /// </summary>
        internal static string DisplayName(string value)
        {
            var name = WireName(value).Trim();
            if (string.IsNullOrEmpty(name)) return Loc.T("portal.unnamed");
            return name.Replace("<", "‹").Replace(">", "›");
        }

        /// <summary>
        /// The local machine counts as admin only when it is the server. A remote peer counts when
        /// the server's admin list holds its socket host name.
        /// </summary>
        private static bool SenderIsAdmin(long sender)
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null) return false;
            if (sender == ZNet.GetUID()) return ZNet.instance.IsServer();
            var peer = Peer(sender);
            return peer != null && peer.m_socket != null && ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
        }

        /// <summary>
        /// The order key is the position rounded to tenths of a metre, using invariant digits.
        /// (12.34, 30, -7.96) gives "123,300,-80". A renamed portal keeps its rank, and a portal
        /// rebuilt elsewhere becomes a new, unranked entry.
        /// </summary>
        private static string OrderKey(ZDO portal)
        {
            var position = portal.GetPosition();
            var invariant = CultureInfo.InvariantCulture;
            return Mathf.RoundToInt(position.x * 10f).ToString(invariant) + ","
                   + Mathf.RoundToInt(position.y * 10f).ToString(invariant) + ","
                   + Mathf.RoundToInt(position.z * 10f).ToString(invariant);
        }

        /// The per-world file shared with Starlight when this is something else's rule; the
        /// folder is BepInEx's own, whatever it is called in any installation.
        internal static string OrderPath(long world, string mod)
        {
            // Builds a file in BepInEx's config folder from a fixed prefix, the mod name and the
            // world UID in invariant digits.
            return Path.Combine(Paths.ConfigPath,
                "zenderen." + mod + ".portalorder."
                                 + world.ToString(CultureInfo.InvariantCulture) + ".txt");
        }

        /// <summary>
        /// Loads once per world, and world 0 stands for no network. TortaTra's own file wins.
        /// Without it, a file offered by OrderToTakeOver is read and copied to TortaTra's path. Any
        /// I/O error is logged and leaves Order with whatever was read, empty or partly filled.
        /// </summary>
        private static void EnsureOrderLoaded()
        {
            long world = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0;
            if (_orderLoaded && world == _orderWorld) return;
            Order.Clear();
            _orderWorld = world;
            _orderLoaded = true;
            try
            {
                string own = OrderPath(world, "tortatra");
                if (!File.Exists(own))
                {
                    /// No order of its own yet, but another rule may hold one already. Taking
                    /// it over once means turning TortaTra's list on does not reshuffle a
                    /// network that has been laid out elsewhere. If it goes unused, TortaTra's
                    /// file is simply never written.
                    string foreign = OrderToTakeOver?.Invoke(world);
                    if (string.IsNullOrEmpty(foreign) || !File.Exists(foreign)) return;
                    ReadOrder(foreign);
                    File.WriteAllLines(own, Order.ToArray());
                    Log.Info("Took over the portal order kept in " + Path.GetFileName(foreign)
                                                                   + " (" + Order.Count + " portals).");
                    return;
                }
                ReadOrder(own);
            }
            catch (Exception e) { Log.Warning("Could not read the portal order: " + e.Message); }
        }

        /// <summary>
        /// Blank lines are skipped. Repeated keys are kept, and OrderedPortals ranks a key by its
        /// first line.
        /// </summary>
        private static void ReadOrder(string path)
        {
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length > 0) Order.Add(line);
            }
        }

        /// <summary>
        /// Writes the whole sorted list, source portal included, so the file ranks every portal the
        /// server knows. Order is updated in memory even if the write fails.
        /// </summary>
        private static void SaveOrder(List<ZDO> ordered)
        {
            Order.Clear();
            foreach (var portal in ordered) Order.Add(OrderKey(portal));
            try { File.WriteAllLines(OrderPath(_orderWorld, "tortatra"), Order.ToArray()); }
            catch (Exception e) { Log.Warning("Could not save the portal order: " + e.Message); }
        }

        /// <summary>
        /// Sorting rules: two ranked portals go by rank, a ranked portal comes before an unranked
        /// one, and otherwise the case-insensitive tag decides, then the key. With Order [K2, K1]
        /// and unranked tags "b" and "A", the result is K2, K1, A, b. Keys and names are computed
        /// once before the sort, not inside each comparison.
        /// </summary>
        private static List<ZDO> OrderedPortals()
        {
            var portals = new List<ZDO>();
            var source = ZDOMan.instance != null ? ZDOMan.instance.GetPortalList() : null;
            if (source == null) return portals;
            foreach (var portal in source)
                if (portal != null) portals.Add(portal);
            EnsureOrderLoaded();
            var rank = new Dictionary<string, int>();
            for (int i = 0; i < Order.Count; i++)
                if (!rank.ContainsKey(Order[i])) rank[Order[i]] = i;
            var keys = new Dictionary<ZDO, string>();
            var names = new Dictionary<ZDO, string>();
            foreach (var portal in portals)
            {
                keys[portal] = OrderKey(portal);
                names[portal] = WireName(portal.GetString(ZDOVars.s_tag, ""));
            }
            portals.Sort((a, b) =>
            {
                int ai, bi;
                bool ar = rank.TryGetValue(keys[a], out ai);
                bool br = rank.TryGetValue(keys[b], out bi);
                if (ar && br && ai != bi) return ai.CompareTo(bi);
                if (ar != br) return ar ? -1 : 1;
                int byName = string.Compare(names[a], names[b], StringComparison.OrdinalIgnoreCase);
                return byName != 0 ? byName : string.CompareOrdinal(keys[a], keys[b]);
            });
            return portals;
        }

        /// <summary>
        /// The source portal is removed so it never lists itself. A rune sends None, which removes
        /// nothing.
        /// </summary>
        private static ZPackage BuildListPackage(ZDOID sourceId)
        {
            var ordered = OrderedPortals();
            ordered.RemoveAll(portal => portal.m_uid == sourceId);
            return BuildListPackage(sourceId, ordered);
        }

        /// <summary>
        /// Writes source id, count, then uid, cleaned tag, position and rotation per portal.
        /// ReadList reads the same order.
        /// </summary>
        private static ZPackage BuildListPackage(ZDOID sourceId, List<ZDO> visible)
        {
            var package = new ZPackage();
            package.Write(sourceId);
            int count = Mathf.Min(visible.Count, ListLimit);
            package.Write(count);
            for (int i = 0; i < count; i++)
            {
                var zdo = visible[i];
                package.Write(zdo.m_uid);
                package.Write(WireName(zdo.GetString(ZDOVars.s_tag, "")));
                package.Write(zdo.GetPosition());
                package.Write(zdo.GetRotation());
            }
            return package;
        }

        /// <summary>
        /// Only a server with the picker on answers, and only for packages of at most 32 bytes,
        /// once per 0.2 s per sender. A real source must be a portal within 12 m of the sender. A
        /// None source comes from a rune and skips that check. Malformed packages are logged at
        /// debug level.
        /// </summary>
        private static void OnListRequest(long sender, ZPackage package)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
                return;
            if (package == null || package.Size() > 32 || !PickerEnabled) return;
            if (!AllowRequest(ListRequestLimits, sender, 0.2f)) return;
            try
            {
                var sourceId = package.ReadZDOID();
                if (sourceId != ZDOID.None)
                {
                    var source = PortalById(sourceId);
                    if (source == null || !SenderNear(sender, source)) return;
                }
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, ListRpc, BuildListPackage(sourceId));
            }
            catch (Exception e) { Log.Debug("Portal list request rejected: " + e.Message); }
        }

        /// <summary>
        /// Server only, at most 48 bytes, at most once per 0.1 s per sender.
        /// </summary>
        private static void OnOrderMove(long sender, ZPackage package)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || package == null || package.Size() > 48
                || !AllowRequest(OrderRequestLimits, sender, 0.1f)) return;
            HandleOrderMove(sender, package);
        }

        /// <summary>
        /// The sender must be near the source portal and an admin, and direction must be -1 or 1.
        /// The swap happens in the list without the source and is copied into the full list, so the
        /// source keeps its place. With ordered [A,S,B,C] and source S, moving B up swaps A and B,
        /// giving [B,S,A,C]. The list is sent back even when nothing moved, and a host reads it
        /// straight into its picker.
        /// </summary>
        private static void HandleOrderMove(long sender, ZPackage package)
        {
            if (!PickerEnabled) return;
            try
            {
                var sourceId = package.ReadZDOID();
                var targetId = package.ReadZDOID();
                int direction = package.ReadInt();
                if ((direction != -1 && direction != 1) || sourceId == ZDOID.None || targetId == ZDOID.None) return;
                var source = PortalById(sourceId);
                if (source == null || !SenderNear(sender, source) || !SenderIsAdmin(sender)) return;
                var ordered = OrderedPortals();
                var visible = ordered.FindAll(portal => portal.m_uid != sourceId);
                int index = visible.FindIndex(portal => portal.m_uid == targetId);
                int swap = index + direction;
                if (index >= 0 && swap >= 0 && swap < visible.Count)
                {
                    var portal = visible[index];
                    int realIndex = ordered.IndexOf(portal);
                    int realSwap = ordered.IndexOf(visible[swap]);
                    ordered[realIndex] = visible[swap];
                    ordered[realSwap] = portal;
                    visible[index] = visible[swap];
                    visible[swap] = portal;
                    SaveOrder(ordered);
                }
                var answer = BuildListPackage(sourceId, visible);
                if (sender == ZNet.GetUID())
                {
                    answer.SetPos(0);
                    ReadList(answer);
                }
                else if (ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, ListRpc, answer);
            }
            catch (Exception e) { Log.Debug("Portal order request rejected: " + e.Message); }
        }

        /// <summary>
        /// Server only, at most 48 bytes, at most once per 0.15 s per sender.
        /// </summary>
        private static void OnTravelRequest(long sender, ZPackage package)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || package == null || package.Size() > 48
                || !AllowRequest(TravelRequestLimits, sender, 0.15f)) return;
            HandleTravelRequest(sender, package, false);
        }

        /// <summary>
        /// The target must be a portal other than the source. A real source must be near the
        /// sender, and a None source means a rune journey with no place check. The answer carries
        /// both ids and the target's position and rotation. A host skips the network and feeds it
        /// to HandleTravel, rewinding the package first.
        /// </summary>
        private static void HandleTravelRequest(long sender, ZPackage package, bool localHost)
        {
            if (!PickerEnabled) return;
            try
            {
                var sourceId = package.ReadZDOID();
                var targetId = package.ReadZDOID();
                if (targetId == ZDOID.None || sourceId == targetId) return;
                var target = PortalById(targetId);
                if (target == null) return;
                if (sourceId != ZDOID.None)
                {
                    var source = PortalById(sourceId);
                    if (source == null || !SenderNear(sender, source)) return;
                }
                var answer = new ZPackage();
                answer.Write(sourceId);
                answer.Write(targetId);
                answer.Write(target.GetPosition());
                answer.Write(target.GetRotation());
                if (localHost)
                {
                    answer.SetPos(0);
                    HandleTravel(answer);
                }
                else if (ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, TravelRpc, answer);
            }
            catch (Exception e) { Log.Debug("Portal travel request rejected: " + e.Message); }
        }

        /// <summary>
        /// A portal's own allow-all-items flag decides which items stop travel. A null portal never
        /// allows it.
        /// </summary>
        internal static bool TravelAllowed(Player player, TeleportWorld source, bool showMessage)
        {
            return source != null && TravelAllowed(player, source.m_allowAllItems, showMessage);
        }

        /// A rune has no exit of its own to settle anything, so it may not be used where a
        /// TortaTra exit would refuse.
        internal static bool RuneTravelAllowed(Player player, bool showMessage)
        {
            return TravelAllowed(player, false, showMessage);
        }

        /// <summary>
        /// Checks in order: portals banned by world key, portals banned during a boss event, and
        /// items the player may not carry through. The first failure shows its message if asked and
        /// returns false.
        /// </summary>
        private static bool TravelAllowed(Player player, bool allowAllItems, bool showMessage)
        {
            if (player == null || ZoneSystem.instance == null) return false;
            if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals))
            {
                if (showMessage) player.Message(MessageHud.MessageType.Center, "$msg_blocked");
                return false;
            }
            if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBossPortals) && RandEventSystem.instance != null)
            {
                float timeout;
                // A boss event counts as running when the event system has one, or when the
                // active-bosses world key holds a positive timeout.
                bool eventRunning = RandEventSystem.instance.GetBossEvent() != null
                                    || (ZoneSystem.instance.GetGlobalKey(GlobalKeys.activeBosses, out timeout)
                                        && timeout > 0f);
                if (eventRunning)
                {
                    if (showMessage) player.Message(MessageHud.MessageType.Center, "$msg_blockedbyboss");
                    return false;
                }
            }
            if (!player.IsTeleportable(allowAllItems))
            {
                if (showMessage) player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
                return false;
            }
            return true;
        }

        public static bool PickerOpen => _open;

        /// <summary>
        /// Decides only what the UI offers. The server checks admin rights again in
        /// HandleOrderMove.
        /// </summary>
        private static bool CanEdit => ZNet.instance != null
            && (ZNet.instance.IsServer() || (SynchronizationManager.Instance != null && SynchronizationManager.Instance.PlayerIsAdmin));

        /// <summary>
        /// Read only while the picker is open. A client accepts lists only from the server. A host
        /// may get them from itself.
        /// </summary>
        private static void OnList(long sender, ZPackage package)
        {
            if (!_open || package == null || package.Size() > 256 * 1024 || ZRoutedRpc.instance == null) return;
            if (ZNet.instance != null && !ZNet.instance.IsServer() && sender != ServerPeerId()) return;
            ReadList(package);
        }

        /// <summary>
        /// An answer for a different source, or one arriving after the picker closed, is dropped.
        /// Distances are measured from the source portal or, for a rune, from where it was read.
        /// When the set matches what is shown, only the rows move. Otherwise list and pins are
        /// rebuilt. A read error shows the localized error status.
        /// </summary>
        private static void ReadList(ZPackage package)
        {
            try
            {
                var sourceId = package.ReadZDOID();
                if (!_open || sourceId != _sourceId) return;
                int count = package.ReadInt();
                if (count < 0 || count > ListLimit) return;
                var loaded = new List<Destination>(count);
                Vector3 from = _source != null ? _source.transform.position : _runeFrom;
                for (int i = 0; i < count; i++)
                {
                    var destination = new Destination
                    {
                        Id = package.ReadZDOID(),
                        Name = DisplayName(package.ReadString()),
                        Position = package.ReadVector3(),
                        Rotation = package.ReadQuaternion()
                    };
                    if (destination.Id == sourceId) continue;
                    destination.Distance = DistanceXZ(from, destination.Position);
                    loaded.Add(destination);
                }
                _listReceived = true;
                if (TryReorderRows(loaded)) return;
                Destinations.Clear();
                Destinations.AddRange(loaded);
                RefreshList();
                RefreshPins();
            }
            catch (Exception e)
            {
                Log.Warning("Could not read the portal list: " + e.Message);
                SetStatus(Loc.T("portal.error"));
            }
        }

        /// <summary>
        /// A host builds and reads the list at once. A client with no server shows the waiting
        /// status. Otherwise the request goes out and the next-request time is set, so AskAgain
        /// resends every half second until a list is read.
        /// </summary>
        private static void RequestList()
        {
            RegisterRpcs();
            if (!_open || (_sourceId == ZDOID.None && _rune == null) || ZRoutedRpc.instance == null) return;
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                var answer = BuildListPackage(_sourceId);
                answer.SetPos(0);
                ReadList(answer);
                return;
            }
            long server = ServerPeerId();
            if (server == 0)
            {
                SetStatus(Loc.T("portal.waiting"));
                return;
            }
            var package = new ZPackage();
            package.Write(_sourceId);
            _nextListRequest = Time.unscaledTime + AskAgainEvery;
            ZRoutedRpc.instance.InvokeRoutedRPC(server, ListRequestRpc, package);
        }

        /// <summary>
        /// Only for a portal-opened picker and a user who may edit. A host applies the move
        /// directly under its own UID, and a client sends it to the server.
        /// </summary>
        private static void RequestOrderMove(Destination destination, int direction)
        {
            if (!_open || destination == null || _sourceId == ZDOID.None || !CanEdit) return;
            RegisterRpcs();
            if (ZRoutedRpc.instance == null) return;
            var package = new ZPackage();
            package.Write(_sourceId);
            package.Write(destination.Id);
            package.Write(direction);
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                package.SetPos(0);
                HandleOrderMove(ZNet.GetUID(), package);
                return;
            }
            long server = ServerPeerId();
            if (server != 0) ZRoutedRpc.instance.InvokeRoutedRPC(server, OrderMoveRpc, package);
        }

        /// Asks the server to check this. The target is only looked up again on the server.
        private static void RequestTravel(Destination destination)
        {
            var player = Player.m_localPlayer;
            if (!_open || (_source == null && _rune == null) || destination == null || player == null) return;
            // A refused check clears the pending target, so AskAgain stops resending.
            if (_source != null ? !TravelAllowed(player, _source, true) : !RuneTravelAllowed(player, true))
            {
                _travelTarget = ZDOID.None;
                return;
            }
            // A rune does not ask the server here. The choice is stored as a journey, the picker
            // closes and the rune goes to TravelRune.Read. The request is sent only when
            // StartJourney runs.
            if (_rune != null)
            {
                var rune = _rune;
                _journeyRune = rune;
                _journeyTarget = destination.Id;
                ClosePicker(true);
                TravelRune.Read(player, rune);
                return;
            }
            RegisterRpcs();
            if (ZRoutedRpc.instance == null) return;
            var package = new ZPackage();
            package.Write(_sourceId);
            package.Write(destination.Id);
            // A host checks and travels within this call. A client shows the checking status and
            // marks the target pending so AskAgain can resend it.
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                package.SetPos(0);
                HandleTravelRequest(ZNet.GetUID(), package, true);
                return;
            }
            long server = ServerPeerId();
            if (server == 0) return;
            SetStatus(Loc.T("portal.checking"));
            _travelTarget = destination.Id;
            _nextTravelRequest = Time.unscaledTime + AskAgainEvery;
            ZRoutedRpc.instance.InvokeRoutedRPC(server, TravelRequestRpc, package);
        }

        /// <summary>
        /// Journey tries start at 6 and drop by one at each due resend. The first send plus six
        /// resends make seven requests about half a second apart before the error message and
        /// ForgetJourney. The list is asked for until it arrives. A pending travel is resent while
        /// its destination is still listed and dropped when it is not.
        /// </summary>
        private static void AskAgain(float now)
        {
            if (_journeyAsked && _journeyTarget != ZDOID.None && now >= _nextJourneyRequest)
            {
                _journeyTries -= 1;
                if (_journeyTries < 0)
                {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Loc.T("portal.error"));
                    ForgetJourney();
                }
                else SendJourney();
            }
            if (!_open) return;
            if (!_listReceived && now >= _nextListRequest) RequestList();
            if (_travelTarget != ZDOID.None && now >= _nextTravelRequest)
            {
                var destination = Destinations.Find(item => item.Id == _travelTarget);
                if (destination != null) RequestTravel(destination);
                else _travelTarget = ZDOID.None;
            }
        }

        /// <summary>
        /// Packages over 96 bytes are dropped. A client accepts travel answers only from the
        /// server.
        /// </summary>
        private static void OnTravel(long sender, ZPackage package)
        {
            if (package == null || package.Size() > 96 || ZRoutedRpc.instance == null) return;
            if (ZNet.instance != null && !ZNet.instance.IsServer() && sender != ServerPeerId()) return;
            HandleTravel(package);
        }

        /// <summary>
        /// Two answers are accepted. A rune answer needs a closed picker, a None source, the
        /// awaited target and a journey rune. A portal answer needs an open picker for the same
        /// source. The exit lies the exit distance ahead along the target's facing and one metre
        /// up: a target at (100,20,50) facing +z with distance 1 gives (100,21,51).
        /// </summary>
        private static void HandleTravel(ZPackage package)
        {
            try
            {
                var sourceId = package.ReadZDOID();
                var targetId = package.ReadZDOID();
                Vector3 position = package.ReadVector3();
                Quaternion rotation = package.ReadQuaternion();
                bool onRune = !_open && _journeyAsked && sourceId == ZDOID.None
                              && targetId == _journeyTarget && _journeyRune != null;
                if (!onRune)
                {
                    if (!_open || _source == null || sourceId != _sourceId || targetId == ZDOID.None) return;
                }
                var player = Player.m_localPlayer;
                var source = onRune ? null : _source;
                var through = onRune ? _journeyRune : null;
                if (onRune) ForgetJourney();
                if (player == null) return;
                /// The server's answer may arrive after this client's World Key state changes,
                /// so the same check is repeated before crossing.
                if (source != null ? !TravelAllowed(player, source, true) : !RuneTravelAllowed(player, true)) return;
                // The rune must still be in an inventory ExtraInventory.Holding finds for the
                // player. Otherwise the player is told it is gone and nothing moves.
                var holder = through != null ? ExtraInventory.Holding(player, through) : null;
                if (through != null && holder == null)
                {
                    player.Message(MessageHud.MessageType.Center, Loc.T("travelrune.gone"));
                    ClosePicker(true);
                    return;
                }
                float distance = source != null ? source.m_exitDistance : RuneExitDistance();
                Vector3 target = position + rotation * Vector3.forward * distance + Vector3.up;
                // The picker is closed before the move, so a failed move leaves it closed.
                ClosePicker(true);
                /// TameFollow.ThroughPortal moves the player and brings following tames along.
                if (TameFollow.ThroughPortal(player, target, rotation))
                {
                    _untilBlack = true;
                    _blackDeadline = Time.unscaledTime + BlackWaitAtMost;
                    // Two seconds without trigger reaction stop the arrival portal from reopening
                    // the picker under the player.
                    _triggerSuppressUntil = Time.unscaledTime + 2f;
                    if (Game.instance != null)
                        Game.instance.IncrementPlayerStat(PlayerStatType.Portals);
                    /// Only after the player and any followers have actually moved. A failed
                    /// move or a closed answer leaves a rune where it was, so no charge is
                    /// spent on a walk that never happened.
                    if (through != null) holder.RemoveItem(through, 1);
                }
            }
            catch (Exception e) { Log.Warning("Portal travel failed: " + e.Message); }
        }

        /// <summary>
        /// True while a journey target is chosen for this exact rune and StartJourney has not yet
        /// sent it.
        /// </summary>
        internal static bool JourneyWaitsFor(ItemDrop.ItemData rune)
        {
            return rune != null && _journeyRune == rune && _journeyTarget != ZDOID.None && !_journeyAsked;
        }

        /// <summary>
        /// Drops the journey. AskAgain stops resending because the asked flag is now false.
        /// </summary>
        internal static void ForgetJourney()
        {
            _journeyRune = null;
            _journeyTarget = ZDOID.None;
            _journeyAsked = false;
        }

        /// <summary>
        /// Allows six resends after the first send and sends at once. Without a stored rune and
        /// target it does nothing.
        /// </summary>
        internal static void StartJourney()
        {
            if (_journeyRune == null || _journeyTarget == ZDOID.None) return;
            _journeyAsked = true;
            _journeyTries = 6;
            SendJourney();
        }

        /// <summary>
        /// The source is written as None, which tells the server this is a rune journey and skips
        /// the place check. A host travels at once, and a client sets the next resend time.
        /// </summary>
        private static void SendJourney()
        {
            RegisterRpcs();
            if (ZRoutedRpc.instance == null) return;
            var package = new ZPackage();
            package.Write(ZDOID.None);
            package.Write(_journeyTarget);
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                package.SetPos(0);
                HandleTravelRequest(ZNet.GetUID(), package, true);
                return;
            }
            long server = ServerPeerId();
            if (server == 0) return;
            _nextJourneyRequest = Time.unscaledTime + AskAgainEvery;
            ZRoutedRpc.instance.InvokeRoutedRPC(server, TravelRequestRpc, package);
        }

        /// <summary>
        /// A portal whose ZDO is not ready shows a message and does not open. Otherwise leftover
        /// picker state is cleared, the source is recorded, the large map opens and is raised, then
        /// the panel, the source pin and the first list request follow, in that order, because
        /// BuildUi needs the large map root.
        /// </summary>
        private static void OpenPicker(TeleportWorld source, Player player)
        {
            if (source == null || player == null || Minimap.instance == null || _open) return;
            RegisterRpcs();
            var netView = source.GetComponent<ZNetView>();
            var zdo = netView != null ? netView.GetZDO() : null;
            if (zdo == null)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("portal.notready"));
                return;
            }
            ClosePicker(false);
            _source = source;
            _sourceId = zdo.m_uid;
            _sourceName = DisplayName(zdo.GetString(ZDOVars.s_tag, ""));
            _open = true;
            _listReceived = false;
            _travelTarget = ZDOID.None;
            Destinations.Clear();
            /// Vanilla refuses to enter a large map while m_noMap is true, which it is while
            /// the folding screen is open. Clear it only for this explicit map-only request.
            bool wasNoMap = Game.m_noMap;
            Game.m_noMap = false;
            Minimap.instance.SetMapMode(Minimap.MapMode.Large);
            Game.m_noMap = wasNoMap;
            SetMapOnTop(true);
            BuildUi();
            RefreshPins();
            SetStatus(Loc.T("portal.loading"));
            RequestList();
        }

        /// The same picker for a rune, which spends itself rather than standing anywhere.
        internal static void OpenPickerForRune(Player player, ItemDrop.ItemData rune)
        {
            if (player == null || rune == null || Minimap.instance == null || _open) return;
            RegisterRpcs();
            ClosePicker(false);
            ForgetJourney();
            /// The bags panel is open whenever a rune is being read, and gone by the time
            /// a destination is chosen. Close it now.
            if (InventoryGui.instance != null && InventoryGui.IsVisible())
                InventoryGui.instance.Hide();
            _source = null;
            _sourceId = ZDOID.None;
            _rune = rune;
            _runeFrom = player.transform.position;
            // The panel's "from" line shows the rune's item name, localized when localization is
            // loaded.
            _sourceName = Localization.instance != null
                ? Localization.instance.Localize(rune.m_shared.m_name) : rune.m_shared.m_name;
            _open = true;
            _listReceived = false;
            _travelTarget = ZDOID.None;
            Destinations.Clear();
            bool wasNoMap = Game.m_noMap;
            Game.m_noMap = false;
            Minimap.instance.SetMapMode(Minimap.MapMode.Large);
            Game.m_noMap = wasNoMap;
            SetMapOnTop(true);
            BuildUi();
            RefreshPins();
            SetStatus(Loc.T("portal.loading"));
            RequestList();
        }

        /// How far ahead of the destination a rune's traveller arrives: a wooden portal's
        /// m_exitDistance, read once.
        private static float RuneExitDistance()
        {
            if (_runeExit >= 0f) return _runeExit;
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("portal_wood") : null;
            var door = prefab != null ? prefab.GetComponentInChildren<TeleportWorld>(true) : null;
            _runeExit = door != null ? door.m_exitDistance : 1f;
            return _runeExit;
        }

        /// <summary>
        /// Safe to call when nothing is open. Pins are removed before their records are cleared,
        /// the panel is destroyed and the map canvas is put back. The map drops to small only if
        /// the picker was open, the caller asked and the map is large. A pending rune journey is
        /// kept.
        /// </summary>
        internal static void ClosePicker(bool closeMap)
        {
            bool wasOpen = _open;
            _rune = null;
            ClearPins();
            _open = false;
            _editMode = false;
            _listReceived = false;
            _travelTarget = ZDOID.None;
            _source = null;
            _sourceId = ZDOID.None;
            _sourceName = "";
            Destinations.Clear();
            _listContent = null;
            Rows.Clear();
            _statusText = null;
            _editButtonText = null;
            if (_panel != null) UnityEngine.Object.Destroy(_panel);
            _panel = null;
            SetMapOnTop(false);
            if (closeMap && wasOpen && Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large)
                Minimap.instance.SetMapMode(Minimap.MapMode.Small);
        }

        /// Raises the world map above the picker, if it was built, and hands it the mouse.
        /// Restores whatever the game had turned on in the first place.
        private static void SetMapOnTop(bool onTop)
        {
            if (_mapCanvas == null)
            {
                var root = onTop && Minimap.instance != null ? Minimap.instance.m_largeRoot : null;
                if (root == null) return;
                _mapCanvas = root.GetComponent<Canvas>();
                _mapCanvasAdded = _mapCanvas == null;
                if (_mapCanvasAdded) _mapCanvas = root.AddComponent<Canvas>();
                _mapCanvasOverride = _mapCanvas.overrideSorting;
                _mapCanvasOrder = _mapCanvas.sortingOrder;
                if (root.GetComponent<GraphicRaycaster>() == null) root.AddComponent<GraphicRaycaster>();
            }
            if (onTop)
            {
                _mapCanvas.overrideSorting = true;
                _mapCanvas.sortingOrder = MapSortingOrder;
            }
            else
            {
                _mapCanvas.overrideSorting = _mapCanvasAdded ? false : _mapCanvasOverride;
                _mapCanvas.sortingOrder = _mapCanvasOrder;
            }
        }

        /// <summary>
        /// Layer 5 is Unity's UI layer. Anchors and pivot sit at the top left, so y counts down
        /// from the panel's top edge.
        /// </summary>
        private static void Position(GameObject go, float x, float y, float width, float height)
        {
            go.layer = 5;
            var rt = go.GetComponent<RectTransform>();
            var topLeft = new Vector2(0f, 1f);
            rt.anchorMax = topLeft;
            rt.anchorMin = topLeft;
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(width, height);
        }

        /// <summary>
        /// Creates a word-wrapped label at the given top-left offset and size, with the requested
        /// alignment.
        /// </summary>
        private static TMP_Text PanelText(Transform parent, float x, float y, float width, float height, string text, int size, TextAnchor align, bool body = true)
        {
            var label = CaltabexUi.Label(text, parent, size, false, CaltabexUi.ControlText, body);
            Position(label.gameObject, x, y, width, height);
            label.alignment = CaltabexUi.Align(align);
            label.enableWordWrapping = true;
            return label;
        }

        /// Valheim's ControlResources buttons each carry their own click sound and the
        /// picker adds another. A small one reads as a double tick; keep a single sound.
        private static void SingleButtonSound(GameObject go)
        {
            if (go == null) return;
            var sounds = go.GetComponents<ButtonSfx>();
            for (int i = 1; i < sounds.Length; i++)
                UnityEngine.Object.Destroy(sounds[i]);
        }

        /// <summary>
        /// The 400 × 700 panel hangs 18 px from the map's left edge. The title sits at y 18, the
        /// "from" line at 64, and the status (190 wide) at 98 beside a 154 px button. The list
        /// scrolls from 138 to 626 and the hint sits at 638. The edit button (editors, portal
        /// source) and the close button (rune) share a place, but only one is ever built.
        /// </summary>
        private static void BuildUi()
        {
            if (!_open || Minimap.instance == null || Minimap.instance.m_largeRoot == null) return;
            if (_panel != null) UnityEngine.Object.Destroy(_panel);
            _panel = CaltabexUi.Window(Minimap.instance.m_largeRoot.transform, 400f, 700f, false,
                new Vector2(0f, 0.5f), Vector2.zero);
            _panel.name = "BV_PortalPicker";
            var prt = _panel.GetComponent<RectTransform>();
            var left = new Vector2(0f, 0.5f);
            prt.anchorMax = left;
            prt.anchorMin = left;
            prt.pivot = new Vector2(0f, 0.5f);
            prt.anchoredPosition = new Vector2(18f, 0f);
            prt.sizeDelta = new Vector2(400f, 700f);
            _panel.transform.SetAsLastSibling();
            var title = PanelText(_panel.transform, 22f, 18f, 356f, 42f, Loc.T("portal.title"), 28, TextAnchor.MiddleLeft, false);
            title.color = CaltabexUi.Accent;
            CaltabexUi.TitleLook(title);
            var from = PanelText(_panel.transform, 22f, 64f, 356f, 30f, "", 16, TextAnchor.MiddleLeft);
            _statusText = PanelText(_panel.transform, 22f, 98f, 190f, 30f, "", 14, TextAnchor.MiddleLeft);
            from.text = Loc.T("portal.from") + _sourceName;
            if (CanEdit && _source != null)
            {
                var editButton = CaltabexUi.Button(string.Empty, _panel.transform, 154f, 32f).gameObject;
                Position(editButton, 224f, 96f, 154f, 32f);
                SingleButtonSound(editButton);
                editButton.GetComponent<Button>().onClick.AddListener(ToggleEditMode);
                _editButtonText = editButton.GetComponentInChildren<TMP_Text>();
                UpdateEditButton();
            }
            if (_rune != null)
            {
                var close = CaltabexUi.Button(Loc.T("btn.close"), _panel.transform, 154f, 32f).gameObject;
                Position(close, 224f, 96f, 154f, 32f);
                SingleButtonSound(close);
                close.GetComponent<Button>().onClick.AddListener(delegate { ClosePicker(true); });
            }
            var scrollGo = DefaultControls.CreateScrollView(GUIManager.Instance.ValheimControlResources);
            scrollGo.transform.SetParent(_panel.transform, false);
            Position(scrollGo, 20f, 138f, 360f, 488f);
            var scroll = scrollGo.GetComponent<ScrollRect>();
            CaltabexUi.ScrollLook(scroll);
            ScrollSpeed.Apply(scroll);
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            _listContent = scroll.content;
            _listContent.anchorMin = new Vector2(0f, 1f);
            _listContent.anchorMax = new Vector2(1f, 1f);
            _listContent.pivot = new Vector2(0.5f, 1f);
            _listContent.anchoredPosition = Vector2.zero;
            _listContent.sizeDelta = Vector2.zero;
            // Rows fill the width and take their height from their own layout element. The size
            // fitter grows the content to the rows' height so the scroll view can scroll.
            var layout = _listContent.gameObject.GetComponent<VerticalLayoutGroup>()
                         ?? _listContent.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(4, 8, 4, 4);
            layout.spacing = 5f;
            layout.childAlignment = TextAnchor.UpperCenter;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            var fitter = _listContent.gameObject.GetComponent<ContentSizeFitter>()
                         ?? _listContent.gameObject.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            PanelText(_panel.transform, 22f, 638f, 356f, 42f, Loc.T("portal.hint"), 14, TextAnchor.MiddleCenter);
            /// Scales the panel to the plane it is drawn on, so the sizes above are what appear.
            ScreenFit.Apply(_panel, 400f, 700f);
        }

        /// <summary>
        /// Children are destroyed from the end. Unity's Destroy finishes later in the frame, so old
        /// rows may still count as children until then.
        /// </summary>
        private static void ClearRows()
        {
            Rows.Clear();
            if (_listContent == null) return;
            for (int i = _listContent.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(_listContent.GetChild(i).gameObject);
        }

        /// <summary>
        /// Applies only when the answer holds the same destinations, with unchanged names and
        /// positions, and a row for each. The existing row objects are then put in the new order
        /// and their arrows re-enabled for the new ends. Returning false makes ReadList rebuild
        /// everything.
        /// </summary>
        private static bool TryReorderRows(List<Destination> incoming)
        {
            if (_listContent == null || incoming.Count == 0) return false;
            if (incoming.Count != Destinations.Count || Rows.Count != incoming.Count) return false;
            var current = new Dictionary<ZDOID, Destination>(Destinations.Count);
            foreach (var destination in Destinations) current[destination.Id] = destination;
            foreach (var destination in incoming)
            {
                Destination old;
                if (!current.TryGetValue(destination.Id, out old)
                    || old.Name != destination.Name || old.Position != destination.Position
                    || !Rows.ContainsKey(destination.Id)) return false;
            }
            Destinations.Clear();
            foreach (var destination in incoming) Destinations.Add(current[destination.Id]);
            for (int i = 0; i < Destinations.Count; i++)
            {
                var row = Rows[Destinations[i].Id];
                row.Root.transform.SetSiblingIndex(i);
                if (row.Up != null) row.Up.interactable = i > 0;
                if (row.Down != null) row.Down.interactable = i < Destinations.Count - 1;
            }
            LayoutRebuilder.MarkLayoutForRebuild(_listContent);
            return true;
        }

        /// <summary>
        /// Below 1000 m whole metres are shown, above it kilometres with one decimal, both in the
        /// current culture: 950.4 gives "950 m" and 1234 gives "1.2 km".
        /// </summary>
        private static string DistanceText(float metres)
        {
            return metres < 1000f
                ? metres.ToString("0") + " m"
                : (metres / 1000f).ToString("0.0") + " km";
        }

        private static void SetStatus(string text)
        {
            if (_statusText != null) _statusText.text = text ?? "";
        }

        /// <summary>
        /// Edit mode can only be turned on by a user who may edit. Either way the rows are rebuilt
        /// so the arrows appear or disappear.
        /// </summary>
        private static void ToggleEditMode()
        {
            _editMode = !_editMode && CanEdit;
            UpdateEditButton();
            RefreshList();
        }

        private static void UpdateEditButton()
        {
            if (_editButtonText == null) return;
            _editButtonText.text = Loc.T(_editMode ? "portal.done" : "portal.edit");
        }

        /// <summary>
        /// Destroys and rebuilds every row. Each row's click handlers capture that iteration's
        /// destination. Arrow buttons appear only in edit mode and are disabled at the top and
        /// bottom ends. The layout is rebuilt at once so the content height is right in the same
        /// frame.
        /// </summary>
        private static void RefreshList()
        {
            if (!_open || _listContent == null) return;
            ClearRows();
            if (Destinations.Count == 0)
            {
                SetStatus(Loc.T("portal.none"));
                return;
            }
            SetStatus(Loc.T("portal.count") + Destinations.Count);
            bool edit = _editMode && CanEdit;
            for (int i = 0; i < Destinations.Count; i++)
            {
                var captured = Destinations[i];
                var row = new GameObject("PortalRow", typeof(RectTransform));
                row.transform.SetParent(_listContent, false);
                var group = row.AddComponent<HorizontalLayoutGroup>();
                group.spacing = 4f;
                group.childControlWidth = true;
                group.childControlHeight = true;
                group.childForceExpandWidth = false;
                group.childForceExpandHeight = true;
                var rowElement = row.AddComponent<LayoutElement>();
                rowElement.preferredHeight = 42f;
                rowElement.minHeight = 42f;
                var button = CaltabexUi.Button(captured.Name + "   ·   " + DistanceText(captured.Distance), row.transform, 322f, 42f).gameObject;
                SingleButtonSound(button);
                var destinationButton = button.GetComponent<Button>();
                destinationButton.onClick.AddListener(delegate
                {
                    RequestTravel(captured);
                });
                destinationButton.navigation = new Navigation { mode = Navigation.Mode.Automatic };
                var destinationElement = button.GetComponent<LayoutElement>() ?? button.AddComponent<LayoutElement>();
                destinationElement.minWidth = 0f;
                destinationElement.flexibleWidth = 1f;
                var text = button.GetComponentInChildren<TMP_Text>();
                if (text != null)
                {
                    text.alignment = TextAlignmentOptions.Left;
                    var rt = text.GetComponent<RectTransform>();
                    rt.offsetMin = new Vector2(12f, rt.offsetMin.y);
                    rt.offsetMax = new Vector2(-8f, rt.offsetMax.y);
                }
                var produced = new Row { Root = row };
                Rows[captured.Id] = produced;
                if (!edit) continue;
                produced.Up = OrderButton(row.transform, "↑", i > 0, delegate { RequestOrderMove(captured, -1); });
                produced.Down = OrderButton(row.transform, "↓", i < Destinations.Count - 1, delegate { RequestOrderMove(captured, 1); });
            }
            LayoutRebuilder.ForceRebuildLayoutImmediate(_listContent);
        }

        /// <summary>
        /// When CaltabexUi.On, the arrow is drawn by ArrowMark instead of a text glyph. The button
        /// keeps a fixed 34 px width in the row.
        /// </summary>
        private static Button OrderButton(Transform row, string arrow, bool enabled, UnityEngine.Events.UnityAction move)
        {
            var go = CaltabexUi.Button(CaltabexUi.On ? string.Empty : arrow, row, 34f, 42f).gameObject;
            if (CaltabexUi.On) CaltabexUi.ArrowMark(go.transform, arrow == "↑");
            SingleButtonSound(go);
            var button = go.GetComponent<Button>();
            button.onClick.AddListener(move);
            button.interactable = enabled;
            button.navigation = new Navigation { mode = Navigation.Mode.Automatic };
            var element = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
            element.minWidth = 34f;
            element.preferredWidth = 34f;
            element.flexibleWidth = 0f;
            return button;
        }

        /// <summary>
        /// Removes the picker's pins from the current minimap and forgets them. Marker pins are
        /// handled separately.
        /// </summary>
        private static void ClearPins()
        {
            var map = Minimap.instance;
            if (map != null)
            {
                foreach (var pin in MapPins.Keys)
                    if (pin != null) map.RemovePin(pin);
                if (_sourcePin != null) map.RemovePin(_sourcePin);
            }
            MapPins.Clear();
            PinNames.Clear();
            _sourcePin = null;
        }

        /// <summary>
        /// Returns the sprite the map uses for Icon4, or null when it has none.
        /// </summary>
        internal static Sprite PinSprite(Minimap map)
        {
            if (map.m_icons == null) return null;
            foreach (var icon in map.m_icons)
                if (icon.m_name == Minimap.PinType.Icon4) return icon.m_icon;
            return null;
        }

        /// <summary>
        /// With a sprite, the pin is added as type None and given that sprite directly. Without one
        /// it falls back to the Icon4 type.
        /// </summary>
        internal static Minimap.PinData AddPin(Minimap map, Sprite icon, Vector3 position, string name)
        {
            var pin = map.AddPin(position,
                icon != null ? Minimap.PinType.None : Minimap.PinType.Icon4,
                name, false, false, 0L, default(Splatform.PlatformUserID));
            if (pin != null && icon != null) pin.m_icon = icon;
            return pin;
        }

        /// <summary>
        /// Rebuilds the picker's pins: the source pin, which exists only for a portal, then one pin
        /// per destination, each linked to its destination for clicks.
        /// </summary>
        private static void RefreshPins()
        {
            if (!_open || Minimap.instance == null) return;
            ClearPins();
            var map = Minimap.instance;
            var sprite = PinSprite(map);
            if (_source != null)
                _sourcePin = AddPin(map, sprite, _source.transform.position, _sourceName);
            foreach (var destination in Destinations)
            {
                var pin = AddPin(map, sprite, destination.Position, destination.Name);
                if (pin != null) MapPins[pin] = destination;
            }
        }

        /// <summary>
        /// A click counts on the pin icon or on its name label.
        /// </summary>
        private static bool PinHit(Minimap.PinData pin, Vector2 pointer)
        {
            if (pin == null) return false;
            if (pin.m_uiElement != null && RectTransformUtility.RectangleContainsScreenPoint(pin.m_uiElement, pointer))
                return true;
            var name = pin.m_NamePinData;
            return name != null && name.PinNameRectTransform != null
                && RectTransformUtility.RectangleContainsScreenPoint(name.PinNameRectTransform, pointer);
        }

        private static bool PointerOverPanel()
        {
            if (!_open || _panel == null) return false;
            var rect = _panel.transform as RectTransform;
            return rect != null && RectTransformUtility.RectangleContainsScreenPoint(rect, (Vector2)ZInput.pointerPosition);
        }

        /// <summary>
        /// A click on the source pin is swallowed without effect. A click on a destination pin
        /// requests travel there. Any other click returns false and goes to the vanilla handler.
        /// </summary>
        private static bool HandleMapClick()
        {
            if (!_open) return false;
            var pointer = (Vector2)ZInput.pointerPosition;
            if (PinHit(_sourcePin, pointer)) return true;
            foreach (var entry in MapPins)
            {
                if (!PinHit(entry.Key, pointer)) continue;
                RequestTravel(entry.Value);
                return true;
            }
            return false;
        }

        /// <summary>
        /// forceName switches a hidden label on. The label's text graphic is found once and cached
        /// in the dictionary passed in. Size is applied to both axes only when it differs.
        /// </summary>
        internal static void StylePin(Minimap.PinData pin, float size, Color color, bool forceName, Dictionary<Minimap.PinData, Graphic> names)
        {
            if (pin == null) return;
            var name = pin.m_NamePinData;
            if (name != null && name.PinNameGameObject != null)
            {
                if (forceName && !name.PinNameGameObject.activeSelf)
                    name.PinNameGameObject.SetActive(true);
                Graphic text;
                if (!names.TryGetValue(pin, out text) || text == null)
                    names[pin] = text = PinNameText(name.PinNameGameObject);
                if (text != null && text.color != color) text.color = color;
            }
            /// Compared before writing, because writing rebuilds the layout whether or not
            /// anything differs and this runs for every pin, every frame.
            var ui = pin.m_uiElement;
            if (ui != null)
            {
                var rect = ui.rect;
                if (!Mathf.Approximately(rect.width, size) || !Mathf.Approximately(rect.height, size))
                {
                    ui.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size);
                    ui.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size);
                }
            }
            if (pin.m_iconElement != null && pin.m_iconElement.color != color)
                pin.m_iconElement.color = color;
        }

        /// <summary>
        /// Picker pins use the large pin size, scaled by 0.85 for the source and 0.7 for
        /// destinations. Markers are styled afterwards, whether or not the picker is open.
        /// </summary>
        private static void StylePins()
        {
            var map = Minimap.instance;
            if (map == null) return;
            if (_open)
            {
                float size = map.m_pinSizeLarge;
                StylePin(_sourcePin, size * SourcePinScale, SourcePinColor, true, PinNames);
                foreach (var pin in MapPins.Keys)
                    StylePin(pin, size * PinScale, PinColor, true, PinNames);
            }
            StyleMarkers(map);
        }

        /// <summary>
        /// Returns the first child graphic, including inactive ones, whose type name contains
        /// "Text". That covers both Unity Text and TextMeshPro labels.
        /// </summary>
        private static Graphic PinNameText(GameObject root)
        {
            foreach (var graphic in root.GetComponentsInChildren<Graphic>(true))
                if (graphic.GetType().Name.IndexOf("Text", StringComparison.Ordinal) >= 0)
                    return graphic;
            return null;
        }

        /// <summary>
        /// One destination as the client shows it. Distance is filled in by ReadList, not sent.
        /// </summary>
        private sealed class Destination
        {
            internal ZDOID Id;
            internal string Name;
            internal Vector3 Position;
            internal Quaternion Rotation;
            internal float Distance;
        }

        /// <summary>
        /// A list row and its arrow buttons. The arrows are null when the row was built outside
        /// edit mode.
        /// </summary>
        private sealed class Row
        {
            internal GameObject Root;
            internal Button Up;
            internal Button Down;
        }

        private struct MarkerEntry
        {
            public ZDOID Id;
            public string Name;
            public Vector3 Position;
        }

        /// Holds the teleport timer back until the loading screen is black, for at most
        /// BlackWaitAtMost seconds.
        [HarmonyPatch(typeof(Player), "UpdateTeleport")]
        private static class BlackFirstPatch
        {
            private static void Prefix(Player __instance)
            {
                // Only the local player's teleport is held. Holding stops once the teleport ends,
                // the loading screen is missing or fully black, or the deadline passes.
                if (!_untilBlack || __instance != Player.m_localPlayer) return;
                if (!__instance.IsTeleporting()) { _untilBlack = false; return; }
                var loading = Hud.instance != null ? Hud.instance.m_loadingScreen : null;
                if (loading == null || loading.alpha >= 0.99f || Time.unscaledTime > _blackDeadline)
                {
                    _untilBlack = false;
                    return;
                }
                /// The uncovered wait is spent during the part that still renders, so two
                /// seconds keep their place and nothing needed for the exit is skipped
                /// before the viewpoint reaches it.
                if (TeleportTimer(__instance) > 1.9f) TeleportTimer(__instance) = 1.9f;
            }
        }

        /// A shared portal's own door opens the list instead of taking its exit.
        [HarmonyPatch(typeof(TeleportWorldTrigger), "OnTriggerEnter")]
        private static class TriggerPatch
        {
            /// <summary>
            /// Returning false skips the vanilla door. Other colliders and other players go to
            /// vanilla. The local player gets nothing while arrival suppression runs, while
            /// teleporting or while the picker is open. A refused travel check shows its message,
            /// and otherwise the picker opens.
            /// </summary>
            private static bool Prefix(TeleportWorldTrigger __instance, Collider colliderIn)
            {
                if (!PickerEnabled || colliderIn == null) return true;
                var player = colliderIn.GetComponent<Player>();
                if (player == null || player != Player.m_localPlayer) return true;
                if (Time.unscaledTime < _triggerSuppressUntil || player.IsTeleporting()) return false;
                if (_open) return false;
                var world = __instance.GetComponentInParent<TeleportWorld>();
                if (world == null) return true;
                if (!TravelAllowed(player, world, true)) return false;
                OpenPicker(world, player);
                return false;
            }
        }

        /// Every portal counts as connected while the picker is on.
        [HarmonyPatch(typeof(TeleportWorld), "HaveTarget")]
        private static class HaveTargetPatch
        {
            /// <summary>
            /// Forces true without running vanilla while the picker is on.
            /// </summary>
            private static bool Prefix(ref bool __result)
            {
                if (!PickerEnabled) return true;
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(TeleportWorld), "TargetFound")]
        private static class TargetFoundPatch
        {
            /// <summary>
            /// Forces true without running vanilla while the picker is on.
            /// </summary>
            private static bool Prefix(ref bool __result)
            {
                if (!PickerEnabled) return true;
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(PlayerController), "TakeInput")]
        private static class BlockPlayerInputPatch
        {
            /// <summary>
            /// While the picker is open, the player controller's input is turned off, so keys used
            /// in the list do not move the character.
            /// </summary>
            private static void Postfix(ref bool __result)
            {
                if (__result && _open) __result = false;
            }
        }

        [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
        private static class MapClickPatch
        {
            /// <summary>
            /// Skips vanilla's left-click handling whenever HandleMapClick used the click.
            /// </summary>
            private static bool Prefix()
            {
                return !HandleMapClick();
            }
        }

        [HarmonyPatch(typeof(Minimap), "UpdateMap")]
        private static class ListScrollPatch
        {
            /// <summary>
            /// Over the panel, the map gets no input, so scrolling the list does not also zoom or
            /// drag the map.
            /// </summary>
            private static void Prefix(ref bool takeInput)
            {
                if (takeInput && PointerOverPanel())
                    takeInput = false;
            }
        }

        [HarmonyPatch(typeof(Minimap), "UpdatePins")]
        private static class PinStylePatch
        {
            /// <summary>
            /// Runs after the game positions pins, so the sizes and colours set here are not
            /// overwritten in the same frame.
            /// </summary>
            private static void Postfix()
            {
                StylePins();
            }
        }

        [HarmonyPatch(typeof(Minimap), "SetMapMode")]
        private static class MapModePatch
        {
            /// <summary>
            /// Leaving the large map by any means closes the picker. false is passed so ClosePicker
            /// does not change the mode again from inside SetMapMode.
            /// </summary>
            private static void Postfix(Minimap.MapMode mode)
            {
                if (_open && mode != Minimap.MapMode.Large)
                    ClosePicker(false);
            }
        }
    }
}
