using TortaTra.Config;
using HarmonyLib;
using UnityEngine;

namespace TortaTra.Cooking;

/// <summary>
/// Lets a cooking station that can overcook hand out its food by itself.
///
/// This runs after each cooking update on a station this client owns. A
/// slot that is done is emptied, and its item is dropped in front of the
/// station. A slot that burnt during that update drops the cooked form of
/// what it held instead of the burnt one.
/// </summary>
internal static class LazyCooking
{
    /// <summary>
    /// Key names are built once, so the per-update loops do not allocate strings.
    /// </summary>
    private static readonly string[] SlotKeys;
    private static readonly string[] StatusKeys;
    private const int MaxSlots = 16;
    private const int StatusDone = 1;
    private const int StatusBurnt = 2;

    /// <summary>Slot contents before the update, null for a slot already burnt.</summary>
    private static readonly string[] Before;

    private static readonly AccessTools.FieldRef<CookingStation, ZNetView> ViewOf;

    static LazyCooking()
    {
        SlotKeys = new string[MaxSlots];
        StatusKeys = new string[MaxSlots];
        Before = new string[MaxSlots];
        ViewOf = AccessTools.FieldRefAccess<CookingStation, ZNetView>("m_nview");
        for (int i = 0; i < MaxSlots; i++)
        {
            SlotKeys[i] = "slot" + i;
            StatusKeys[i] = "slotstatus" + i;
        }
    }

    private static ZDO Owned(CookingStation station)
    {
        if (!Cfg.LazyCooking.Value || !Cfg.ModEnabled.Value)
            return null;
        // Only stations that can overcook.
        if (!station.m_canOvercookItems || station.m_slots == null)
            return null;

        var nview = ViewOf(station);
        // Only the owner writes the slot data, so clients without ownership never drop items and
        // food is handed out once.
        if (nview == null || !nview.IsValid() || !nview.IsOwner())
            return null;
        return nview.GetZDO();
    }

    /// <summary>
    /// The cooked counterpart of a cooking source, either direction, or null
    /// when there is none.
    /// </summary>
    private static string Cooked(CookingStation station, string item)
    {
        foreach (var conversion in station.m_conversion)
        {
            if (conversion?.m_from == null || conversion.m_to == null)
                continue;
            // Matching either side lets both a raw item and an already cooked one map to the
            // cooked form.
            if (conversion.m_from.gameObject.name == item ||
                conversion.m_to.gameObject.name == item)
                return conversion.m_to.gameObject.name;
        }
        return null;
    }

    /// <summary>
    /// Spawns the item in front of the station. It appears at the station's
    /// spawn point, or else ahead of the slot, and is pushed out by the
    /// station's spawn force.
    /// </summary>
    private static void Drop(CookingStation station, string name, int slot, bool cheated)
    {
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (prefab == null)
            return;

        Vector3 direction;
        Vector3 center;
        if (station.m_spawnPoint != null)
        {
            direction = station.m_spawnPoint.forward;
            center = station.m_spawnPoint.position;
        }
        else
        {
            direction = station.transform.forward;
            // The fallback direction is kept level so the drop is not pushed into the ground or up
            // in the air.
            direction.y = 0f;
            direction.Normalize();
            center = station.m_slots[slot].position + direction * 0.5f;
        }

        int rotationY = UnityEngine.Random.Range(0, 360);
        var rotation = Quaternion.Euler(0f, rotationY, 0f);

        var spawn = UnityEngine.Object.Instantiate(prefab, center, rotation);
        var itemDrop = spawn.GetComponent<ItemDrop>();
        ItemDrop.OnCreateNew(itemDrop, cheated);

        if (station.m_spawnFullDurability && itemDrop != null)
            itemDrop.m_itemData.m_durability = itemDrop.m_itemData.m_shared.m_maxDurability;

        var body = spawn.GetComponent<Rigidbody>();
        if (body != null)
            body.linearVelocity = direction * station.m_spawnForce;

        station.m_pickEffector.Create(center, Quaternion.identity, null, 1f, -1, default);
    }

    [HarmonyPatch(typeof(CookingStation), "UpdateCooking")]
    private static class UpdatePatch
    {
        private static void Prefix(CookingStation __instance, out bool __state)
        {
            var zdo = Owned(__instance);
            // Records whether the prefix saw an owned station, so the postfix does not compare
            // slots the prefix never recorded.
            __state = zdo != null;
            if (zdo == null)
                return;

            // Slots beyond 16 are not handled.
            int count = Mathf.Min(__instance.m_slots.Length, MaxSlots);
            for (int slot = 0; slot < count; slot++)
                Before[slot] = zdo.GetInt(StatusKeys[slot], 0) == StatusBurnt
                    ? null
                    : zdo.GetString(SlotKeys[slot], "");
        }

        private static void Postfix(CookingStation __instance, bool __state)
        {
            if (!__state)
                return;

            var station = __instance;
            var zdo = Owned(station);
            // Ownership or settings can change during the update; then nothing is dropped.
            if (zdo == null)
                return;

            var nview = ViewOf(station);
            int count = Mathf.Min(station.m_slots.Length, MaxSlots);
            for (int slot = 0; slot < count; slot++)
            {
                int status = zdo.GetInt(StatusKeys[slot], 0);
                string item;
                if (status == StatusDone)
                    item = zdo.GetString(SlotKeys[slot], "");
                else if (status == StatusBurnt && !string.IsNullOrEmpty(Before[slot]))
                    item = Cooked(station, Before[slot]);
                else
                    continue;

                if (string.IsNullOrEmpty(item))
                    continue;

                // The cheated flag is read before the slot is cleared, so the dropped item keeps
                // it.
                bool cheated = zdo.GetBool(ZDOVars.s_cheatedQueued + slot, false);
                zdo.Set(SlotKeys[slot], "");
                zdo.Set(SlotKeys[slot], 0f);
                zdo.Set(StatusKeys[slot], 0);
                zdo.Set(ZDOVars.s_cheatedQueued + slot, false);
                // All clients are told to clear the slot visual, since only the owner cleared the
                // data.
                nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", slot, "");
                Drop(station, item, slot, cheated);
            }
        }
    }
}
