using System.Collections.Generic;
using UnityEngine;

namespace TortaTra.Backpacks;

/// <summary>
/// Builds a copy of the backpack mesh skinned to the body's own bones and puts it on, so the
/// backpack moves with the body through the ordinary animator.
/// </summary>
internal static class BackpackSkin
{
    /// <summary>
    /// Keyed by the body's shared mesh, so each body mesh is skinned once. A failed build is stored
    /// as null, so it is neither retried nor warned about again.
    /// </summary>
    private static readonly Dictionary<Mesh, Mesh> Built = new Dictionary<Mesh, Mesh>();

    /// <summary>The skinned backpack, placed beside the body model; null when it cannot be built.</summary>
    public static GameObject Wear(VisEquipment equipment)
    {
        SkinnedMeshRenderer body = equipment.m_bodyModel;
        Mesh source = BackpackModel.WornMesh;
        if (body == null || body.sharedMesh == null || source == null)
        {
            return null;
        }

        Mesh mesh = SkinnedFor(equipment, body, source);
        if (mesh == null)
        {
            return null;
        }

        GameObject skin = new GameObject("BV_Backpack") { layer = body.gameObject.layer };
        skin.transform.SetParent(body.transform.parent, false);
        skin.transform.localPosition = body.transform.localPosition;
        skin.transform.localRotation = body.transform.localRotation;
        skin.transform.localScale = body.transform.localScale;

        SkinnedMeshRenderer renderer = skin.AddComponent<SkinnedMeshRenderer>();
        renderer.sharedMesh = mesh;
        // It shares the body's bone transforms, so whatever animates the body moves the backpack
        // with no extra work per frame.
        renderer.bones = body.bones;
        renderer.rootBone = body.rootBone;
        renderer.sharedMaterials = BackpackModel.Materials;
        // It copies the body's bounds so both are culled together; the backpack's own bounds would
        // not follow the animated pose.
        renderer.localBounds = body.localBounds;
        renderer.updateWhenOffscreen = body.updateWhenOffscreen;
        return skin;
    }

    private static Mesh SkinnedFor(VisEquipment equipment, SkinnedMeshRenderer body, Mesh source)
    {
        Mesh key = body.sharedMesh;
        // A cached null also comes back here, and Wear then returns null.
        if (Built.TryGetValue(key, out Mesh made))
        {
            return made;
        }

        Matrix4x4[] binds = key.bindposes;
        Transform[] bones = body.bones;
        if (binds == null || binds.Length == 0 || bones == null || bones.Length != binds.Length)
        {
            Core.Log.Warning("Backpack: the body mesh has no bind poses; it is not worn.");
            Built[key] = null;
            return null;
        }

        //The model is either in the player's space or in the body mesh's: whichever puts it
        //nearer the body mesh's bounds is taken as the space it was made in.
        Matrix4x4 bodyToPlayer = equipment.transform.worldToLocalMatrix * body.transform.localToWorldMatrix;
        // This maps the player's local space into the body mesh's space. The model is tried in
        // both spaces below.
        Matrix4x4 playerToBody = bodyToPlayer.inverse;

        Bounds meshBounds = key.bounds;
        Vector3 probe = source.bounds.center;
        float asModel = Off(meshBounds, probe);
        float asPlayer = Off(meshBounds, playerToBody.MultiplyPoint3x4(probe));
        // The distances are squared and are zero when the probe lies inside the bounds. On a tie
        // the body mesh's space is kept.
        bool playerSpace = asPlayer < asModel;
        Matrix4x4 alignment = playerSpace ? playerToBody : Matrix4x4.identity;
        Core.Log.Info("Backpack: modelled in the " + (playerSpace ? "player's" : "body mesh's")
            + " space (off the body by " + Mathf.Sqrt(asModel).ToString("0.###") + " as mesh, "
            + Mathf.Sqrt(asPlayer).ToString("0.###") + " as player); body bounds " + meshBounds.ToString("0.###") + ".");

        Mesh skinnedMesh = Weld(source, alignment);
        Core.Log.Info("Backpack: " + source.vertexCount + " corners welded into " + skinnedMesh.vertexCount + " points to skin.");

        BoneWeight[] weights = key.isReadable ? FromBody(skinnedMesh, key) : null;
        if (weights == null)
        {
            weights = FromBones(skinnedMesh, binds);
            Core.Log.Info("Backpack: weights from the nearest bones" + (key.isReadable ? " (the body mesh had none)." : " (the body mesh cannot be read)."));
        }
        else
        {
            Core.Log.Info("Backpack: weights from the nearest points of the body.");
        }

        //The red of the vertex colour marks how much of each point follows the body; the rest
        //is held rigid on a single bone.
        Color[] influence = skinnedMesh.colors;
        // Weld writes colours only when the source has one for every corner. With none, colors is
        // empty and this test fails.
        if (influence.Length == weights.Length)
        {
            weights = Masked(weights, influence, bones);
        }
        else
        {
            Core.Log.Info("Backpack: no colours in the model; all of it follows the body.");
        }

        // The colours only carried the mask. Clearing them keeps the red from reaching the
        // materials.
        skinnedMesh.colors = null;
        skinnedMesh.boneWeights = weights;
        //The body's bind poses, verbatim: the very same space the body is skinned in.
        skinnedMesh.bindposes = binds;
        skinnedMesh.RecalculateBounds();

        Built[key] = skinnedMesh;
        return skinnedMesh;
    }

