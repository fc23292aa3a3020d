using System;
using System.Collections.Generic;
using TortaTra.Core;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TortaTra.UI;

/// <summary>
/// Stands the game's armour and weight cards in a window of their own beside the inventory. The window
/// touches the inventory's right edge, and each card lines up with a row of the player grid. Everything
/// moved is remembered and put back when the window is switched off.</summary>
internal static class InventoryColumn
{
	private const string Armour = "Armor"; // the ARMOUR card
	private const string Weight = "Weight"; // the WEIGHT card
	private const string Back = "bkg"; // a stat card's own box behind its words
	private const string Caption = "CaltabexUI Caption"; // a caption written over a card
	public const float Gap = 6f, Padding = 8f; // between the inventory's right edge and the window, and on either side of a slot
	private const float PaleBin = 0.35f; // an unarmed bin icon's share of its resting alpha

	private static InventoryGui _gui; // the inventory the panels below were found in
	private static RectTransform _armour, _weight; // the game's own ARMOUR and WEIGHT panels
	private static RectTransform _background; // the game's own box the inventory stands in
	private static RectTransform _side; // the window the cards stand in
	private static bool _on; // the window is up

	/// <summary>The window's left and right edges in world space, while it is showing.</summary>
	public static bool SideEdges(out float left, out float right)
	{
		left = right = 0f;
		if (!Active || _side == null || !_side.gameObject.activeInHierarchy) return false;
		// Corners 0 and 2 are the bottom-left and top-right. The buffer is shared, so this must
		// not run alongside another read of it.
		_side.GetWorldCorners(Corners);
		left = Corners[0].x;
		right = Corners[2].x;
		return true;
	}

	/// <summary>Whether the window is up.</summary>
	public static bool Active => CaltabexUi.On && _on;

	private static void Update(InventoryGui gui)
	{
		if (_gui != gui)
		{
			_gui = gui;
			var column = gui.m_player;
			_armour = column.Find(Armour) as RectTransform;
			_weight = column.Find(Weight) as RectTransform;
			_background = column.Find("Bkg") as RectTransform;
			_side = null; // remade below once something needs it
			// -1 never equals a real version, so the switch below always runs for a newly found
			// inventory.
			_look = -1; // forces the switch below for the new inventory
		}
		// A change of look or of language rebuilds the cards' words.
		if (_look != CaltabexUi.Version || _language != Loc.Version)
		{
			_look = CaltabexUi.Version;
			_language = Loc.Version;
			Switch(CaltabexUi.On);
		}
		if (!_on) return;
		Frame();
		Stand(_armour, 0, null);
		Stand(_weight, 1, null);
	}

	/// <summary>Turns the window on or off, dressing the cards for it or giving them back to the game.</summary>
	private static void Switch(bool on)
	{
		// The window stays off, even with the feature on, while the inventory's box or the player
		// grid is missing, because Frame and Slot measure against both.
		_on = on && _background != null && _gui.m_playerGrid != null;
		if (_on)
		{
			if (_side == null) _side = MakeSide();
			Words(_armour, Loc.T("inv.armour"), true);
			Words(_weight, Loc.T("inv.weight"), true);
		}
		else
		{
			Words(_armour, null, false);
			Words(_weight, null, false);
			Release(_armour);
			Release(_weight);
		}
		// SetActive is called only when the state differs.
		if (_side != null && _side.gameObject.activeSelf != _on) _side.gameObject.SetActive(_on);
	}

	/// <summary>Builds the window, under the inventory's own buttons and beside its box.</summary>
	private static RectTransform MakeSide()
	{
		var go = new GameObject("CaltabexUI Side", typeof(RectTransform), typeof(Image));
		go.layer = _background.gameObject.layer;
		var rt = (RectTransform)go.transform;
		rt.SetParent(_background.parent, false);
		// As the first sibling, the window is drawn before the inventory's own buttons and so sits
		// beneath them.
		rt.SetAsFirstSibling();
		rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
		rt.pivot = new Vector2(0.5f, 0.5f);
		var image = go.GetComponent<Image>();
		image.sprite = CaltabexUiDecor.WindowSprite();
		image.type = Image.Type.Sliced;
		image.color = CaltabexUi.PanelColour;
		image.raycastTarget = false;
		CaltabexUiDecor.Window(image, true, 1f);
		return rt;
	}

