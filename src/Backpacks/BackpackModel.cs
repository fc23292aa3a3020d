/*
 * Loads the backpack's model file once, lazily, the first time any of WornMesh, GroundMesh or
 * Materials is read, since each getter calls Load first. Load reads the model, keeps its mesh as
 * the worn mesh, and makes a moved copy for the ground. It then builds the materials, either on
 * the Standard shader with metal and gloss at zero, or on the wooden shield's borrowed material
 * with its metal switched off. Every material is then logged by Describe.
 */
using TortaTra.Drawers;
using UnityEngine;

namespace TortaTra.Backpacks
{
    /// <summary>
    /// The backpack's own mesh and materials, read from its model file once.
    /// </summary>
    internal static class BackpackModel
    {
        public static Mesh WornMesh
        {
            get { Load(); return _mesh; }
        }

        // The same mesh, centred and standing on its bottom, for a backpack on the ground.
        public static Mesh GroundMesh
        {
            get { Load(); return _ground; }
        }

        /// <summary>
        /// Set before anything is read, so a missing or unreadable model is tried only once; after
        /// that failure every getter returns null.
        /// </summary>
        private static bool _tried;
        private static Mesh _mesh;
        private static Mesh _ground;
        private static Material[] _materials;

        // On the Standard shader when the game has it, otherwise on the wooden shield's
        // material without its metal.
        public static Material[] Materials
        {
            get { Load(); return _materials; }
        }

        private static void Load()
        {
            if (_tried) { return; }
            _tried = true;

            FbxReader.Result result = FbxReader.LoadAsUnity(Backpacks.BackpackItem.ModelFile);
            if (result == null)
            {
                Core.Log.Warning("No readable " + Backpacks.BackpackItem.ModelFile + " in the mod; backpacks are not drawn.");
                return;
            }

            _mesh = result.Mesh;
            _mesh.name = "BV_BackpackMesh";
            // The ground mesh is a copy made from the worn mesh, so the worn mesh keeps its own
            // position.
            _ground = OnTheGround(_mesh);

            // Checking isSupported as well as null means a Standard shader that exists but cannot
            // run here also takes the shield branch.
            Shader standard = Shader.Find("Standard");
            if (standard != null && standard.isSupported)
            {
                _materials = Drawers.DrawerModel.SkinsFor(null, result);

                // No metal and no gloss.
                foreach (Material material in _materials)
                {
                    if (material.HasProperty("_Metallic")) { material.SetFloat("_Metallic", 0f); }
                    if (material.HasProperty("_Glossiness")) { material.SetFloat("_Glossiness", 0f); }
                }
                Core.Log.Info("Backpack material: own, on the Standard shader.");
            }
            else
            {
                // Borrowed can return null when no shield or renderer is found, and that null is
                // passed on as is.
                _materials = Drawers.DrawerModel.SkinsFor(Backpacks.BackpackModel.Borrowed(), result);
                foreach (Material material in _materials)
                {
                    NoShieldMetal(material);
                }
                Core.Log.Info("Backpack material: no Standard shader in the game; the shield's is used, "
                    + "without its metal.");
            }

            foreach (Material material in _materials) { Describe(material); }
        }

        // Logs the material's shader, its textures and its float properties.
        internal static void Describe(Material material)
        {
            if (material == null) { return; }

            System.Text.StringBuilder line = new System.Text.StringBuilder(
                "Backpack material: shader " + (material.shader != null ? material.shader.name : "none") + "; images:");
            foreach (string name in material.GetTexturePropertyNames())
            {
                Texture texture = material.GetTexture(name);
                // An empty texture slot is written as its name followed by "=-".
                line.Append(' ').Append(name).Append(texture != null ? "=" + texture.name : "=-");
            }

            line.Append("; numbers:");
            foreach (string name in material.GetPropertyNames(MaterialPropertyType.Float))
            {
                // The floats are written with at most three decimals, for example 1.23456 as
                // "1.235" and 0.5 as "0.5".
                line.Append(' ').Append(name).Append('=').Append(material.GetFloat(name).ToString("0.###"));
            }
            Core.Log.Info(line.ToString());
        }

        // Switches off the shield material's metal, gloss and styles.
        internal static void NoShieldMetal(Material material)
        {
            if (material == null) { return; }
            if (material.HasProperty("_MetallicGlossMap"))
            {
                // A black map gives zero wherever the shader samples it for metal and gloss,
                // alongside the float settings below.
                material.SetTexture("_MetallicGlossMap", Texture2D.blackTexture);
            }
            if (material.HasProperty("_Metallic")) { material.SetFloat("_Metallic", 0f); }

            if (material.HasProperty("_MetalGloss")) { material.SetFloat("_MetalGloss", 0f); }
            if (material.HasProperty("_UseStyles")) { material.SetFloat("_UseStyles", 0f); }
        }

        private static Mesh OnTheGround(Mesh worn)
        {
            // This copies the mesh so that moving the vertices below leaves WornMesh untouched.
            Mesh ground = Object.Instantiate(worn);
            ground.name = "BV_BackpackGroundMesh";
            ground.colors = null;
            Bounds bounds = worn.bounds;
            // For example, bounds centred at (0.1, 0.4, -0.2) with min.y -0.3 give down = (-0.1,
            // 0.3, 0.2). After the shift the mesh is centred on x and z, and its bottom is at y 0.
            Vector3 down = new Vector3(-bounds.center.x, -bounds.min.y, -bounds.center.z);

            Vector3[] vertices = ground.vertices;
            for (int i = 0; i < vertices.Length; i++) { vertices[i] += down; }
            ground.vertices = vertices;
            // Dress in BackpackItem sizes the dropped backpack's box collider from these bounds,
            // so they must follow the moved vertices.
            ground.RecalculateBounds();
            return ground;
        }

        // The wooden shield's material, taken from its "attach" child.
        internal static Material Borrowed()
        {
            // Jotunn's prefab cache is tried first, and the ObjectDB only when that finds nothing
            // and the ObjectDB exists.
            var prefab = Jotunn.Managers.PrefabManager.Instance?.GetPrefab("ShieldWood");
            if (prefab == null && ObjectDB.instance != null) { prefab = ObjectDB.instance.GetItemPrefab("ShieldWood"); }

            // A missing prefab, "attach" child or renderer at any step gives a null material.
            Transform attach = prefab != null ? prefab.transform.Find("attach") : null;
            Renderer renderer = attach != null ? attach.GetComponentInChildren<Renderer>(true) : null;
            return renderer != null ? renderer.sharedMaterial : null;
        }
    }
}
