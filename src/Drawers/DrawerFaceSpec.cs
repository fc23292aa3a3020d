using UnityEngine;

namespace TortaTra.Drawers
{
    /// <summary>
    /// Where on a drawer's face its contents are drawn, and over how much of it.
    /// </summary>
    internal class DrawerFaceSpec : MonoBehaviour
    {
        // Local position of the face on the piece.
        public Vector3 Anchor;

        /// <summary>
        /// How much of the front, in metres, the contents may cover.
        /// </summary>
        public Vector2 Size;

        /// <summary>
        /// True when the model already has a panel behind the contents, so no backing is drawn.
        /// </summary>
        public bool PanelTextured;
    }
}
