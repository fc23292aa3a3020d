using System;
using System.Collections;
using System.Reflection;
using TortaTra.Config;
using TortaTra.Core;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TortaTra.UI;

/// <summary>
/// A destroy target shown with the inventory's player panel.
/// Dropping the item being held on this control discards it. Its icon is the packed
/// file trash.png when it can be read, a game sprite when that is all there is, and
/// the localised label when there is no icon at all.
/// When InventoryColumn is active the bin stands in that column; otherwise it sits
/// between the Armor and Weight panels when there is room, or just below them, and
/// follows them.
/// </summary>
internal static class TrashBin
{
    private const string ObjectName = "EW_Trash";
    private const string ArmourChip = "Armor";
    private const string WeightChip = "Weight";
    private const string IconChild = "armor_icon";
    private const string TextChild = "ac_text";
    private const float ChipGap = 4f;
    private const string IconFile = "trash.png";
    private const string FallbackIcon = "trash_icon";
    private const string Sound = "Smash_TorchBreak1";
    private static readonly Color ArmedColour = new(1f, 0.25f, 0.2f);

    private static Sprite _fileIcon;
    private static bool _fileMissing;
    private static Sprite _vanillaIcon;

    private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem =
        AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
    private static readonly AccessTools.FieldRef<InventoryGui, Inventory> DragInventory =
        AccessTools.FieldRefAccess<InventoryGui, Inventory>("m_dragInventory");
    private static readonly AccessTools.FieldRef<InventoryGui, int> DragAmount =
        AccessTools.FieldRefAccess<InventoryGui, int>("m_dragAmount");
    private static readonly MethodInfo ClearDrag = AccessTools.Method(
        typeof(InventoryGui), "SetupDragItem");

