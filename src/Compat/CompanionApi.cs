using System;
using System.Collections.Generic;
using TortaTra.Config;
using TortaTra.Core;
using TortaTra.Crafting;
using TortaTra.Drawers;
using TortaTra.Storage;
using TortaTra.UI;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TortaTra.Compat
{
    /// <summary>
    /// What the companion mod asks of this one.
    /// </summary>
    public static class CompanionApi
    {
        internal static void Hook()
        {
            TortaTraPanel.AddModTab("zenderen.valheim.betrcompanion", "bc", "CaltabexCompanion", 3);
            ExtraInventory.DrawsOwnPage = IsDezzysGear;
        }


        // --------------------------------------------------------------------------------------
        //  Stores
        // --------------------------------------------------------------------------------------

        /// <summary>
        /// Sends whatever of <paramref name="source"/> the chests and drawers already hold to
        /// them, taking only what is there; the rest stays. Returns items sent.
        /// </summary>
        public static int Store(Inventory source, Vector3 center, float range, int fromRow)
        {
            return QuickStack.StoreFrom(source, center, range, fromRow);
        }

        /// <summary>
        /// Every nearby drawer as its item and how many it holds.
        /// </summary>
        public static void Stored(Vector3 center, float range,
                                  Action<string, int> each)
        {
            if (each == null) {
                return;
            }
            DrawerIndex.CollectNearby(center, range, NearDrawers, true);
            foreach (Drawer drawer in NearDrawers) {
                string name = drawer != null ? drawer.ItemName : null;
                int count = drawer != null ? drawer.Count : 0;
                if (name != null && count > 0) {
                    each(name, count);
                }
            }
            NearDrawers.Clear();
        }

        /// <summary>
        /// <see cref="Stored"/> with each drawer's position.
        /// </summary>
        public static void StoredAt(Vector3 center, float range,
                                    Action<string, int, Vector3> each)
        {
            if (each == null) {
                return;
            }
            DrawerIndex.CollectNearby(center, range, NearDrawers, true);
            foreach (Drawer drawer in NearDrawers) {
                string name = drawer != null ? drawer.ItemName : null;
                int count = drawer != null ? drawer.Count : 0;
                if (name != null && count > 0) {
                    each(name, count, drawer.transform.position);
                }
            }
            NearDrawers.Clear();
        }

        /// <summary>Takes a stored amount back out of the nearby drawers.</summary>
        public static int Withdraw(Vector3 center, float range, string prefabName, int amount)
        {
            return DrawerIndex.Withdraw(center, range, prefabName, amount, null, true, true);
        }

        // --------------------------------------------------------------------------------------
        //  The players' buttons
        // --------------------------------------------------------------------------------------

        /// <summary>Marks one of the caller's buttons as a choice in the players' chosen look.</summary>
        public static void MarkChoice(Selectable button)
        {
            CaltabexUiChosen.Mark(button);
        }

        /// <summary>
        /// Adds a rule to the drop marks.
        /// </summary>
        public static void AddDropRule(Func<Inventory, Vector2i, ItemDrop.ItemData, bool> rule)
        {
            DropMark.Rules.Add(rule);
        }

        /// <summary>The players' button look over a field the caller made.</summary>
        public static void DressField(Image field, Color gameColour)
        {
            CaltabexUi.GroupField(field, null, gameColour);
            CaltabexUiDecor.Window(field, CaltabexUi.On, 0.5f);
        }

        /// <summary>The players' text colour on a text that belongs to the caller.</summary>
        public static void DressText(TMP_Text text)
        {
            if (text != null) {
                CaltabexUiSkin.Dress(text.gameObject, null, true, false);
            }
        }

        /// <summary>
        /// The current version of the players' look.
        /// </summary>
        public static int LookVersion => CaltabexUi.Version;

        /// <summary>
        /// A window in the players' own look.
        /// </summary>
        public static GameObject MakeWindow(Transform parent, float width, float height)
        {
            return CaltabexUi.Window(parent, width, height, false);
        }

        /// <summary>
        /// A piece of text in the players' own weight and colour ("Heading" or "Text").
        /// </summary>
        public static TMP_Text MakeLabel(string text, Transform parent, float size, bool heading)
        {
            return CaltabexUi.Label(text, parent, size, heading, heading ? CaltabexUi.Heading : CaltabexUi.Text, !heading);
        }

        // --------------------------------------------------------------------------------------
        //  The chest's page
        // --------------------------------------------------------------------------------------

        private static readonly List<Drawer> NearDrawers = new List<Drawer>(16);

        internal static bool IsDezzysGear(Container container)
        {
            return container != null && container.m_name == "$bc_dordalor";
        }

        /// <summary>The holder that is now on the chest's page, or nothing.</summary>
        public static RectTransform DordalorSlot => ExtraInventory.ChestSlot;

        /// <summary>Whether the chest's page is what the frame shows.</summary>
        public static bool DordalorShown => ExtraInventory.OwnPageShown;
    }
}
