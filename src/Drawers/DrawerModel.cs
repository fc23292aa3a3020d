using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using TortaTra.Core;
using Jotunn.Managers;
using UnityEngine;

namespace TortaTra.Drawers;

/// <summary>
/// The drawer's shape and its cloned behaviour.
/// </summary>
internal static class DrawerModel
{
    private const float Width = 1.0f;
    private const float Height = 0.8f;
    private const float Depth = 0.6f;

    private const float PanelWidth = 0.7f;
    private const float PanelHeight = 0.5f;
    private const float PanelCentre = 0.42f;
    private const float PanelDepth = 0.03f;

    private const string SurfacePiece = "piece_table";
    private const string TextureFile = "drawer.png";

    private const float TargetWidth = 1f;
    private const float FaceWidth = 0.65f;
    private const float FaceHeight = 0.65f;
    private const float FaceDepth = 0.08f;

    private const float GrainPerMetre = 1f;

    // Where the face sits on the built-in shape.
    private static Vector3 _faceAnchor = new Vector3(0f, PanelCentre, 0.274f);
    private static Vector2 _faceSize = new Vector2(PanelWidth, PanelHeight);

    // Buffers reused for each generated mesh.
    private static readonly List<Vector3> Vertices = new List<Vector3>(64);
    private static readonly List<Vector2> Uvs = new List<Vector2>(64);
    private static readonly List<int> Triangles = new List<int>(96);

    public static void Build(GameObject prefab, string modelFile, FbxReader.Front front = FbxReader.Front.Read)
    {
        // The spec first holds the built-in panel's anchor and size. Place replaces them only when
        // a model loads, and the scale below is applied in both cases.
        var spec = prefab.AddComponent<DrawerFaceSpec>();
        spec.Anchor = _faceAnchor;
        spec.Size = _faceSize;

        // The material is taken before HideOriginal runs, because the fallback reads the prefab's
        // own renderers, which HideOriginal destroys.
        Material borrowed = BorrowMaterial(prefab);

        // The cloned piece's own renderers, filters and colliders go, so only the drawer shows.
        HideOriginal(prefab);

        var body = new GameObject("EW_DrawerBody");
        body.transform.SetParent(prefab.transform, false);
        body.layer = prefab.layer;
        var filter = body.AddComponent<MeshFilter>();
        var rend = body.AddComponent<MeshRenderer>();

        FbxReader.Result model = LoadModel(modelFile, front);
        if (model != null)
        {
            filter.sharedMesh = model.Mesh;
            // Only keep the model's own UVs when the texture genuinely belongs to this shape.
            if (PaintedFor(model))
                OwnUvs.Add(model.Mesh);
            Reproject(model.Mesh);
            rend.sharedMaterials = Skins(borrowed, model, model.Mesh.subMeshCount, spec, out _);
            Place(spec, model.Mesh);
        }
        else
        {
            filter.sharedMesh = CreateMesh();
            rend.sharedMaterial = StraightMaterial(borrowed);
        }

        // The body is drawn at two thirds of its modelled size.
        body.transform.localScale = Vector3.one * DrawerScale.Width;

        // The collider, the face and the snap points follow the scaled body.
        var surface = filter.sharedMesh.bounds;
        // Every scaled value uses the same 0.6666667 as the body's localScale; change one and the
        // collider, face and snap points drift off the drawn mesh. A 1.2 m wide model, for
        // instance, gives a 0.8 m wide box.
        Bounds bounds = new Bounds(surface.center * DrawerScale.Width, surface.size * DrawerScale.Width);
        // Anchor and Size are in the prefab's space, not the body's, so they take the body's scale
        // by hand. On the built-in shape the 0.7 x 0.5 panel becomes about 0.467 x 0.333.
        spec.Anchor *= DrawerScale.Width;
        spec.Size *= DrawerScale.Width;

        var collider = new GameObject("EW_DrawerCollider");
        collider.transform.SetParent(prefab.transform, false);
        collider.layer = LayerMask.NameToLayer("piece");
        var box = collider.AddComponent<BoxCollider>();
        box.center = bounds.center;
        box.size = bounds.size;

        Log.Debug("Drawer collider: layer " + LayerMask.LayerToName(collider.layer)
               + ", prefab root layer " + LayerMask.LayerToName(prefab.layer));

        AddSnapPoints(prefab, bounds);

        Log.Debug("Drawer model: mesh " + bounds.size.x.ToString("0.00") + " x "
               + bounds.size.y.ToString("0.00") + " x " + bounds.size.z.ToString("0.00")
               + " m, prefab scale " + prefab.transform.localScale + ", "
               + filter.sharedMesh.vertexCount + " verts / " + (filter.sharedMesh.triangles.Length / 3)
               + " tris, material " + (borrowed != null ? borrowed.name : "none"));
    }

