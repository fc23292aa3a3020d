/*
 * Adds to an item's tooltip how the hovered item differs from the local player's matching worn or
 * held item. The GetTooltip postfix finds that item through Counterpart, then Compare writes rows
 * into one shared StringBuilder through Line. Each row shows the hovered value minus the worn
 * value, green when better and red when worse. A row is left out when the difference is under
 * 0.05, and nothing is added when no row remains. The builder is static and cleared at the start
 * of each Compare.
 */
using System.Globalization;
using System.Text;
using TortaTra.Config;
using TortaTra.Core;
using HarmonyLib;

namespace TortaTra.Info
{
    /// <summary>
    /// Under an item's tooltip, how it stands against the matching item you already wear or
    /// hold. Only items of a kind that is worn or held are compared, and only against an item
    /// of the same kind.
    /// </summary>
    internal static class TooltipCompare
    {
        // Colours for a better and a worse value.
        private const string Better = "#86E07A";
        /// <summary>
        /// Rich-text colours inserted in &lt;color=...&gt; tags.
        /// </summary>
        private const string Worse = "#FF7A6E";

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Right =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Left =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");
        /// <summary>
        /// Hidden slots hold items that are put away rather than in hand.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenRight =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenLeft =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Helmet =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_helmetItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Chest =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_chestItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Legs =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_legItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Cape =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_shoulderItem");

        private static readonly StringBuilder Text = new StringBuilder();

        /// <summary>What is worn or held that this item would stand against.</summary>
        private static ItemDrop.ItemData Counterpart(Player player, ItemDrop.ItemData item)
        {
            if (player == null) return null;
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet: return Helmet(player);
                case ItemDrop.ItemData.ItemType.Chest: return Chest(player);
                case ItemDrop.ItemData.ItemType.Legs: return Legs(player);
                case ItemDrop.ItemData.ItemType.Shoulder: return Cape(player);
                // What is held comes before what is hidden.
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Torch:
                    // The hidden item is looked at only when nothing is held. SameKind then
                    // rejects a mismatch: hovering a torch while holding a one-handed weapon
                    // compares nothing.
                    return SameKind(Right(player) ?? HiddenRight(player), item.m_shared.m_itemType);
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return SameKind(Left(player) ?? HiddenLeft(player), item.m_shared.m_itemType);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Keeps the item only when its type is exactly the hovered one.
        /// </summary>
        private static ItemDrop.ItemData SameKind(ItemDrop.ItemData held, ItemDrop.ItemData.ItemType type)
        {
            return held != null && held.m_shared != null && held.m_shared.m_itemType == type ? held : null;
        }

        /// <summary>
        /// The hovered item is valued at the tooltip's quality and world level.
        /// </summary>
        private static string Compare(ItemDrop.ItemData item, int quality, float worldLevel,
            ItemDrop.ItemData worn)
        {
            // The counterpart's own quality and world level, not the hovered item's.
            int otherQuality = worn.m_quality;
            float otherWorld = worn.m_worldLevel;

            Text.Clear();
            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            bool armour = type == ItemDrop.ItemData.ItemType.Helmet ||
                type == ItemDrop.ItemData.ItemType.Chest ||
                type == ItemDrop.ItemData.ItemType.Legs ||
                type == ItemDrop.ItemData.ItemType.Shoulder;

            // Armour rows compare armour value only; the damage, stamina and block rows below are
            // skipped.
            if (armour)
                Line("$item_armor", item.GetArmor(quality, worldLevel),
                    worn.GetArmor(otherQuality, otherWorld), true, "0");

            // Shields and armour have no attack to compare.
            if (type != ItemDrop.ItemData.ItemType.Shield && !armour)
                Line(Loc.T("compare.damage"), item.GetDamage(quality, worldLevel).GetTotalDamage(),
                    worn.GetDamage(otherQuality, otherWorld).GetTotalDamage(), true, "0");
            // Stamina cost is passed with moreIsBetter false, so a cheaper attack shows green.
            if (type != ItemDrop.ItemData.ItemType.Shield && !armour)
                Line("$item_staminause", item.m_shared.m_attack.m_attackStamina,
                    worn.m_shared.m_attack.m_attackStamina, false, "0.#");

            // Shields, like weapons, get the block rows.
            if (!armour)
            {
                Line("$item_blockarmor", item.GetBaseBlockPower(quality),
                    worn.GetBaseBlockPower(otherQuality), true, "0");
                Line("$item_blockforce", item.GetDeflectionForce(quality),
                    worn.GetDeflectionForce(otherQuality), true, "0");
            }
            // Durability is compared only when both items use it.
            if (item.m_shared.m_useDurability && worn.m_shared.m_useDurability)
                Line("$item_durability", item.GetMaxDurability(quality),
                    worn.GetMaxDurability(otherQuality), true, "0");

            // The modifier is scaled to percent: -0.05 against 0 gives -5 %, which shows red.
            Line(Loc.T("compare.movement"), item.m_shared.m_movementModifier * 100f,
                worn.m_shared.m_movementModifier * 100f, true, "0", "%");
            Line("$item_weight", item.m_shared.m_weight, worn.m_shared.m_weight, false, "0.0");

            // The header names the worn item, localized when Localization is available.
            if (Text.Length == 0) return "";
            string name = Localization.instance != null
                ? Localization.instance.Localize(worn.m_shared.m_name) : worn.m_shared.m_name;
            return "\n\n<color=#B4D2E6>" + Loc.T("compare.title").Replace("{0}", name) + "</color>" +
                Text;
        }

        // Only a line that says something is worth a row -- unchanged weight is noise.
        private static void Line(string label, float mine, float worn, bool moreIsBetter,
            string format, string unit = "")
        {
            // Worked example: weight 1.5 against 2.0 gives -0.5. moreIsBetter is false, so better
            // is true and the row reads "-0.5" in green.
            float delta = mine - worn;
            if (System.Math.Abs(delta) < 0.05f) return;
            bool better = delta > 0f == moreIsBetter;
            // The two-section format always writes a sign; the invariant culture keeps a dot as
            // the decimal mark.
            string value = delta.ToString("+" + format + ";-" + format, CultureInfo.InvariantCulture);
            Text.Append('\n').Append(label).Append(": <color=")
                .Append(better ? Better : Worse).Append('>').Append(value).Append(unit)
                .Append("</color>");
        }

        // Appended to the end of the tooltip. Not while appending, not for the worn or held
        // item itself, and never when there is nothing to compare.
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", typeof(ItemDrop.ItemData), typeof(int),
            typeof(bool), typeof(float), typeof(int), typeof(bool))]
        private static class TooltipPatch
        {
            private static void Postfix(ItemDrop.ItemData item, int qualityLevel, float worldLevel,
                bool appending, ref string __result)
            {
                // Appending calls are skipped, so the comparison is added once, to the outer
                // tooltip.
                if (appending || item?.m_shared == null || !Plugin.Active ||
                    !Cfg.TooltipCompare.Value)
                    return;

                ItemDrop.ItemData worn = Counterpart(Player.m_localPlayer, item);
                // The worn or held item itself gets no comparison.
                if (worn == null || worn == item || worn.m_shared == null) return;
                string note = Compare(item, qualityLevel, worldLevel, worn);
                if (note.Length > 0) __result += note;
            }
        }
    }
}
