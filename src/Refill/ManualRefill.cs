/*
 * Lets a local player with no suitable item in hand fill a smelter, cooking station, fireplace or
 * fermenter. Harmony prefixes on the stations' interaction methods call Send, which records a
 * numbered pending request and sends an RPC to the station's owner. On the owner, Receive checks
 * the player's range and the ward, and Fill pulls one matching item through ItemSources and
 * applies it by calling the station's own RPC handler. The owner always answers a request it
 * accepts with a receipt, and Receipt clears the pending entry on the requester and may raise the
 * cooking skill.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using TortaTra;
using TortaTra.Config;
using TortaTra.Core;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TortaTra.Refill;

/// <summary>
/// Moves one item into a station and hands it back if the station rejects it.
/// </summary>
internal static class ManualTransfer
{
	/// <summary>
	/// room is checked once before take and again after it. insert runs only if both checks pass.
	/// giveBack runs when the second check fails, or when accepted() is false after the insert,
	/// including when insert throws. A null from take returns false with nothing to return. On
	/// success accepted is evaluated twice, once for the result and once in finally.
	/// </summary>
	public static bool Run<T>(Func<bool> room, Func<T> take, Action<T> insert, Func<bool> accepted, Action<T> giveBack) where T : class
	{
		if (!room())
		{
			return false;
		}
		T item = take();
		if (item == null)
		{
			return false;
		}
		bool inserted = false;
		try
		{
			if (!room())
			{
				return false;
			}
			inserted = true;
			insert(item);
			return accepted();
		}
		finally
		{
			if (!inserted || !accepted())
			{
				giveBack(item);
			}
		}
	}
}
/// <summary>
/// One instance is attached per station object. Both sides use the same instance: the requester
/// keeps pending tickets and the owner handles fills.
/// </summary>
internal sealed class ManualRefill : MonoBehaviour
{
	private enum Kind
	{
		Fuel,
		Material
	}

	/// <summary>
	/// A request sent by this client. Owner is the station ZDO's owner when the request was sent;
	/// only a receipt from that peer counts. Sent is unscaled time, used for the 10-second expiry.
	/// </summary>
	private struct Pending
	{
		public long Owner;

		public bool Cooking;

		public float Sent;
	}

	[HarmonyPatch]
	private static class Register
	{
		private static IEnumerable<MethodBase> TargetMethods()
		{
			yield return AccessTools.Method(typeof(Smelter), "Awake");
			yield return AccessTools.Method(typeof(CookingStation), "Awake");
			yield return AccessTools.Method(typeof(Fireplace), "Awake");
			yield return AccessTools.Method(typeof(Fermenter), "Awake");
		}

		/// <summary>
		/// Adds the component only when the station has a valid ZNetView and no ManualRefill yet,
		/// so a repeated Awake does not add a second one.
		/// </summary>
		private static void Postfix(Component __instance)
		{
			ZNetView view = __instance.GetComponent<ZNetView>();
			if (view != null && view.IsValid() && __instance.GetComponent<ManualRefill>() == null)
			{
				__instance.gameObject.AddComponent<ManualRefill>();
			}
		}
	}

	[HarmonyPatch(typeof(Smelter), "OnAddOre")]
	private static class SmelterMaterial
	{
		private static bool Prefix(Smelter __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
		{
			// The original method runs when the user is not the local player, when an item was
			// passed in, or when the inventory already holds something this smelter can cook.
			if (!Local(user) || item != null || SmelterItem(__instance, user.GetInventory()) != null)
			{
				return true;
			}
			__result = Send(__instance, Kind.Material);
			// A successful Send skips the original method. A failed Send lets the original run and
			// show its own feedback.
			return !__result;
		}
	}

	[HarmonyPatch(typeof(Smelter), "OnAddFuel")]
	private static class SmelterFuelUse
	{
		private static bool Prefix(Smelter __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
		{
			if (!Local(user) || item != null || FuelHeld(user, __instance.m_fuelItem))
			{
				return true;
			}
			__result = Send(__instance, Kind.Fuel);
			return !__result;
		}
	}

	[HarmonyPatch(typeof(CookingStation), "OnAddFuelSwitch")]
	private static class CookingFuelUse
	{
		private static bool Prefix(CookingStation __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
		{
			if (!Local(user) || item != null || FuelHeld(user, __instance.m_fuelItem))
			{
				return true;
			}
			__result = Send(__instance, Kind.Fuel);
			return !__result;
		}
	}

	[HarmonyPatch(typeof(CookingStation), "OnInteract")]
	private static class CookingMaterial
	{
		private static bool Prefix(CookingStation __instance, Humanoid user, ref bool __result)
		{
			// When HaveDoneItem returns true, or the player holds a cookable item, the original
			// interaction runs instead.
			if (!Local(user) || Done(__instance) || CookingItem(__instance, user.GetInventory()) != null)
			{
				return true;
			}
			__result = Send(__instance, Kind.Material);
			return !__result;
		}
	}

	[HarmonyPatch(typeof(Fermenter), "Interact")]
	private static class FermenterMaterial
	{
		private static bool Prefix(Fermenter __instance, Humanoid user, bool hold, ref bool __result)
		{
			ZNetView view = __instance.GetComponent<ZNetView>();
			// Only a plain press on a fermenter whose content value is 0 is redirected. A hold, or
			// a fermenter that already has content, goes to the original.
			if (!Local(user) || hold || view == null || !view.IsValid() || view.GetZDO().GetInt(ZDOVars.s_content, 0) != 0 || FermenterItem(__instance, user.GetInventory()) != null)
			{
				return true;
			}
			__result = Send(__instance, Kind.Material);
			return !__result;
		}
	}

	[HarmonyPatch(typeof(Fireplace), "Interact")]
	private static class FireplaceFuelUse
	{
		private static bool Prefix(Fireplace __instance, Humanoid user, bool hold, bool alt, ref bool __result)
		{
			if (!Local(user) || !__instance.m_canRefill || __instance.m_infiniteFuel || FuelHeld(user, __instance.m_fuelItem))
			{
				return true;
			}
			ManualRefill refill = __instance.GetComponent<ManualRefill>();
			if (refill == null || refill._view == null || !refill._view.IsValid())
			{
				return true;
			}
			// A turn-off-capable fireplace that still has fuel keeps its normal press behaviour,
			// so the press is not treated as a refill.
			if (__instance.m_canTurnOff && !hold && !alt && refill._view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) > 0f)
			{
				return true;
			}
			// Holding repeats no faster than m_holdRepeatInterval, timed from the last successful
			// send. With an interval of 0.5 s, a hold 0.3 s later is swallowed and returns false.
			if (hold && (__instance.m_holdRepeatInterval <= 0f || Time.time - refill._lastFireUse < __instance.m_holdRepeatInterval))
			{
				__result = false;
				return false;
			}
			__result = Send(__instance, Kind.Fuel);
			if (__result)
			{
				refill._lastFireUse = Time.time;
			}
			return !__result;
		}
	}

	private const string RequestRpc = "TortaTra_ManualFill";

	private const string ReplyRpc = "TortaTra_ManualFilled";

	private ZNetView _view;

	private Smelter _smelter;

	private CookingStation _cooking;

	private Fireplace _fire;

	private Fermenter _fermenter;

	private Collider _collider;

	/// <summary>
	/// Pre-incremented in Send, so the first ticket is 1.
	/// </summary>
	private int _nextRequest;

	/// <summary>
	/// Starts at negative infinity so the first hold on a fireplace is never throttled.
	/// </summary>
	private float _lastFireUse = float.NegativeInfinity;

	private readonly Dictionary<int, Pending> _pending = new Dictionary<int, Pending>();

	/// <summary>
	/// Scratch list, so keys are not removed from _pending while it is being enumerated.
	/// </summary>
	private readonly List<int> _expired = new List<int>();

	/// <summary>
	/// These delegates bind to private station methods by name once, when the class is initialised.
	/// The RPC_* ones are called directly on the owner with the requester's peer id as sender.
	/// </summary>
	private static readonly Func<Smelter, Inventory, ItemDrop.ItemData> SmelterItem = AccessTools.MethodDelegate<Func<Smelter, Inventory, ItemDrop.ItemData>>(AccessTools.Method(typeof(Smelter), "FindCookableItem"));

	private static readonly Func<CookingStation, Inventory, ItemDrop.ItemData> CookingItem = AccessTools.MethodDelegate<Func<CookingStation, Inventory, ItemDrop.ItemData>>(AccessTools.Method(typeof(CookingStation), "FindCookableItem"));

	private static readonly Func<Fermenter, Inventory, ItemDrop.ItemData> FermenterItem = AccessTools.MethodDelegate<Func<Fermenter, Inventory, ItemDrop.ItemData>>(AccessTools.Method(typeof(Fermenter), "FindCookableItem"));

	private static readonly Func<CookingStation, bool> Done = AccessTools.MethodDelegate<Func<CookingStation, bool>>(AccessTools.Method(typeof(CookingStation), "HaveDoneItem"));

	private static readonly Func<CookingStation, int> FreeSlot = AccessTools.MethodDelegate<Func<CookingStation, int>>(AccessTools.Method(typeof(CookingStation), "GetFreeSlot"));

	private static readonly Action<Fermenter, float, bool> Cover = AccessTools.MethodDelegate<Action<Fermenter, float, bool>>(AccessTools.Method(typeof(Fermenter), "UpdateCover"));

	private static readonly AccessTools.FieldRef<Fermenter, bool> Roof = AccessTools.FieldRefAccess<Fermenter, bool>("m_hasRoof");

	private static readonly Action<Smelter, long, string, bool> AddOre = AccessTools.MethodDelegate<Action<Smelter, long, string, bool>>(AccessTools.Method(typeof(Smelter), "RPC_AddOre"));

	private static readonly Action<Smelter, long> SmelterFuel = AccessTools.MethodDelegate<Action<Smelter, long>>(AccessTools.Method(typeof(Smelter), "RPC_AddFuel"));

	private static readonly Action<CookingStation, long, string, bool> AddFood = AccessTools.MethodDelegate<Action<CookingStation, long, string, bool>>(AccessTools.Method(typeof(CookingStation), "RPC_AddItem"));

	private static readonly Action<CookingStation, long> CookingFuel = AccessTools.MethodDelegate<Action<CookingStation, long>>(AccessTools.Method(typeof(CookingStation), "RPC_AddFuel"));

	private static readonly Action<Fermenter, long, int, bool> AddBase = AccessTools.MethodDelegate<Action<Fermenter, long, int, bool>>(AccessTools.Method(typeof(Fermenter), "RPC_AddItem"));

	private static readonly Action<Fireplace, long> FireFuel = AccessTools.MethodDelegate<Action<Fireplace, long>>(AccessTools.Method(typeof(Fireplace), "RPC_AddFuel"));

	/// <summary>
	/// False if either config entry is null, as well as when either is switched off.
	/// </summary>
	internal static bool On
	{
		get
		{
			if (Cfg.ModEnabled != null && Cfg.ModEnabled.Value && Cfg.ManualRefill != null)
			{
				return Cfg.ManualRefill.Value;
			}
			return false;
		}
	}

	private void Awake()
	{
		_view = GetComponent<ZNetView>();
		_smelter = GetComponent<Smelter>();
		_cooking = GetComponent<CookingStation>();
		_fire = GetComponent<Fireplace>();
		_fermenter = GetComponent<Fermenter>();
		_collider = GetComponentInChildren<Collider>();
		if (!(_view == null) && _view.IsValid())
		{
			// Registered only for a valid view. A station whose view was invalid at Awake neither
			// handles nor answers these RPCs.
			_view.Register<int, int>("TortaTra_ManualFill", Receive);
			_view.Register<int, bool>("TortaTra_ManualFilled", Receipt);
		}
	}

	private static bool Local(Humanoid user)
	{
		if (On && Plugin.Active)
		{
			return user == Player.m_localPlayer;
		}
		return false;
	}

	private static bool FuelHeld(Humanoid user, ItemDrop fuel)
	{
		if (fuel != null)
		{
			// Matches by shared item name in the user's inventory. A station with no fuel prefab
			// counts as nothing held.
			return user.GetInventory().HaveItem(fuel.m_itemData.m_shared.m_name, true);
		}
		return false;
	}

	private static bool Send(Component station, Kind kind)
	{
		ManualRefill refill = station.GetComponent<ManualRefill>();
		if (refill == null || refill._view == null || !refill._view.IsValid())
		{
			return false;
		}
		// Drops requests older than 10 seconds first, because an owner that rejects a request
		// early never replies.
		float unscaledTime = Time.unscaledTime;
		foreach (KeyValuePair<int, Pending> entry in refill._pending)
		{
			if (unscaledTime - entry.Value.Sent > 10f)
			{
				refill._expired.Add(entry.Key);
			}
		}
		foreach (int key in refill._expired)
		{
			refill._pending.Remove(key);
		}
		refill._expired.Clear();
		// Caps outstanding requests at 32 per station; beyond that, the press falls through to the
		// original method.
		if (refill._pending.Count >= 32)
		{
			return false;
		}
		// Tries to claim an unowned station so the RPC has a receiver; still no owner means
		// nothing is sent.
		if (!refill._view.HasOwner())
		{
			refill._view.ClaimOwnership();
		}
		if (!refill._view.HasOwner())
		{
			return false;
		}
		int ticket = ++refill._nextRequest;
		refill._pending[ticket] = new Pending
		{
			Owner = refill._view.GetZDO().GetOwner(),
			Cooking = (kind == Kind.Material && refill._cooking != null),
			Sent = unscaledTime
		};
		refill._view.InvokeRPC("TortaTra_ManualFill", (int)kind, ticket);
		return true;
	}

	private void Receipt(long sender, int ticket, bool filled)
	{
		// Ignores unknown tickets and replies from a peer other than the one that owned the
		// station at send time.
		if (_pending.TryGetValue(ticket, out var value) && value.Owner == sender)
		{
			_pending.Remove(ticket);
			if (filled && value.Cooking && _cooking != null && _cooking.m_skill != 0 && Player.m_localPlayer != null)
			{
				Player.m_localPlayer.RaiseSkill(_cooking.m_skill, 0.4f);
			}
		}
	}

	private void Receive(long sender, int kind, int ticket)
	{
		// Acts only on the current owner and only for kind 0 (Fuel) or 1 (Material).
		if (!On || _view == null || !_view.IsValid() || !_view.IsOwner() || kind < 0 || kind > 1)
		{
			return;
		}
		Player player = null;
		// Finds the requester by matching the sender id to the owner of each player's ZDO.
		foreach (Player candidate in Player.GetAllPlayers())
		{
			if (candidate == null)
			{
				continue;
			}
			ZNetView view = candidate.GetComponent<ZNetView>();
			if (view != null && view.IsValid() && view.GetZDO().GetOwner() == sender)
			{
				player = candidate;
				break;
			}
		}
		// Range is measured from the collider's closest point to the player, with 1.5 units added
		// to the player's interact distance. An unknown, dead or distant requester gets no reply
		// and its ticket expires on the requester.
		if (!(player == null) && !player.IsDead() && !(Vector3.Distance((_collider != null) ? _collider.ClosestPoint(player.transform.position) : transform.position, player.transform.position) > player.m_maxInteractDistance + 1.5f))
		{
			bool filled = false;
			try
			{
				using (new SourceAccess.Scope(player))
				{
					if (!SourceAccess.Ward(transform.position))
					{
						player.Message(MessageHud.MessageType.Center, "$msg_cantopen");
					}
					else
					{
						filled = Fill(player, sender, (Kind)kind);
					}
				}
			}
			catch (Exception ex)
			{
				Log.Warning("Manual station fill failed: " + ex.Message);
			}
			finally
			{
				// Sent from finally, so an accepted request is answered even if the ward check or
				// Fill throws; filled is then false.
				_view.InvokeRPC(sender, "TortaTra_ManualFilled", ticket, filled);
			}
		}
	}

	private bool Fill(Player actor, long sender, Kind kind)
	{
		ZDO zdo = _view.GetZDO();
		Func<bool> room;
		if (kind == Kind.Fuel)
		{
			// Checks the station components in the order smelter, cooking station, fireplace; the
			// first one present supplies the fuel item and maximum.
			ItemDrop fuel = ((_smelter != null) ? _smelter.m_fuelItem : ((_cooking != null) ? _cooking.m_fuelItem : ((_fire != null) ? _fire.m_fuelItem : null)));
			float maxFuel = ((_smelter != null) ? _smelter.m_maxFuel : ((_cooking != null) ? _cooking.m_maxFuel : ((_fire != null) ? _fire.m_maxFuel : 0f)));
			if (fuel == null || (_fire != null && (!_fire.m_canRefill || _fire.m_infiniteFuel)))
			{
				return false;
			}
			float before = zdo.GetFloat(ZDOVars.s_fuel, 0f);
			// A fireplace counts as full once its fuel rounded up reaches the max. With max 10 and
			// fuel 9.2, Ceil gives 10, so there is no room. Other stations need a whole unit free:
			// 9.2 > 9 is full, 9.0 still has room.
			room = () => _view.IsOwner() && ((_fire != null) ? ((float)Mathf.CeilToInt(zdo.GetFloat(ZDOVars.s_fuel, 0f)) < maxFuel) : (zdo.GetFloat(ZDOVars.s_fuel, 0f) <= maxFuel - 1f));
			if (!room())
			{
				actor.Message(MessageHud.MessageType.Center, "$msg_itsfull");
				return false;
			}
			bool moved = Transfer(actor, fuel, room, delegate(ItemDrop.ItemData item)
			{
				if (_smelter != null)
				{
					SmelterFuel(_smelter, sender);
				}
				else if (_cooking != null)
				{
					CookingFuel(_cooking, sender);
				}
				else
				{
					FireFuel(_fire, sender);
				}
			}, () => zdo.GetFloat(ZDOVars.s_fuel, 0f) > before);
			if (!moved)
			{
				actor.Message(MessageHud.MessageType.Center, "$msg_donthaveany " + fuel.m_itemData.m_shared.m_name);
			}
			return moved;
		}
		if (_smelter != null)
		{
			int before = zdo.GetInt(ZDOVars.s_queued, 0);
			room = () => _view.IsOwner() && zdo.GetInt(ZDOVars.s_queued, 0) < _smelter.m_maxOre;
			if (!room())
			{
				actor.Message(MessageHud.MessageType.Center, "$msg_itsfull");
				return false;
			}
			// Tries conversions in list order and stops at the first input that is moved and
			// accepted.
			foreach (Smelter.ItemConversion conversion in _smelter.m_conversion)
			{
				if (conversion?.m_from != null && Transfer(actor, conversion.m_from, room, delegate(ItemDrop.ItemData item)
				{
					AddOre(_smelter, sender, item.m_dropPrefab.name, item.m_cheated);
				}, () => zdo.GetInt(ZDOVars.s_queued, 0) > before))
				{
					return true;
				}
			}
		}
		else if (_cooking != null)
		{
			if (!StationRules.CookingAccepts(_cooking))
			{
				actor.Message(MessageHud.MessageType.Center, "$msg_needfire");
				return false;
			}
			// Counting filled slots before the insert lets acceptance be judged by the count going
			// up.
			int before = Occupied();
			room = () => _view.IsOwner() && FreeSlot(_cooking) >= 0;
			if (!room())
			{
				actor.Message(MessageHud.MessageType.Center, "$msg_nocookroom");
				return false;
			}
			foreach (CookingStation.ItemConversion conversion in _cooking.m_conversion)
			{
				if (conversion?.m_from != null && Transfer(actor, conversion.m_from, room, delegate(ItemDrop.ItemData item)
				{
					AddFood(_cooking, sender, item.m_dropPrefab.name, item.m_cheated);
				}, () => Occupied() > before))
				{
					return true;
				}
			}
		}
		else if (_fermenter != null)
		{
			// Refreshes the cover state and m_hasRoof before the fermenter rules are checked; the
			// roof flag picks the message shown.
			Cover(_fermenter, 0f, true);
			if (!StationRules.FermenterAccepts(_fermenter))
			{
				actor.Message(MessageHud.MessageType.Center, Roof(_fermenter) ? "$piece_fermenter_exposed" : "$piece_fermenter_needroof");
				return false;
			}
			room = () => _view.IsOwner() && zdo.GetInt(ZDOVars.s_content, 0) == 0;
			if (!room())
			{
				actor.Message(MessageHud.MessageType.Center, "$msg_itsfull");
				return false;
			}
			foreach (Fermenter.ItemConversion conversion in _fermenter.m_conversion)
			{
				if (conversion?.m_from != null && Transfer(actor, conversion.m_from, room, delegate(ItemDrop.ItemData item)
				{
					AddBase(_fermenter, sender, item.m_dropPrefab.name.GetStableHashCode(), item.m_cheated);
				}, () => zdo.GetInt(ZDOVars.s_content, 0) != 0))
				{
					return true;
				}
			}
		}
		// Reached when no conversion input could be moved.
		actor.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems");
		return false;
	}

	private int Occupied()
	{
		int result = 0;
		ZDO zdo = _view.GetZDO();
		// A slot counts as filled when its "slot<i>" ZDO string is not empty.
		for (int i = 0; i < _cooking.m_slots.Length; i++)
		{
			if (!string.IsNullOrEmpty(zdo.GetString("slot" + i, "")))
			{
				result++;
			}
		}
		return result;
	}

	private bool Transfer(Player actor, ItemDrop material, Func<bool> room, Action<ItemDrop.ItemData> insert, Func<bool> accepted)
	{
		string prefab = Prefab.NameOf(material);
		// A blocked prefab returns false before anything is taken.
		if (Filters.IsBlockedForStation(prefab))
		{
			return false;
		}
		bool moved = ManualTransfer.Run(room, delegate
		{
			ItemDrop.ItemData taken = null;
			// Requests a single item by prefab name near the station; the callback receives what
			// was taken and may leave it null.
			ItemSources.TakeStationPrefab(transform.position, prefab, 1, delegate(ItemDrop.ItemData item)
			{
				taken = item;
			});
			return taken;
		}, insert, accepted, delegate(ItemDrop.ItemData item)
		{
			// A rejected item is dropped with its whole stack just above the player.
			ItemDrop.DropItem(item, item.m_stack, actor.transform.position + Vector3.up, Quaternion.identity);
		});
		if (moved)
		{
			actor.Message(MessageHud.MessageType.Center, "$msg_added " + material.m_itemData.m_shared.m_name);
		}
		return moved;
	}
}
