/*
 * Each frame, the accent ring is shown or hidden over one Selectable's Image to follow the shared
 * look and the button's interactable state. Mark attaches at most one copy to a button, and Awake
 * caches the button and its target Image. LateUpdate restyles the button whenever
 * CaltabexUi.Version changes, then hands the chosen state to Show, which creates the ring child
 * the first time it is needed and toggles it after that.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TortaTra.UI
{
    // Rings a button in the accent colour while it is not interactable, which
    // is how an option already chosen is shown. The disabled colour becomes
    // the chosen fill so the button does not look greyed out.
    internal sealed class CaltabexUiChosen : MonoBehaviour
    {
        /// <summary>
        /// Starts at -1 so the first LateUpdate always applies the current look, whatever value
        /// CaltabexUi.Version holds.
        /// </summary>
        private int _look = -1;

        private Selectable _button;
        private Image _image;
        private GameObject _mark;
        private bool _chosen;

        public static void Mark(Selectable button)
        {
            // A null or already-marked button is left alone, so calling Mark again adds nothing.
            if (button == null || button.GetComponent<CaltabexUiChosen>() != null)
            {
                return;
            }
            button.gameObject.AddComponent<CaltabexUiChosen>();
        }

        private void Awake()
        {
            _button = GetComponent<Selectable>();
            // Only an Image target graphic is handled; any other leaves _image null, and
            // LateUpdate then does nothing.
            _image = _button != null ? _button.targetGraphic as Image : null;
        }

        private void LateUpdate()
        {
            if (_button == null || _image == null)
            {
                return;
            }

            // A version change reapplies the window shading and, while the look is on, the chosen
            // fill as the disabled colour.
            if (_look != CaltabexUi.Version)
            {
                _look = CaltabexUi.Version;
                bool on = CaltabexUi.On;
                CaltabexUiDecor.Window(_image, on, 1f);
                if (on)
                {
                    ColorBlock blocks = _button.colors;
                    blocks.disabledColor = CaltabexUi.ChosenFill;
                    _button.colors = blocks;
                }
                bool chosen = on && !_button.interactable;
                // Storing the opposite value stops Show from returning early, so the ring's sprite
                // is picked again for the new look.
                _chosen = !chosen;
                Show(chosen);
                return;
            }

            // Between version changes only interactable is polled, and Show returns at once when
            // nothing changed.
            Show(CaltabexUi.On && !_button.interactable);
        }

        private void Show(bool chosen)
        {
            if (chosen == _chosen)
            {
                return;
            }
            _chosen = chosen;

            if (_mark == null)
            {
                // A button that has never been chosen gets no ring object at all.
                if (!chosen)
                {
                    return;
                }
                _mark = new GameObject("CaltabexUI Chosen", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
                _mark.layer = 5;
                _mark.transform.SetParent(transform, false);
                // Ignoring layout keeps the ring out of any layout group, so the anchors stretch
                // it over the whole button.
                _mark.GetComponent<LayoutElement>().ignoreLayout = true;
                RectTransform face = (RectTransform)_mark.transform;
                face.anchorMin = Vector2.zero;
                face.anchorMax = Vector2.one;
                face.offsetMin = face.offsetMax = Vector2.zero;
                Image shape = _mark.GetComponent<Image>();
                shape.sprite = CaltabexUiDecor.FrameFor(_image.sprite);
                shape.type = Image.Type.Sliced;
                shape.color = CaltabexUi.Accent;
                shape.raycastTarget = false;
            }
            else
            {
                // The button's sprite may have changed, so the frame radius is chosen again.
                _mark.GetComponent<Image>().sprite = CaltabexUiDecor.FrameFor(_image.sprite);
            }

            if (_mark.activeSelf != chosen)
            {
                _mark.SetActive(chosen);
            }
        }
    }
}
