using TortaTra.Backpacks;
using TortaTra.Core;
using TortaTra.Drawers;
using UnityEngine;

namespace TortaTra.Portals
{
    // The ground travel rune's own model, read once from PortalRune.fbx and laid
    // on its back.
    //
    // Exposed:
    //   GroundMesh - the rune lying on its back
    //   Materials  - the model's materials
    //   Crystal    - the crystal's point within it, moved with the mesh
    //
    // Materials: on the game's own Standard shader (metallic off, glossiness 0.2).
    // Where that shader is absent, the backpack model's borrowed shader stands in
    // for it without its metal.
    internal static class TravelRuneModel
    {
        private static bool _tried;
        private static Mesh _ground;
        private static Material[] _materials;
        private static Vector3 _crystal;

        public static Mesh GroundMesh { get { Load(); return _ground; } }
        public static Material[] Materials { get { Load(); return _materials; } }
        public static Vector3 Crystal { get { Load(); return _crystal; } }

        private static void Load()
        {
            // Only one attempt is made: after a failed read the getters keep returning null or the
            // default point, and nothing reads the file again.
            if (_tried) return;
            _tried = true;

            FbxReader.Result fbx = FbxReader.LoadAsUnity("PortalRune.fbx");
            // When nothing can be read, _ground and _materials stay null, and callers of
            // GroundMesh and Materials must be ready for that.
            if (fbx == null) { Log.Warning("No readable PortalRune.fbx in the mod; travel runes look like torches."); return; }
            Mesh upright = fbx.Mesh;

            // The crystal: centred, a sixth of the model's height below its top.
            Bounds b = upright.bounds;
            // For a model 1.2 high with its top at 1.2, the crystal rests at y = 1.2 - 0.2 = 1.0,
            // in the centre of x and z.
            Vector3 rest = new Vector3(b.center.x, b.max.y - b.size.y / 6f, b.center.z);

            _ground = Lying(upright, rest, out _crystal);

            Shader standard = Shader.Find("Standard");
            // A shader that Find returns may still be unsupported on this graphics device, so both
            // checks are made before the Standard path is taken.
            if (standard != null && standard.isSupported)
            {
                _materials = DrawerModel.SkinsFor(null, fbx);
                foreach (Material m in _materials)
                {
                    if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
                    if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", .2f);
                }
                Log.Info("Travel rune material: own, on the Standard shader.");
            }
            else
            {
                _materials = DrawerModel.SkinsFor(BackpackModel.Borrowed(), fbx);
                foreach (Material m in _materials) BackpackModel.NoShieldMetal(m);
                Log.Info("Travel rune material: no Standard shader in the game; the shield's is used, without its metal.");
            }
            foreach (Material m in _materials) BackpackModel.Describe(m);
        }

        // A copy of the mesh turned a quarter about Z, centred and set down on
        // the ground; the given point is moved along with it.
        private static Mesh Lying(Mesh upright, Vector3 point, out Vector3 movedPoint)
        {
            // The model is copied, so the mesh read from the file stays upright and is never
            // changed.
            Mesh lying = Object.Instantiate(upright);
            lying.name = "BV_TravelRuneGroundMesh";
            lying.colors = null;

            Quaternion turn = Quaternion.Euler(0f, 0f, -90f);
            Vector3[] vertices = lying.vertices;
            for (int i = 0; i < vertices.Length; i++) vertices[i] = turn * vertices[i];
            Vector3[] normals = lying.normals;
            for (int i = 0; i < normals.Length; i++) normals[i] = turn * normals[i];
            Vector4[] tangents = lying.tangents;
            for (int i = 0; i < tangents.Length; i++)
            {
                Vector3 t = turn * new Vector3(tangents[i].x, tangents[i].y, tangents[i].z);
                tangents[i] = new Vector4(t.x, t.y, t.z, tangents[i].w);
            }

            lying.vertices = vertices;
            // Normals and tangents are written back only when there is one per vertex; a mesh
            // without them keeps its empty arrays.
            if (normals.Length == vertices.Length) lying.normals = normals;
            if (tangents.Length == vertices.Length) lying.tangents = tangents;
            lying.RecalculateBounds();

            Bounds b = lying.bounds;
            // Moving by the negated centre x and z and the negated lowest y puts the mesh's
            // footprint around the origin with its underside at y = 0.
            Vector3 onBoard = new Vector3(-b.center.x, -b.min.y, -b.center.z);

            for (int i = 0; i < vertices.Length; i++) vertices[i] = vertices[i] + onBoard;
            lying.vertices = vertices;
            lying.RecalculateBounds();

            // The point gets the same turn and then the same shift as the vertices, so it stays on
            // the same spot of the model.
            movedPoint = turn * point + onBoard;
            return lying;
        }
    }
}
