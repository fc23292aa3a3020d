// Stand-in for Unity's value types and maths (UnityEngine): vectors, quaternions, colours, rects.
namespace UnityEngine
{
    public struct Vector2 { }
    public struct Vector3 { }
    public struct Vector4 { }
    public struct Vector3Int { }
    public struct Quaternion { }
    public struct Matrix4x4 { }
    public struct Color { }
    public struct Rect { }
    public struct Bounds { }
    public struct BoneWeight { }
    public static class Mathf { }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
}