	/// <summary>The window for this frame: beside the inventory's right edge by a Gap, one slot and its padding across and as tall as the inventory's box.</summary>
	private static void Frame()
	{
		if (_side == null || _side.parent is not RectTransform parent) return;
		var background = _background.rect;
		// This is the box's bottom-right corner and the next line its top-right, both in the
		// parent's space. Their y values give the window's height.
		var bottomRight = parent.InverseTransformPoint(_background.TransformPoint(new Vector3(background.xMax, background.yMin, 0f)));
		var topRight = parent.InverseTransformPoint(_background.TransformPoint(new Vector3(background.xMax, background.yMax, 0f)));
		var slot = SlotSize();
		var full = new Vector2(slot.x + Padding * 2, topRight.y - bottomRight.y);
		// A size is written only when it differs by more than 0.1 units, so a steady layout is not
		// rewritten every frame.
		if ((_side.sizeDelta - full).sqrMagnitude > 0.01f) _side.sizeDelta = full;
		// The window's centre is half its width past the gap. With the box's right edge at 300, a
		// Gap of 6 and a width of 80, the centre x is 346.
		var position = new Vector2(bottomRight.x + Gap + full.x * 0.5f, (bottomRight.y + topRight.y) * 0.5f);
		var centre = parent.rect.center;
		// The anchors sit at the parent's middle, so the anchored position is the offset from the
		// parent rect's centre.
		var want = position - centre;
		if ((_side.anchoredPosition - want).sqrMagnitude > 0.01f) _side.anchoredPosition = want;
	}

	/// <summary>A grid slot's size in the window's parent's space, or 64x64 where there is none to measure.</summary>
	private static Vector2 SlotSize()
	{
		var slot = Slot(0);
		// 64x64 stands in when no slot, window or parent can be measured.
		if (slot == null || _side == null || _side.parent == null) return new Vector2(64f, 64f);
		var bottomLeft = _side.parent.InverseTransformPoint(slot.TransformPoint(new Vector3(slot.rect.xMin, slot.rect.yMin, 0f)));
		var topRight = _side.parent.InverseTransformPoint(slot.TransformPoint(new Vector3(slot.rect.xMax, slot.rect.yMax, 0f)));
		return new Vector2(Mathf.Abs(topRight.x - bottomLeft.x), Mathf.Abs(topRight.y - bottomLeft.y));
	}

	/// <summary>The last slot of a grid row; a negative row counts the shown rows up from the bottom.</summary>
	private static RectTransform Slot(int row)
	{
		var grid = _gui != null ? _gui.m_playerGrid : null;
		var slots = grid != null ? Elements(grid) : null;
		var inventory = grid != null ? grid.GetInventory() : null;
		if (slots == null || inventory == null) return null;
		var width = inventory.GetWidth();
		var height = inventory.GetHeight();
		// Row r's last slot sits at index r * width + width - 1. With a width of 8, row 1 is index
		// 15. An index past the list gives null.
		if (row >= 0) return SlotAt(slots, row * width + width - 1);
		for (var i = height - 1; i >= 0; i--)
		{
			var slot = SlotAt(slots, i * width + width - 1);
			// A negative row counts up through the shown rows only: -1 returns the lowest row
			// whose last slot is shown, -2 the one above it. Rows scrolled out of the box are
			// skipped.
			if (slot != null && Shown(slot) && ++row == 0) return slot;
		}
		return null;
	}

	private static RectTransform SlotAt(List<InventoryElement> slots, int index)
	{
		if (index < 0 || index >= slots.Count || slots[index] == null) return null;
		return (RectTransform)slots[index].transform;
	}

	/// <summary>Whether a slot is active and its middle lies inside the inventory's box.</summary>
	private static bool Shown(RectTransform slot)
	{
		if (!slot.gameObject.activeInHierarchy || _background == null) return false;
		var local = _background.InverseTransformPoint(slot.TransformPoint(slot.rect.center));
		return _background.rect.Contains(new Vector2(local.x, local.y));
	}