    /// <summary>
    /// Builds the piece from a packaged model alone, without the drawer face.
    /// False where the model could not be read.
    /// </summary>
    public static bool BuildPlain(GameObject prefab, string modelFile, float size, string name)
    {
        return BuildPlain(prefab, modelFile, size, name, out _);
    }

    /// <summary>
    /// BuildPlain, handing back the fit the file's own unit declared, so a part added
    /// afterwards can sit in the same parent space. Null where the model could not be read.
    /// </summary>
    public static bool BuildPlain(GameObject prefab, string modelFile, float size,
        string name, out FbxReader.Fit fitted)
    {
        fitted = null;
        FbxReader.Result model = LoadModel(modelFile, FbxReader.Front.Read);
        if (model == null)
            return false;

        fitted = model.Fitted;

        Material borrowed = BorrowMaterial(prefab);
        // The material is borrowed first for the same reason: the fallback reads renderers that
        // are about to be destroyed.
        HideOriginal(prefab);

        var body = new GameObject(name + "Body");
        body.transform.SetParent(prefab.transform, false);
        body.layer = prefab.layer;
        var filter = body.AddComponent<MeshFilter>();
        var rend = body.AddComponent<MeshRenderer>();

        filter.sharedMesh = model.Mesh;
        // The same ordering rule as in Build: register the mesh in OwnUvs before Reproject reads
        // the set.
        if (PaintedFor(model))
            OwnUvs.Add(model.Mesh);
        Reproject(model.Mesh);
        rend.sharedMaterials = Skins(borrowed, model, model.Mesh.subMeshCount, null, out _);

        // The body is scaled by size; the collider and the snap points follow it
        body.transform.localScale = Vector3.one * size;
        var surface = filter.sharedMesh.bounds;
        Bounds bounds = new Bounds(surface.center * size, surface.size * size);

        var collider = new GameObject(name + "Collider");
        collider.transform.SetParent(prefab.transform, false);
        collider.layer = LayerMask.NameToLayer("piece");
        var box = collider.AddComponent<BoxCollider>();
        box.center = bounds.center;
        box.size = bounds.size;

        AddSnapPoints(prefab, bounds);

        Log.Debug(name + " model: " + bounds.size.ToString("0.00") + " m from " + modelFile + ".");
        return true;
    }

    /// <summary>
    /// A model added to a section's parent: the file, the same fit, placed beside the
    /// body so the parent's collider and snap points still serve the whole piece.
    /// Returns null where the file could not be read, leaving the piece without it.
    /// </summary>
    public static GameObject AddPart(GameObject prefab, string modelFile, FbxReader.Fit fitted,
        float size, string name)
    {
        // A null fit means the body's model was never read, and then the part has no space to
        // match.
        if (fitted == null || !TortaTra.Core.Packed.Has(modelFile))
            return null;
        // The fit handed back by BuildPlain is reused, so this part lands in the same parent space
        // as the body it joins.
        FbxReader.Result model = FbxReader.Load(modelFile, 1.0f, FbxReader.Front.Read, fitted);
        if (model == null)
            return null;

        var part = new GameObject(name);
        part.transform.SetParent(prefab.transform, false);
        part.layer = prefab.layer;
        part.transform.localScale = Vector3.one * size;
        var filter = part.AddComponent<MeshFilter>();
        var rend = part.AddComponent<MeshRenderer>();
        filter.sharedMesh = model.Mesh;
        // The same ordering rule again: OwnUvs has to be filled before Reproject runs on this
        // mesh.
        if (PaintedFor(model))
            OwnUvs.Add(model.Mesh);
        Reproject(model.Mesh);
        rend.sharedMaterials = Skins(BorrowMaterial(prefab), model, model.Mesh.subMeshCount, null, out _);
        return part;
    }