    /// <summary>
    /// The weights the body gives each point, scaled by the red of its colour: every point keeps
    /// its own influences at red times weight, and the rest, (1 - red), goes onto the one bone that
    /// carries most of the unpainted part, so that part stays rigid.
    /// </summary>
    private static BoneWeight[] Masked(BoneWeight[] weights, Color[] mask, Transform[] bones)
    {
        float[] left = new float[bones.Length];
        int rigid = 0;

        for (int i = 0; i < weights.Length; i++)
        {
            // The part of the point that stays rigid. With red 0.25 it is 0.75.
            float rigidShare = 1f - Mathf.Clamp01(mask[i].r);
            if (rigidShare <= 0f)
            {
                continue;
            }

            rigid++;
            Add(left, weights[i].boneIndex0, weights[i].weight0 * rigidShare);
            Add(left, weights[i].boneIndex1, weights[i].weight1 * rigidShare);
            Add(left, weights[i].boneIndex2, weights[i].weight2 * rigidShare);
            Add(left, weights[i].boneIndex3, weights[i].weight3 * rigidShare);
        }

        // Either every red is at least 1 or the model has no colours, so the body's weights stand
        // unchanged.
        if (rigid == 0)
        {
            Core.Log.Info("Backpack: all of it is painted to follow the body.");
            return weights;
        }

        //The bone carrying most of the unpainted weight is the one the rigid part hangs off.
        int carrier = 0;
        // On a tie the lower bone index wins. Bone 0 is the carrier if no weight was summed at
        // all.
        for (int b = 1; b < left.Length; b++)
        {
            if (left[b] > left[carrier])
            {
                carrier = b;
            }
        }

        BoneWeight[] result = new BoneWeight[weights.Length];
        Dictionary<int, float> influence = new Dictionary<int, float>(5);
        for (int i = 0; i < weights.Length; i++)
        {
            float free = Mathf.Clamp01(mask[i].r);
            influence.Clear();
            Put(influence, weights[i].boneIndex0, weights[i].weight0 * free);
            Put(influence, weights[i].boneIndex1, weights[i].weight1 * free);
            Put(influence, weights[i].boneIndex2, weights[i].weight2 * free);
            Put(influence, weights[i].boneIndex3, weights[i].weight3 * free);
            // The carrier can also be one of the point's own bones, and Put then adds to its
            // share. For example, red 0.25 on a point fully on bone A gives A 0.25 and the carrier
            // 0.75.
            Put(influence, carrier, 1f - free);
            // A vertex takes at most four influences, so the weakest are dropped and the rest are
            // scaled back to a sum of 1.
            result[i] = Strongest(influence);
        }
        Core.Log.Info("Backpack: " + (weights.Length - rigid) + " points follow the body, "
            + rigid + " are rigid or shared, on bone " + (bones[carrier] != null ? bones[carrier].name : carrier.ToString()) + ".");
        return result;
    }