	/// <summary>Stands a card in the window, sized like a grid slot and level with the given row.</summary>
	public static void Stand(RectTransform chip, int row, Color? tile)
	{
		if (chip == null || _side == null) return;
		var slot = Slot(row);
		if (slot == null) return;
		Keep(chip);
		// The card's own box is stretched over the whole card and tinted where a tile colour is asked for.
		var back = chip.Find(Back);
		var image = back != null ? back.GetComponent<Image>() : null;
		if (image != null)
		{
			var ground = (RectTransform)back;
			Keep(ground);
			if (ground.anchorMin != Vector2.zero) ground.anchorMin = Vector2.zero;
			if (ground.anchorMax != Vector2.one) ground.anchorMax = Vector2.one;
			if (ground.sizeDelta != Vector2.zero) ground.sizeDelta = Vector2.zero;
			if (ground.anchoredPosition != Vector2.zero) ground.anchoredPosition = Vector2.zero;
			// The box is restyled here every time the card is stood, before any tile colour is
			// applied.
			if (!Tints.ContainsKey(image)) Tints[image] = image.color;
			CaltabexUi.GroupField(image, image.sprite, Tints[image]);
			if (tile.HasValue && image.color != tile.Value)
				image.color = tile.Value;
		}
		// The card's size: the slot's box in the card's parent's space.
		var frame = chip.parent;
		var bottomLeft = frame.InverseTransformPoint(slot.TransformPoint(new Vector3(slot.rect.xMin, slot.rect.yMin, 0f)));
		var topRight = frame.InverseTransformPoint(slot.TransformPoint(new Vector3(slot.rect.xMax, slot.rect.yMax, 0f)));
		var want = new Vector2(Mathf.Abs(topRight.x - bottomLeft.x), Mathf.Abs(topRight.y - bottomLeft.y));
		if ((chip.sizeDelta - want).sqrMagnitude > 0.01f) chip.sizeDelta = want;
		// The middle: the row's own height, read at the window's centreline.
		var slotMiddle = slot.TransformPoint(slot.rect.center);
		var line = _side.TransformPoint(_side.rect.center);
		// The card takes its x from the window's centreline and its y from the slot's middle, so
		// it lines up with that row.
		var at = new Vector3(line.x, slotMiddle.y, 0f);
		var had = chip.TransformPoint(chip.rect.center);
		var delta = at - had;
		delta.z = 0f;
		// The card is moved in world space by the x and y difference only, leaving its depth as it
		// was.
		if (delta.sqrMagnitude > 0.0001f) chip.position += delta;
	}

	/// <summary>Stands a bin at the bottom shown row, tinted while armed and its icon faded while not.</summary>
	public static void StandBin(RectTransform chip, Image icon, bool armed, Color rest)
	{
		Stand(chip, -1, armed ? Armed : (Color?)null);
		if (icon == null) return;
		// While unarmed, the icon keeps its colour at a fraction of its alpha: a resting alpha of
		// 1 becomes 0.35.
		var target = armed ? rest : new Color(rest.r, rest.g, rest.b, rest.a * PaleBin);
		if (icon.color != target) icon.color = target;
	}

	/// <summary>Puts a card and its box back where they were before the window moved them.</summary>
	public static void Release(RectTransform chip)
	{
		if (chip == null) return;
		// The card's box is restored along with the card, since Stand stretched both.
		if (chip.Find(Back) is RectTransform ground) Restore(ground);
		Restore(chip);
	}