    // The face spec comes from the model's own box: centred on its x and y, just behind
    // its front, at a fraction of its width and height
    private static void Place(DrawerFaceSpec spec, Mesh mesh)
    {
        Bounds b = mesh.bounds;
        // The face sits FaceDepth of the depth behind the front. With a 0.6 m deep box whose front
        // is at z 0.3, that puts it at 0.3 - 0.048 = 0.252.
        spec.Anchor = new Vector3(b.center.x, b.center.y, b.max.z - b.size.z * FaceDepth);
        // FaceWidth and FaceHeight give 0.65 of the box, so a 1.0 x 0.8 box yields a 0.65 x 0.52
        // face.
        spec.Size = new Vector2(b.size.x * FaceWidth, b.size.y * FaceHeight);

        Log.Debug("  Display " + spec.Size.ToString("0.000") + " m at " + spec.Anchor.ToString("0.000") + ".");
    }

    private static void HideOriginal(GameObject prefab)
    {
        // DestroyImmediate is used so the components are gone at once, before new children are
        // added and before GetComponentsInChildren runs again on the prefab.
        foreach (var r in prefab.GetComponentsInChildren<MeshRenderer>(includeInactive: true))
            Object.DestroyImmediate(r);
        foreach (var s in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(includeInactive: true))
            Object.DestroyImmediate(s);
        foreach (var f in prefab.GetComponentsInChildren<MeshFilter>(includeInactive: true))
            Object.DestroyImmediate(f);
        // Every collider goes, including those on children, so only the box added later is left.
        foreach (var c in prefab.GetComponentsInChildren<Collider>(includeInactive: true))
            Object.DestroyImmediate(c);
    }

    // Read from the package. Null when the file is not there, so the drawer shape stands.
    private static FbxReader.Result LoadModel(string modelFile, FbxReader.Front front)
    {
        if (!TortaTra.Core.Packed.Has(modelFile))
        {
            Log.Debug("No " + modelFile + " in the mod; using the built in shape.");
            return null;
        }
        return FbxReader.Load(modelFile, 1.0f, front, null);
    }

    // One material per submesh, each wearing its part's own colour texture where the
    // file carries one; submeshes past the file's last part take that last part. Without
    // an embedded image the packaged texture is worn, or else the straight look.
    private static Material[] Skins(Material borrowed, FbxReader.Result model, int count,
        DrawerFaceSpec spec, out Texture2D painted)
    {
        // The array never has fewer than one slot, so even a mesh that reports zero submeshes gets
        // a material.
        var materials = new Material[Mathf.Max(1, count)];
        Texture2D fallback = LoadTexture(model.TextureName);

        // The flag is reset first, so it can only end true when a colour is actually found in the
        // loop below.
        if (spec != null)
            spec.PanelTextured = false;

        painted = null;
        for (int i = 0; i < materials.Length; i++)
        {
            // Past the last skin, the last one repeats; with no skins at all, every submesh falls
            // back to the packaged texture or the straight look.
            FbxReader.Skin skin = model.Skins.Count > 0 ? model.Skins[Mathf.Min(i, model.Skins.Count - 1)] : null;
            Texture2D colour = Decode(skin?.Colour, "colour " + i,      linear: false) ?? fallback;
            // Normal maps are decoded as linear and colour as sRGB; swapping these would skew the
            // lighting or the colours.
            Texture2D relief = Decode(skin?.Normal, "normal " + i,      linear: true);

            materials[i] = colour != null ? Painted(borrowed, colour, relief) : StraightMaterial(borrowed);
            // The part's emissive image, where it has one
            Glow(materials[i], Decode(skin?.Emission, "emission " + i, linear: false));

            // The second part (or the only one) is the printed face; its colour marks
            // the panel as textured.
            if (spec != null && colour != null && (i == 1 || materials.Length == 1) && painted == null)
            {
                spec.PanelTextured = true;
                painted = colour;
            }
        }

        return materials;
    }

    // The same materials for a model built elsewhere.
    internal static Material[] SkinsFor(Material borrowed, FbxReader.Result model)
        => Skins(borrowed, model, model.Mesh.subMeshCount, null, out _);

    // The image decoder lives in ImageConversion, which the assembly is not built
    // against; it is reached by name, once, and a build without it degrades to the
    // model's own uncoloured look rather than failing to load.
    private static MethodInfo _loadImage;
    private static bool _loadImageChecked;