    private static void Add(float[] sums, int bone, float weight)
    {
        // Indices outside the bone list are ignored rather than thrown on.
        if (weight > 0f && bone >= 0 && bone < sums.Length)
        {
            sums[bone] += weight;
        }
    }

    private static void Put(Dictionary<int, float> influence, int bone, float weight)
    {
        // Zero shares are skipped, so a zeroed slot never takes one of the four places.
        if (weight <= 0f)
        {
            return;
        }
        influence[bone] = influence.TryGetValue(bone, out float had) ? had + weight : weight;
    }

    /// <summary>the four biggest entries of a set of influences, summed back to one.</summary>
    private static BoneWeight Strongest(Dictionary<int, float> influence)
    {
        int[] bone = new int[4];
        float[] weight = new float[4];
        foreach (KeyValuePair<int, float> item in influence)
        {
            for (int k = 0; k < 4; k++)
            {
                // This is an insertion into a list sorted biggest first. A value no bigger than an
                // entry goes after it, so equal values keep their order of arrival.
                if (item.Value <= weight[k])
                {
                    continue;
                }
                for (int j = 3; j > k; j--) { bone[j] = bone[j - 1]; weight[j] = weight[j - 1]; }
                bone[k] = item.Key;
                weight[k] = item.Value;
                break;
            }
        }
        float sum = weight[0] + weight[1] + weight[2] + weight[3];
        // This guards the division when there are no influences. The unused slots stay at bone 0
        // with weight 0.
        if (sum <= 0f) { sum = 1f; }
        return new BoneWeight
        {
            boneIndex0 = bone[0], weight0 = weight[0] / sum,
            boneIndex1 = bone[1], weight1 = weight[1] / sum,
            boneIndex2 = bone[2], weight2 = weight[2] / sum,
            boneIndex3 = bone[3], weight3 = weight[3] / sum
        };
    }

    private static float Off(Bounds bounds, Vector3 point)
    {
        return bounds.SqrDistance(point);
    }

    /// <summary>
    /// A copy of the mesh, moved by <paramref name="toMesh"/>, in which corners that share their
    /// position, normal, uv and red colour are welded into one point.
    /// </summary>
    private static Mesh Weld(Mesh source, Matrix4x4 toMesh)
    {
        Vector3[] vertices = source.vertices;
        Vector3[] normals = source.normals;
        Vector2[] uvs = source.uv;
        Color[] colours = source.colors;

        // Collisions in this hash would weld unrelated corners together. Key also wraps on
        // overflow, since long arithmetic here is unchecked.
        Dictionary<long, int> kept = new Dictionary<long, int>(vertices.Length);
        List<Vector3> writtenVertices = new List<Vector3>(vertices.Length / 3);
        List<Vector3> writtenNormals = new List<Vector3>(vertices.Length / 3);
        List<Vector2> writtenUvs = new List<Vector2>(vertices.Length / 3);
        // The capacities guess about three corners per welded point; the lists grow past them if
        // needed.
        List<Color> writtenColours = new List<Color>(colours.Length != 0 ? vertices.Length / 3 : 0);
        int[] remap = new int[vertices.Length];

        for (int i = 0; i < vertices.Length; i++)
        {
            Vector3 position = toMesh.MultiplyPoint3x4(vertices[i]);
            Vector3 normal = normals.Length > i ? toMesh.MultiplyVector(normals[i]).normalized : Vector3.up;
            Vector2 uv = uvs.Length > i ? uvs[i] : Vector2.zero;
            // Without colours, red counts as 1, so the point fully follows the body.
            float red = colours.Length > i ? colours[i].r : 1f;

            // The red is part of the key, so points painted differently are never welded and the
            // mask survives the weld.
            long key = Key(position, normal, uv) * 31L + Mathf.RoundToInt(red * 255f);

            if (!kept.TryGetValue(key, out int index))
            {
                index = writtenVertices.Count;
                kept[key] = index;
                writtenVertices.Add(position);
                writtenNormals.Add(normal);
                writtenUvs.Add(uv);
                if (colours.Length != 0) { writtenColours.Add(colours[i]); }
            }
            remap[i] = index;
        }

        Mesh mesh = new Mesh { name = "BV_BackpackSkinned" };
        // With more than 65535 points, 16-bit indices can no longer address them all.
        if (writtenVertices.Count > 65535)
        {
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        }
        mesh.SetVertices(writtenVertices);
        mesh.SetNormals(writtenNormals);
        mesh.SetUVs(0, writtenUvs);
        // Colours are set only when every written point has one. Otherwise none are set and Masked
        // is skipped.
        if (writtenColours.Count == writtenVertices.Count)
        {
            mesh.SetColors(writtenColours);
        }
        mesh.subMeshCount = source.subMeshCount;
        for (int s = 0; s < source.subMeshCount; s++)
        {
            int[] part = source.GetTriangles(s);
            for (int i = 0; i < part.Length; i++)
            {
                part[i] = remap[part[i]];
            }
            mesh.SetTriangles(part, s);
        }
        mesh.RecalculateTangents();
        return mesh;
    }

