// Stand-in for the game's its network objects (ZDO, ZNetView, routed RPCs, packages), input, world and localisation (global namespace).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour { }
public class ZNetScene : MonoBehaviour { }
public class Game : MonoBehaviour { public void Logout() { } }
public class ZoneSystem : MonoBehaviour { public void GetGlobalKey() { } }
public class Localization { }
public class ZDO { }
public struct ZDOID { }
public class ZPackage { }
public class ZRoutedRpc { }
public class ZNetPeer { }
public class ZInput { public void GetButtonDown() { } public void GetButtonUp() { } public void GetKeyDown() { } }
public enum GlobalKeys { NoPortals, NoBossPortals, TeleportAll }