    private static MethodInfo LoadImageMethod()
    {
        // The lookup runs only once, whether or not it succeeds. A null result is cached as well,
        // so the warning is logged just once.
        if (_loadImageChecked)
            return _loadImage;
        _loadImageChecked = true;

        System.Type type = System.Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
        if (type != null)
            _loadImage = type.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });
        if (_loadImage == null)
            Log.Warning("Cannot decode embedded images on this build; the model's own textures will be skipped.");
        return _loadImage;
    }

    private static Texture2D Decode(byte[] image, string label, bool linear)
    {
        if (image == null)
            return null;
        MethodInfo load = LoadImageMethod();
        if (load == null)
            return null;

        // The 2x2 size is only a placeholder; LoadImage resizes the texture to match the image.
        var t = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true, linear: linear);
        if (!(bool)load.Invoke(null, new object[] { t, image }))
        {
            // A texture that failed to decode is destroyed here so it is not left behind as an
            // unused object.
            Object.Destroy(t);
            Log.Warning("Embedded image (" + label + ") could not be decoded.");
            return null;
        }

        // Spaces in the label become underscores, so "colour 1" gives "EW_Drawer_colour_1".
        t.name = "EW_Drawer_" + label.Replace(' ', '_');
        Log.Debug("Drawer texture " + label + ": embedded, " + t.width + "x" + t.height
               + (linear ? ", linear" : ", sRGB"));
        return t;
    }

    // Snap points at the eight corners of the box; Valheim finds them as children
    // tagged "snappoint".
    private static void AddSnapPoints(GameObject prefab, Bounds bounds)
    {
        // The corners are taken from the scaled bounds, so the snap points sit on the collider's
        // box rather than on the unscaled mesh.
        Vector3 min = bounds.min;
        Vector3 max = bounds.max;

        (string Name, Vector3 Position)[] points =
        {
            ("$ew_snap_corner_bottom", new Vector3(min.x, min.y, min.z)),
            ("$ew_snap_corner_bottom", new Vector3(max.x, min.y, min.z)),
            ("$ew_snap_corner_bottom", new Vector3(min.x, min.y, max.z)),
            ("$ew_snap_corner_bottom", new Vector3(max.x, min.y, max.z)),
            ("$ew_snap_corner_top", new Vector3(min.x, max.y, min.z)),
            ("$ew_snap_corner_top", new Vector3(max.x, max.y, min.z)),
            ("$ew_snap_corner_top", new Vector3(min.x, max.y, max.z)),
            ("$ew_snap_corner_top", new Vector3(max.x, max.y, max.z)),
        };

        foreach (var (name, position) in points)
        {
            var point = new GameObject(name);
            point.transform.SetParent(prefab.transform, false);
            point.transform.localPosition = position;
            point.tag = "snappoint";
        }

        Log.Debug("Drawer snap points: " + points.Length + ", box " + bounds.size.ToString("0.00") + " m");
    }

    // True where the model brings its own colour: an embedded albedo on a part, or a
    // texture file it names that the package carries.
    private static bool PaintedFor(FbxReader.Result model)
    {
        foreach (FbxReader.Skin s in model.Skins)
            if (s?.Colour != null)
                return true;
        // When no part has an embedded colour, a named texture counts only if the package actually
        // carries it.
        return Resolve(model.TextureName) != null;
    }

    private static void Reproject(Mesh mesh)
    {
        // A mesh whose own UVs are kept is left alone, as is a null mesh.
        if (mesh == null || OwnUvs.Contains(mesh))
            return;
        FbxReader.Reproject(mesh, GrainPerMetre);
    }

    // The texture the model names, else the packaged default; null where neither is there.
    private static Texture2D LoadTexture(string named)
    {
        // The name the model gives comes first, then the packaged drawer.png; if neither is
        // present the result is null.
        string file = Resolve(named) ?? Resolve(TextureFile);
        if (file == null)
            return null;

        var texture = TortaTra.Core.Packed.Texture(file, true);
        Log.Debug(texture != null
            ? "Drawer texture: " + file + " (" + texture.width + "x" + texture.height + ")"
            : "Could not read " + file + "; using the borrowed material.");
        return texture;
    }

    // A file that is there, or nothing at all.
    private static string Resolve(string file)
    {
        if (string.IsNullOrEmpty(file))
            return null;
        // Only the file name is kept, because a model may name its texture with a path from where
        // it was authored.
        file = System.IO.Path.GetFileName(file);
        return TortaTra.Core.Packed.Has(file) ? file : null;
    }

    // A copy of the borrowed material with the ripple switched off and no normal map,
    // so a colour texture laid over it reads cleanly.
    private static Material StraightMaterial(Material template)
    {
        // When nothing can be borrowed, a Standard-shader material is used instead, so there is
        // always a material to work with.
        var straight = template != null ? new Material(template) : new Material(Shader.Find("Standard"));
        straight.name = "EW_DrawerStraight";

        if (straight.HasProperty("_RippleDistance"))
            straight.SetFloat("_RippleDistance", 0f);
        if (straight.HasProperty("_BumpMap"))
            straight.SetTexture("_BumpMap", null);

        return straight;
    }

    // The straight material wearing a colour texture, untinted, with the normal-map
    // keyword switched on only where a normal map was decoded.
    private static Material Painted(Material template, Texture2D colour, Texture2D relief)
    {
        var material = StraightMaterial(template);
        material.name = "EW_DrawerPainted";
        material.mainTexture = colour;

        // The tint is set to white so the texture shows untinted rather than multiplied by the
        // borrowed colour.
        if (material.HasProperty("_Color"))
            material.color = Color.white;

        if (relief != null && material.HasProperty("_BumpMap"))
        {
            material.SetTexture("_BumpMap", relief);
            // Without the keyword the shader would ignore the _BumpMap that was just set.
            material.EnableKeyword("_NORMALMAP");
        }

        return material;
    }

    // The model's own emissive image, fed through the shader's emission slot. A shader
    // without the slot has nothing to carry it, so the model shows as printed.
    private static void Glow(Material material, Texture2D emission)
    {
        if (material == null || emission == null)
            return;
        if (!material.HasProperty("_EmissionMap") || !material.HasProperty("_EmissionColor"))
        {
            Log.Info("Model emission image: the shader " + (material.shader != null ? material.shader.name : "?")
                   + " has no emission; the model does not glow.");
            return;
        }

        material.SetTexture("_EmissionMap", emission);
        // White lets the image set the glow itself
        material.SetColor("_EmissionColor", Color.white);
        material.EnableKeyword("_EMISSION");
        // This flag lets the emission take part in realtime global illumination and not only in
        // the direct glow.
        material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
        Log.Info("Model emission image on " + (material.shader != null ? material.shader.name : "?") + ".");
    }

    // The work bench's material, or the cloned piece's own where the bench has none.
    private static Material BorrowMaterial(GameObject prefab)
    {
        GameObject source = PrefabManager.Instance.GetPrefab(SurfacePiece);
        Material borrowed = source != null ? BestMaterial(source) : null;
        if (borrowed != null)
        {
            Log.Debug("Drawer surface: " + borrowed.name + " from " + SurfacePiece);
            return borrowed;
        }

        Log.Warning("No usable material on " + SurfacePiece + "; falling back to the cloned chest.");
        return BestMaterial(prefab);
    }

    // Of the prefab's own materials, the one on the part with the most volume, skipping
    // the weather overlays.
    private static Material BestMaterial(GameObject prefab)
    {
        Material best = null;
        // Starting below zero lets even a flat part, with zero volume, be chosen.
        float bestVolume = -1f;
        foreach (var mr in prefab.GetComponentsInChildren<MeshRenderer>(includeInactive: true))
        {
            Material m = mr.sharedMaterial;
            if (m == null || IsOverlay(m.name))
                continue;
            // These are renderer bounds in world space, so volumes compare the parts as they are
            // placed.
            Vector3 size = mr.bounds.size;
            float volume = size.x * size.y * size.z;
            if (volume > bestVolume)
            {
                bestVolume = volume;
                best = m;
            }
        }
        return best;
    }

    private static bool IsOverlay(string name)
    {
        foreach (string overlay in Overlays)
            if (name.IndexOf(overlay, System.StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        return false;
    }

    private static readonly System.Collections.Generic.HashSet<Mesh> OwnUvs =
        new System.Collections.Generic.HashSet<Mesh>();

    private static readonly string[] Overlays = { "snow", "ice", "frost", "wet", "moss" };

    private static Mesh CreateMesh()
    {
        // The shared buffers are cleared so that each call builds a mesh from scratch.
        Vertices.Clear();
        Uvs.Clear();
        Triangles.Clear();

        float w = 0.5f * Width;
        float d = 0.5f * Depth;
        float half = 0.5f * PanelWidth;
        // With PanelCentre 0.42 and PanelHeight 0.5, the opening runs from y 0.17 to 0.67 inside
        // the 0.8 m case.
        float bottom = PanelCentre - 0.5f * PanelHeight;
        float top = PanelCentre + 0.5f * PanelHeight;
        // The panel sits PanelDepth behind the front: 0.3 - 0.03 = 0.27.
        float panelZ = d - PanelDepth;   // plane of the recessed panel

        // --- case: back, sides, underside, top ---
        Quad(new Vector3(-w, 0f, -d), new Vector3(w, 0f, -d), new Vector3(w, Height, -d), new Vector3(-w, Height, -d), Vector3.back);
        Quad(new Vector3(-w, 0f, -d), new Vector3(-w, 0f, d), new Vector3(-w, Height, d), new Vector3(-w, Height, -d), Vector3.left);
        Quad(new Vector3(w, 0f, -d), new Vector3(w, 0f, d), new Vector3(w, Height, d), new Vector3(w, Height, -d), Vector3.right);
        Quad(new Vector3(-w, 0f, -d), new Vector3(w, 0f, -d), new Vector3(w, 0f, d), new Vector3(-w, 0f, d), Vector3.down);
        Quad(new Vector3(-w, Height, -d), new Vector3(w, Height, -d), new Vector3(w, Height, d), new Vector3(-w, Height, d), Vector3.up);

        // --- front: the frame around the opening ---
        Quad(new Vector3(-w, 0f, d), new Vector3(w, 0f, d), new Vector3(w, bottom, d), new Vector3(-w, bottom, d), Vector3.forward);        // below
        Quad(new Vector3(-w, top, d), new Vector3(w, top, d), new Vector3(w, Height, d), new Vector3(-w, Height, d), Vector3.forward);      // above
        Quad(new Vector3(-w, bottom, d), new Vector3(-half, bottom, d), new Vector3(-half, top, d), new Vector3(-w, top, d), Vector3.forward); // left
        Quad(new Vector3(half, bottom, d), new Vector3(w, bottom, d), new Vector3(w, top, d), new Vector3(half, top, d), Vector3.forward);   // right

        // --- recess: the opening's floor, ceiling and sides, the panel at its back ---
        Quad(new Vector3(-half, bottom, d), new Vector3(half, bottom, d), new Vector3(half, bottom, panelZ), new Vector3(-half, bottom, panelZ), Vector3.up);
        Quad(new Vector3(-half, top, d), new Vector3(half, top, d), new Vector3(half, top, panelZ), new Vector3(-half, top, panelZ), Vector3.down);
        Quad(new Vector3(-half, bottom, d), new Vector3(-half, top, d), new Vector3(-half, top, panelZ), new Vector3(-half, bottom, panelZ), Vector3.right);
        Quad(new Vector3(half, bottom, d), new Vector3(half, top, d), new Vector3(half, top, panelZ), new Vector3(half, bottom, panelZ), Vector3.left);
        Quad(new Vector3(-half, bottom, panelZ), new Vector3(half, bottom, panelZ), new Vector3(half, top, panelZ), new Vector3(-half, top, panelZ), Vector3.forward);

        var mesh = new Mesh { name = "EW_DrawerMesh" };
        mesh.SetVertices(Vertices);
        mesh.SetUVs(0, Uvs);
        // Each Quad adds 4 vertices and 6 indices. The 14 quads give 56 vertices and 84 indices,
        // which fit the 64 and 96 capacities.
        mesh.SetTriangles(Triangles, 0);
        mesh.RecalculateNormals();
        // Tangents are computed after normals because they depend on them. The painted material's
        // normal map relies on the tangents.
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();

        return mesh;
    }

    private static void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 outward)
    {
        int i = Vertices.Count;
        Vertices.Add(a); Vertices.Add(b); Vertices.Add(c); Vertices.Add(d);
        Uvs.Add(Project(a, outward)); Uvs.Add(Project(b, outward));
        Uvs.Add(Project(c, outward)); Uvs.Add(Project(d, outward));

        // Winding follows the outward normal, or lighting and culling flip per quad
        if (Vector3.Dot(Vector3.Cross(b - a, c - a), outward) >= 0f)
        {
            Triangles.Add(i); Triangles.Add(i + 1); Triangles.Add(i + 2);
            Triangles.Add(i); Triangles.Add(i + 2); Triangles.Add(i + 3);
        }
        else
        {
            Triangles.Add(i); Triangles.Add(i + 2); Triangles.Add(i + 1);
            Triangles.Add(i); Triangles.Add(i + 3); Triangles.Add(i + 2);
        }
    }

    // Each quad is drawn flat, so its UVs are its in-plane coordinates
    private static Vector2 Project(Vector3 point, Vector3 outward)
    {
        float ax = Mathf.Abs(outward.x), ay = Mathf.Abs(outward.y), az = Mathf.Abs(outward.z);
        if (ax >= ay && ax >= az)
            return new Vector2(point.z, point.y);
        if (ay >= az)
            return new Vector2(point.x, point.z);
        return new Vector2(point.x, point.y);
    }

}