    private static long Key(Vector3 p, Vector3 n, Vector2 uv)
    {
        // Positions are rounded to 0.0001 units, normals to 0.001 and uvs to 0.00001, so corners
        // that differ by less are treated as one.
        long h = Mathf.RoundToInt(p.x * 10000f);
        h = h * 31 + Mathf.RoundToInt(p.y * 10000f);
        h = h * 31 + Mathf.RoundToInt(p.z * 10000f);
        h = h * 31 + Mathf.RoundToInt(n.x * 1000f);
        h = h * 31 + Mathf.RoundToInt(n.y * 1000f);
        h = h * 31 + Mathf.RoundToInt(n.z * 1000f);
        h = h * 31 + Mathf.RoundToInt(uv.x * 100000f);
        h = h * 31 + Mathf.RoundToInt(uv.y * 100000f);
        return h;
    }

    /// <summary>
    /// The weights of the nearest body point, for every backpack point; null when the body mesh
    /// carries no weights.
    /// </summary>
    private static BoneWeight[] FromBody(Mesh backpack, Mesh bodyMesh)
    {
        Vector3[] bodyPoints = bodyMesh.vertices;
        BoneWeight[] bodyWeights = bodyMesh.boneWeights;
        if (bodyPoints == null || bodyWeights == null || bodyPoints.Length == 0 || bodyWeights.Length != bodyPoints.Length)
        {
            return null;
        }

        // A cell is a fortieth of the body's diagonal. The floor keeps cells from being zero for a
        // flat or single-point body.
        float cell = Mathf.Max(bodyMesh.bounds.size.magnitude / 40f, 0.0001f);
        Dictionary<Vector3Int, List<int>> grid = new Dictionary<Vector3Int, List<int>>();
        for (int i = 0; i < bodyPoints.Length; i++)
        {
            Vector3Int key = Cell(bodyPoints[i], cell);
            if (!grid.TryGetValue(key, out List<int> inCell))
            {
                grid[key] = inCell = new List<int>(8);
            }
            inCell.Add(i);
        }

        Vector3[] points = backpack.vertices;
        BoneWeight[] result = new BoneWeight[points.Length];
        for (int i = 0; i < points.Length; i++)
        {
            int nearest = Nearest(points[i], bodyPoints, grid, cell);
            // Nearest returns -1 only when it found nothing, which cannot happen once bodyPoints
            // is known to be non-empty.
            result[i] = nearest >= 0 ? bodyWeights[nearest] : bodyWeights[0];
        }
        return result;
    }

    private static Vector3Int Cell(Vector3 p, float cell)
    {
        return new Vector3Int(
            Mathf.FloorToInt(p.x / cell),
            Mathf.FloorToInt(p.y / cell),
            Mathf.FloorToInt(p.z / cell));
    }

