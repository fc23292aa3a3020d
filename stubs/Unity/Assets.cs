// Stand-in for Unity's assets and engine components (UnityEngine): meshes, materials, textures,
// sprites, renderers, cameras, lights, animators, audio, particles, colliders. They hold data only.
namespace UnityEngine
{
    public class Mesh : Object { }
    public class Material : Object { }
    public class Shader : Object { }
    public class Texture : Object { }
    public class Texture2D : Texture { }
    public class RenderTexture : Texture { }
    public class Sprite : Object { }
    public class AudioClip : Object { }
    public class Renderer : Component { }
    public class SkinnedMeshRenderer : Renderer { }
    public class Collider : Component { }
    public class Camera : Behaviour { }
    public class Light : Behaviour { }
    public class Animator : Behaviour { }
    public class AudioSource : Behaviour { }
    public class ParticleSystem : Component { }
}
