// Stand-in for the Unity engine's object model (UnityEngine): objects, game objects, components,
// transforms and the MonoBehaviour frame loop. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object { }
    public class GameObject : Object { }
    public class Component : Object { }
    public class Transform : Component, IEnumerable { public IEnumerator GetEnumerator() { yield break; } }
    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }
    public class ScriptableObject : Object { }
}