    /// <summary>
    /// Nearest body point: expanding shells of cells, stopping one shell after the first hit.
    /// </summary>
    private static int Nearest(Vector3 p, Vector3[] bodyPoints, Dictionary<Vector3Int, List<int>> grid, float cell)
    {
        Vector3Int origin = Cell(p, cell);
        int best = -1;
        float bestD = float.MaxValue;
        int foundAt = -1;
        // It searches at most three shells of cells, then falls back to scanning every body point.
        for (int radius = 0; radius < 4; radius++)
        {
            for (int x = -radius; x <= radius; x++)
            for (int y = -radius; y <= radius; y++)
            for (int z = -radius; z <= radius; z++)
            {
                if (Mathf.Max(Mathf.Abs(x), Mathf.Max(Mathf.Abs(y), Mathf.Abs(z))) != radius)
                {
                    continue;
                }
                if (!grid.TryGetValue(new Vector3Int(origin.x + x, origin.y + y, origin.z + z), out List<int> points))
                {
                    continue;
                }
                foreach (int i in points)
                {
                    float d = (bodyPoints[i] - p).sqrMagnitude;
                    if (d < bestD)
                    {
                        bestD = d;
                        best = i;
                    }
                }
            }
            if (best >= 0 && foundAt < 0)
            {
                foundAt = radius;
            }
            // The first hit may not be the nearest, because a point in the next shell can lie
            // closer than one in a corner of this shell. One more shell is searched before
            // returning.
            if (foundAt >= 0 && radius >= foundAt + 1)
            {
                return best;
            }
        }

        //nothing nearby at all: scan the lot (empty bodies never come down here).
        for (int i = 0; i < bodyPoints.Length; i++)
        {
            float d = (bodyPoints[i] - p).sqrMagnitude;
            if (d < bestD) { bestD = d; best = i; }
        }
        return best;
    }

    /// <summary>
    /// The weights that put each point on two of the body's own bones: the two closest, blended
    /// inversely to the distance to them. Used when the body mesh itself carries none.
    /// </summary>
    private static BoneWeight[] FromBones(Mesh backpack, Matrix4x4[] binds)
    {
        //A bind pose is the inverse of where its bone is, so the bone sits at its inverse's origin.
        Vector3[] bonePoints = new Vector3[binds.Length];
        for (int i = 0; i < binds.Length; i++)
        {
            // Column 3 holds the translation, which here is the bone's position in the mesh's
            // space.
            bonePoints[i] = binds[i].inverse.GetColumn(3);
        }

        Vector3[] vertices = backpack.vertices;
        BoneWeight[] weights = new BoneWeight[vertices.Length];
        for (int i = 0; i < vertices.Length; i++)
        {
            int best = -1;
            int second = -1;
            float bestD = float.MaxValue;
            float secondD = float.MaxValue;
            for (int b = 0; b < bonePoints.Length; b++)
            {
                float d = (bonePoints[b] - vertices[i]).sqrMagnitude;
                if (d < bestD)
                {
                    second = best; secondD = bestD;
                    best = b; bestD = d;
                }
                else if (d < secondD)
                {
                    second = b; secondD = d;
                }
            }

            // The weights are inverse to distance. Bones 0.1 and 0.3 away get 10 and 3.33, which
            // become 0.75 and 0.25. The 0.0001 floor stops a point sitting on a bone from dividing
            // by zero.
            float w0 = 1f / Mathf.Max(Mathf.Sqrt(bestD), 0.0001f);
            // With only one bone, the second weight is 0 and its index falls to 0, so the point
            // rides fully on the one bone.
            float w1 = second >= 0 ? 1f / Mathf.Max(Mathf.Sqrt(secondD), 0.0001f) : 0f;
            float sum = w0 + w1;
            weights[i] = new BoneWeight
            {
                boneIndex0 = Mathf.Max(best, 0), weight0 = w0 / sum,
                boneIndex1 = Mathf.Max(second, 0), weight1 = w1 / sum
            };
        }
        return weights;
    }
}