	/// <summary>Writes a caption over a card and lays its value out under it, or takes both back off.</summary>
	private static void Words(RectTransform chip, string words, bool on)
	{
		if (chip == null) return;
		// The cards' own icons are hidden while the window shows captions and come back when it is
		// switched off.
		foreach (var icon in chip.GetComponentsInChildren<Image>(true))
			if (icon.transform != chip && icon.transform.name.EndsWith("_icon"))
				icon.enabled = !on;
		foreach (var label in chip.GetComponentsInChildren<TMP_Text>(true))
		{
			if (label.name == Caption) continue; // the caption is placed on its own
			var rect = label.rectTransform;
			Keep(rect);
			// Alignment and inset are remembered at first so they can be put back.
			if (!Aligned.ContainsKey(label)) Aligned[label] = label.alignment;
			if (!Margins.ContainsKey(label)) Margins[label] = label.margin;
			if (on)
			{
				// The value keeps to the band from 8% to 52% of the card's height. The caption
				// takes 52% to 92% above it.
				rect.anchorMin = new Vector2(0f, 0.08f); rect.anchorMax = new Vector2(1f, 0.52f); // the lower half of the card
				rect.sizeDelta = Vector2.zero; rect.anchoredPosition = Vector2.zero;
				label.alignment = TextAlignmentOptions.Center;
				label.margin = Vector4.zero;
			}
			else
			{
				Restore(rect);
				label.alignment = Aligned[label];
				label.margin = Margins[label];
			}
		}
		var caption = chip.Find(Caption) as RectTransform;
		if (!on)
		{
			// The caption is only hidden, and the same object is found and reused the next time
			// the window is switched on.
			if (caption != null) caption.gameObject.SetActive(false);
			return;
		}
		// The caption stands in the upper half of the card, above the value.
		var captionText = caption != null ? caption.GetComponent<TMP_Text>() : null;
		if (captionText == null)
		{
			captionText = CaltabexUi.Label("", chip, 12f, false, CaltabexUi.Muted);
			captionText.name = Caption;
			captionText.alignment = TextAlignmentOptions.Center;
			captionText.raycastTarget = false;
			var captionRect = captionText.rectTransform;
			captionRect.anchorMin = new Vector2(0f, 0.52f); captionRect.anchorMax = new Vector2(1f, 0.92f);
			captionRect.offsetMin = captionRect.offsetMax = Vector2.zero;
		}
		captionText.gameObject.SetActive(true);
		if (captionText.text != words) captionText.text = words;
	}

	/// <summary>Remembers a rect's place the first time it is moved.</summary>
	private static void Keep(RectTransform rect)
	{
		// Only the first place is kept, so later moves never replace the game's own layout, and
		// Restore always returns to it.
		if (rect == null || Kept.ContainsKey(rect)) return;
		Kept[rect] = new Place { Size = rect.sizeDelta, Position = rect.anchoredPosition, AnchorMin = rect.anchorMin, AnchorMax = rect.anchorMax };
	}

	/// <summary>Puts a rect back at its remembered place.</summary>
	private static void Restore(RectTransform rect)
	{
		if (rect == null || !Kept.TryGetValue(rect, out var place)) return;
		rect.anchorMin = place.AnchorMin;
		rect.anchorMax = place.AnchorMax;
		rect.sizeDelta = place.Size;
		rect.anchoredPosition = place.Position;
	}

	private static readonly Color Armed = new Color(0.62f, 0.2f, 0.16f, 1f); // an armed bin's tile
	private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> Elements = AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");
	private static readonly Dictionary<RectTransform, Place> Kept = new Dictionary<RectTransform, Place>(); // each rect's own place before the window moved it
	private static readonly Dictionary<TMP_Text, TextAlignmentOptions> Aligned = new Dictionary<TMP_Text, TextAlignmentOptions>(); // a kept word's alignment, asked once
	private static readonly Dictionary<TMP_Text, Vector4> Margins = new Dictionary<TMP_Text, Vector4>(); // and its inset, asked once
	private static readonly Dictionary<Image, Color> Tints = new Dictionary<Image, Color>(); // a card box's own colour before any tile tinted it
	private static int _look = -1; // the look the window was built to
	private static int _language = -1; // the language the words were written in
	private static readonly Vector3[] Corners = new Vector3[4];

	[HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
	private static class UpdatePatch
	{
		private static void Postfix(InventoryGui __instance)
		{
			try
			{
				Update(__instance);
			}
			catch (Exception e)
			{
				Log.Warning("The window beside the inventory could not be laid out: " + e.Message);
				// Marking the current look as built means the next frame does not rerun the
				// switch, so after a failure the window stays off until the look or the language
				// changes again.
				_look = CaltabexUi.Version;
				_on = false;
			}
		}
	}

	private struct Place
	{
		public Vector2 Size;
		public Vector2 Position;
		public Vector2 AnchorMin;
		public Vector2 AnchorMax;
	}
}