    [HarmonyPatch(typeof(InventoryGui), "UpdateItemDrag")]
    private static class DragUpdatePatch
    {
        private static void Prefix(InventoryGui __instance)
        {
            // Runs before the game handles the press, so a left press or release over the bin
            // discards first. A held right button or the pad's B button means a split or cancel,
            // so nothing is thrown away.
            if (ZInput.IsMouseActive() && !ZInput.GetMouseButton(1) && !ZInput.GetButton("JoyButtonB")
                && (ZInput.GetMouseButtonDown(0) || ZInput.GetMouseButtonUp(0)) && CanReceive(__instance))
            {
                Discard();
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnDropOutside")]
    private static class OutsideDropPatch
    {
        /// <summary>
        /// Returning false stops the game's own drop-outside handling whenever the pointer is over
        /// the bin, even when a right or B press blocks the discard. This keeps an item let go over
        /// the bin from ending up on the ground.
        /// </summary>
        private static bool Prefix(InventoryGui __instance)
        {
            if (!CanReceive(__instance))
            {
                return true;
            }
            if (!ZInput.GetMouseButton(1) && !ZInput.GetButton("JoyButtonB"))
            {
                Discard();
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
    private static class ShowPatch
    {
        private static void Postfix(InventoryGui __instance)
        {
            Build(__instance);
        }
    }

    private static bool CanReceive(InventoryGui gui)
    {
        // Every condition must hold at once: the add-on and its setting on, the mouse in use, the
        // menu open, a live bin, an item held and the pointer over the bin.
        return gui != null
            && Plugin.Active
            && Cfg.TrashBin.Value
            && ZInput.IsMouseActive()
            && InventoryGui.IsVisible()
            && _bin != null
            && _bin.isActiveAndEnabled
            && DragItem.Invoke(gui) != null
            && _bin.Over();
    }

    private static Bin _bin;

    private static void Build(InventoryGui gui)
    {
        // Without SetupDragItem the held item cannot be let go of, so no bin is built at all.
        if (gui == null || gui.m_player == null || ClearDrag == null)
        {
            return;
        }
        Transform player = gui.m_player.transform;
        Transform existing = player.Find(ObjectName);
        // Show runs each time the menu opens; a bin already there is only re-dressed, never built
        // twice.
        if (existing != null)
        {
            Dress(existing, LoadIcon());
            return;
        }
        RectTransform armour = player.Find(ArmourChip) as RectTransform;
        if (armour == null)
        {
            Log.Warning("The inventory has no Armor panel to copy, so the bin cannot be built.");
            return;
        }
        RectTransform weight = player.Find(WeightChip) as RectTransform;
        // A copy of the armour panel matches the game's own look and size without building a frame
        // from nothing.
        RectTransform bin = UnityEngine.Object.Instantiate(armour, player);
        bin.name = ObjectName;
        CaltabexUiSkin.DressCopy(bin.gameObject, armour.gameObject);
        // Sibling index 0 draws the copy beneath its neighbours; the sorting canvas set in Sort
        // lifts the click cover back above them.
        bin.SetSiblingIndex(0);
        Sprite icon = LoadIcon();
        Image glyph = Dress(bin, icon);
        bin.gameObject.AddComponent<Bin>().Bind(Target(bin), glyph, armour, weight);
    }

    /// <summary>
    /// Fits a copy of the armour chip out to be the bin: the label is cleared when
    /// there is a picture and shows the localised label when there is none, in which
    /// case the icon is hidden. Returns the icon Image so its colour can answer for it,
    /// or null when there is no icon to answer with.
    /// </summary>
    private static Image Dress(Transform chip, Sprite picture)
    {
        Transform text = chip.Find(TextChild);
        TMP_Text label = text != null ? text.GetComponent<TMP_Text>() : null;
        if (label != null)
        {
            label.text = picture != null ? string.Empty : Loc.T("trash.label");
        }
        Transform icon = chip.Find(IconChild);
        Image image = icon != null ? icon.GetComponent<Image>() : null;
        if (image == null)
        {
            return null;
        }
        if (picture == null)
        {
            image.gameObject.SetActive(false);
            return null;
        }
        // Every property the armour icon might carry is reset so that only the bin picture shows,
        // centred at 36 by 36.
        image.sprite = picture;
        image.overrideSprite = null;
        image.color = Color.white;
        image.material = null;
        image.type = Image.Type.Simple;
        image.preserveAspect = true;
        // The icon takes no clicks, so presses fall through to the transparent cover.
        image.raycastTarget = false;
        RectTransform iconrect = image.rectTransform;
        iconrect.anchorMax = new Vector2(0.5f, 0.5f);
        iconrect.anchorMin = new Vector2(0.5f, 0.5f);
        iconrect.pivot = new Vector2(0.5f, 0.5f);
        iconrect.anchoredPosition = Vector2.zero;
        iconrect.sizeDelta = new Vector2(36f, 36f);
        return image;
    }

    private static Canvas Target(Transform chip)
    {
        // Its own Canvas and GraphicRaycaster let the cover sort above panels drawn later. The
        // invisible Image gives the raycaster something to hit.
        var go = new GameObject("EW_TrashTarget", typeof(RectTransform), typeof(Canvas),
            typeof(GraphicRaycaster), typeof(Image), typeof(Button), typeof(UIDragHandler));
        RectTransform target = (RectTransform)go.transform;
        target.SetParent(chip, false);
        target.anchorMin = Vector2.zero;
        target.anchorMax = Vector2.one;
        target.offsetMin = target.offsetMax = Vector2.zero;
        go.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
        // Both a click and a drag release end in Discard, and Discard checks for a held item, so
        // the two paths can both fire safely.
        go.GetComponent<Button>().onClick.AddListener(Discard);
        go.GetComponent<UIDragHandler>().m_onReleasedOn += _ => Discard();
        return go.GetComponent<Canvas>();
    }

    private static void Discard()
    {
        InventoryGui gui = InventoryGui.instance;
        if (gui == null || !Plugin.Active || !Cfg.TrashBin.Value || !InventoryGui.IsVisible()
            || ZInput.GetMouseButton(1) || ZInput.GetButton("JoyButtonB"))
        {
            return;
        }
        ItemDrop.ItemData dragged = DragItem.Invoke(gui);
        Inventory source = DragInventory.Invoke(gui);
        // The held item must still be in the inventory it came from, with a positive stack and
        // amount, before anything is removed.
        if (dragged == null || source == null || !source.ContainsItem(dragged)
            || dragged.m_stack <= 0 || DragAmount.Invoke(gui) <= 0)
        {
            return;
        }
        // Clamped to the stack, so a drag amount larger than the stack removes no more than there
        // is.
        int amount = Mathf.Min(DragAmount.Invoke(gui), dragged.m_stack);
        // The drag is cleared first, so the cursor no longer holds an item that is about to be
        // removed.
        ClearDrag.Invoke(gui, new object[] { null, null, 1 });
        Player player = Player.m_localPlayer;
        // The item is unequipped only when the whole stack goes; a partial discard leaves what
        // remains equipped.
        if (amount == dragged.m_stack && player != null)
        {
            player.RemoveEquipAction(dragged);
            player.UnequipItem(dragged, false);
        }
        if (!source.RemoveItem(dragged, amount))
        {
            Log.Warning("Trash bin could not remove the held item from its inventory.");
            return;
        }
        Log.Debug($"Trash bin removed {amount} x {dragged.m_shared.m_name}.");
        // Counts kept in ItemSources would go stale once items vanish without the usual path.
        ItemSources.InvalidateCounts();
        Play();
    }

    private static Sprite LoadIcon()
    {
        Sprite file = FileIcon();
        if (file != null)
        {
            return file;
        }
        if (_vanillaIcon != null)
        {
            return _vanillaIcon;
        }
        _vanillaIcon = GUIManager.Instance.GetSprite(FallbackIcon);
        if (_vanillaIcon == null)
        {
            Log.Warning("trash.png is missing and the game has no icon called \"" + FallbackIcon
                + "\", so the bin keeps its label.");
        }
        return _vanillaIcon;
    }

    /// <summary>Fades the shared voice out once the loud part has played.</summary>
    private class Cutter : MonoBehaviour
    {
        public void CutAfter(AudioSource source)
        {
            StopAllCoroutines();
            StartCoroutine(Cut(source));
        }

        private IEnumerator Cut(AudioSource source)
        {
            // With 0.5 and 0.06 the fade starts 0.44 s in and ends near 0.5 s. Real time is used,
            // so a paused or slowed game does not stretch it.
            yield return new WaitForSecondsRealtime(MaxSeconds - FadeSeconds);
            for (float spent = 0f; spent < FadeSeconds; spent += Time.unscaledDeltaTime)
            {
                if (source == null)
                {
                    yield break;
                }
                source.volume = Mathf.Lerp(Volume, 0f, spent / FadeSeconds);
                yield return null;
            }
            if (source != null)
            {
                source.Stop();
                // The volume is put back because the same source plays the next discard.
                source.volume = Volume;
            }
        }
    }

    private static AudioSource _speaker;
    private static Cutter _cutter;
    private static AudioClip _clip;

    /// <summary>
    /// How long the loud part of the sound runs: the crunch and the glass, which is
    /// all of "Smash_TorchBreak1" that is worth hearing.
    /// </summary>
    private const float MaxSeconds = 0.5f;
    private const float FadeSeconds = 0.06f;
    private const float Volume = 0.15f;

    /// <summary>
    /// Plays the game's own destruction sound through one shared voice on the
    /// menu's mixer, cut short after its loud part. Stays quiet when no sound is found.
    /// </summary>
    private static void Play()
    {
        AudioClip clip = Clip();
        if (clip == null)
        {
            return;
        }
        if (_speaker == null)
        {
            var go = new GameObject("EW_TrashSpeaker");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _speaker = go.AddComponent<AudioSource>();
            _speaker.playOnAwake = false;
            _speaker.loop = false;
            _speaker.spatialBlend = 0f;
            _speaker.bypassReverbZones = true;
            if (AudioMan.instance != null)
            {
                _speaker.outputAudioMixerGroup = AudioMan.instance.m_guiMixer;
            }
            _cutter = go.AddComponent<Cutter>();
        }
        // One shared voice: a new discard cuts off the last sound instead of stacking on it.
        _speaker.Stop();
        _speaker.clip = clip;
        _speaker.volume = Volume;
        _speaker.Play();
        // Clips no longer than 0.5 s play out whole without any fade.
        if (_cutter != null && clip.length > MaxSeconds)
        {
            _cutter.CutAfter(_speaker);
        }
    }

    private static AudioClip Clip()
    {
        if (_clip != null)
        {
            return _clip;
        }
        _clip = Named(Sound);
        if (_clip == null)
        {
            Log.Warning("The game has no sound called \"" + Sound
                + "\", so the bin picks one.");
            _clip = Guessed();
        }
        return _clip;
    }

    private static AudioClip Named(string name)
    {
        // Searches every loaded clip, including ones not in a scene. The lookup ignores case, and
        // the result is cached by Clip.
        foreach (AudioClip clip in Resources.FindObjectsOfTypeAll<AudioClip>())
        {
            if (clip != null && string.Equals(clip.name, name, StringComparison.OrdinalIgnoreCase))
            {
                return clip;
            }
        }
        return null;
    }

    /// <summary>
    /// Words looked for, in order, in the names of the loaded sounds when the
    /// named one is missing.
    /// </summary>
    private static readonly string[] SoundWords =
        { "destroy", "break", "smash", "shatter", "crush", "crack" };

    private static AudioClip Guessed()
    {
        AudioClip[] all = Resources.FindObjectsOfTypeAll<AudioClip>();
        // Word order wins over clip order: any clip naming "destroy" beats every clip that only
        // names "break".
        foreach (string word in SoundWords)
        {
            foreach (AudioClip clip in all)
            {
                if (clip != null && clip.name != null
                    && clip.name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    Log.Info("Trash bin sound: " + clip.name
                        + ". Set another under Interface, or \"off\" for silence.");
                    return clip;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// The bin's own picture, the packed trash.png, read once and cut to the pixels
    /// that carry the drawing.
    /// </summary>
    private static Sprite FileIcon()
    {
        // The missing flag stops a failed read from being tried again every time the menu opens.
        if (_fileIcon != null || _fileMissing)
        {
            return _fileIcon;
        }
        Texture2D texture = Packed.Texture(IconFile, false);
        if (texture == null)
        {
            _fileMissing = true;
            Log.Warning("trash.png could not be read; falling back to a game icon.");
            return null;
        }
        _fileIcon = Sprite.Create(texture, VisibleRect(texture), new Vector2(0.5f, 0.5f));
        return _fileIcon;
    }

    /// <summary>
    /// The rectangle is cut to the pixels that carry the drawing, so the bin stands
    /// in the middle of its slot rather than in the middle of the transparent box
    /// around it.
    /// </summary>
    private static Rect VisibleRect(Texture2D texture)
    {
        Color32[] pixels = texture.GetPixels32();
        int left = texture.width, right = -1, bottom = texture.height, top = -1;
        for (int y = 0; y < texture.height; y++)
        {
            for (int x = 0; x < texture.width; x++)
            {
                // Pixels with alpha below 16 of 255 count as empty, so a faint fringe does not
                // widen the box.
                if (pixels[y * texture.width + x].a < 16)
                {
                    continue;
                }
                left = Mathf.Min(left, x);
                right = Mathf.Max(right, x);
                bottom = Mathf.Min(bottom, y);
                top = Mathf.Max(top, y);
            }
        }
        // A fully transparent picture leaves right at -1, below left, so the whole texture is used
        // instead.
        if (right < left)
        {
            return new Rect(0f, 0f, texture.width, texture.height);
        }
        // Bounds are inclusive: with pixels found from x 3 to 28 the width is 28 - 3 + 1 = 26.
        return new Rect(left, bottom, right - left + 1, top - bottom + 1);
    }

    private class Bin : MonoBehaviour
    {
        private Canvas _target;
        private Image _icon;
        private RectTransform _chip;
        private RectTransform _armour;
        private RectTransform _weight;
        private bool _sorted;
        private bool _inColumn;
        private bool _armed;
        private bool _shown = true;
        private Color _rest = Color.white;

        public void Bind(Canvas target, Image icon, RectTransform armour, RectTransform weight)
        {
            // The most recently bound bin becomes the one that CanReceive and Discard consult.
            _bin = this;
            _target = target;
            _icon = icon;
            _chip = (RectTransform)transform;
            _armour = armour;
            _weight = weight;
            if (icon != null)
            {
                _rest = icon.color;
            }
            Follow();
        }

        private void OnDestroy()
        {
            // Only clears the shared pointer if it still points here, so a newer bin is not
            // forgotten.
            if (_bin == this)
            {
                _bin = null;
            }
        }

        /// <summary>
        /// Hands the bin to InventoryColumn when that layout is active; otherwise
        /// centres it between the Armor and Weight panels when it fits there, or
        /// places it just below them.
        /// </summary>
        private void Follow()
        {
            if (_armour == null || _chip == null)
            {
                return;
            }
            if (InventoryColumn.Active)
            {
                InventoryColumn.StandBin(_chip, _icon, _armed, _rest);
                _inColumn = true;
                return;
            }
            // When the column layout ends, the chip is taken back, and its colour is restored
            // before it returns to free placement.
            if (_inColumn)
            {
                InventoryColumn.Release(_chip);
                if (_icon != null)
                {
                    _icon.color = _armed ? ArmedColour : _rest;
                }
                _inColumn = false;
            }
            if (_weight != null)
            {
                Vector3 gapTop = _armour.TransformPoint(new Vector3(_armour.rect.center.x, _armour.rect.yMin, 0f));
                Vector3 bottom = _weight.TransformPoint(new Vector3(_weight.rect.center.x, _weight.rect.yMax, 0f));
                Vector3 me = _chip.TransformPoint(_chip.rect.center);
                float height = _chip.TransformVector(new Vector3(0f, _chip.rect.height, 0f)).y;
                float clearance = gapTop.y - bottom.y;
                float gap = _armour.TransformVector(new Vector3(0f, ChipGap, 0f)).y;
                // It fits between the panels only with one ChipGap of space above and below it,
                // all measured in world units.
                if (clearance >= height + 2f * gap)
                {
                    Vector3 offset = new Vector3(gapTop.x, (gapTop.y + bottom.y) * 0.5f, me.z) - me;
                    // Tiny offsets are skipped so the position is not rewritten every frame for no
                    // change.
                    if (offset.sqrMagnitude > 0.0001f)
                    {
                        _chip.position += offset;
                    }
                    return;
                }
            }
            RectTransform above = _weight != null ? _weight : _armour;
            Vector3 top = above.TransformPoint(new Vector3(above.rect.center.x, above.rect.yMin, 0f));
            Vector3 chipTop = _chip.TransformPoint(new Vector3(_chip.rect.center.x, _chip.rect.yMax, 0f));
            Vector3 rise = above.TransformVector(new Vector3(0f, ChipGap, 0f));
            // The chip's top edge is placed one gap below the lower edge of Weight, or of Armor
            // when there is no Weight panel.
            Vector3 delta = top - rise - chipTop;
            if (delta.sqrMagnitude > 0.0001f)
            {
                _chip.position += delta;
            }
        }

        private void LateUpdate()
        {
            // Every frame rather than on a change, so the bin keeps up when the panels move.
            Follow();
        }

        /// <summary>
        /// Waits one frame, then lifts the bin's clickable cover above its neighbours.
        /// </summary>
        private IEnumerator Start()
        {
            // Waiting one frame lets the copied hierarchy settle before the canvas sorting is
            // changed.
            yield return null;
            Sort();
        }

        private void Update()
        {
            Show(Plugin.Active && Cfg.TrashBin.Value);
            if (!_shown)
            {
                return;
            }
            // The bin only asks when there is something to throw away: the icon
            // stays the ordinary vanilla colour until an item is actually picked
            // up, and turns red under the cursor while it is held.
            Arm(_icon != null && Holding() && Over());
        }

        private void Sort()
        {
            if (_sorted || _target == null)
            {
                return;
            }
            _sorted = true;
            // A sorting order of 1 puts the cover's canvas above siblings that use the default
            // order.
            _target.overrideSorting = true;
            _target.sortingOrder = 1;
        }

        /// <summary>
        /// Hides or shows every graphic and the raycaster without losing the wiring,
        /// so switching the bin off and on again keeps the drop target.
        /// </summary>
        private void Show(bool show)
        {
            if (show == _shown)
            {
                return;
            }
            _shown = show;
            // Includes inactive children, so graphics enabled later keep the same on or off state.
            Graphic[] all = GetComponentsInChildren<Graphic>(true);
            foreach (Graphic graphic in all)
            {
                graphic.enabled = show;
            }
            if (_target != null)
            {
                GraphicRaycaster catcher = _target.GetComponent<GraphicRaycaster>();
                if (catcher != null)
                {
                    catcher.enabled = show;
                }
            }
        }

        private void Arm(bool armed)
        {
            // The colour is written only on a change, which leaves the column layout free to set
            // it otherwise.
            if (armed == _armed)
            {
                return;
            }
            _armed = armed;
            _icon.color = armed ? ArmedColour : _rest;
        }

        private static bool Holding()
        {
            InventoryGui gui = InventoryGui.instance;
            return gui != null && DragItem.Invoke(gui) != null;
        }

        /// <summary>
        /// Whether the pointer is over the bin's clickable cover.
        /// </summary>
        public bool Over()
        {
            if (_target == null)
            {
                return false;
            }
            RectTransform rect = (RectTransform)_target.transform;
            Canvas canvas = GetComponentInParent<Canvas>();
            // An overlay canvas takes no camera, while other render modes need the canvas camera
            // to map the pointer position.
            Camera camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera
                : null;
            return RectTransformUtility.RectangleContainsScreenPoint(rect, ZInput.pointerPosition, camera);
        }
    }
}
