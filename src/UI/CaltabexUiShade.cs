/*
 * Button and pane colours are shaded vertically: each vertex's RGB is multiplied by a factor
 * interpolated from Bottom to Top by its height in the rect, and alpha is unchanged. For example,
 * a vertex at mid-height gets k = 0.99, and a red of 200 at the top becomes 216.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TortaTra.UI
{
    // Shades a graphic's vertices from slightly darker at the bottom to
    // slightly lighter at the top.
    internal sealed class CaltabexUiShade : BaseMeshEffect
    {
        /// <summary>
        /// One static buffer is shared by every instance and reused on each call.
        /// </summary>
        private static readonly List<UIVertex> Vertices = new List<UIVertex>();
        private const float Top = 1.08f;
        private const float Bottom = 0.9f;

        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive() || vh.currentVertCount == 0)
            {
                return;
            }
            Rect r = ((RectTransform)transform).rect;
            // A zero height would make the division below meaningless.
            if (r.height <= 0f)
            {
                return;
            }
            Vertices.Clear();
            vh.GetUIVertexStream(Vertices);
            for (int i = 0; i < Vertices.Count; i++)
            {
                UIVertex v = Vertices[i];
                float u = Mathf.Clamp01((v.position.y - r.yMin) / r.height);
                float k = Mathf.Lerp(Bottom, Top, u);
                Color32 c = v.color;
                v.color = new Color32(
                    (byte)Mathf.Min(255f, c.r * k),
                    (byte)Mathf.Min(255f, c.g * k),
                    (byte)Mathf.Min(255f, c.b * k),
                    c.a);
                Vertices[i] = v;
            }
            // GetUIVertexStream yields a triangle list, so the mesh is rebuilt from triangles.
            vh.Clear();
            vh.AddUIVertexTriangleStream(Vertices);
        }
    }
}
