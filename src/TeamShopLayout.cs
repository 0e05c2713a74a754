using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
namespace TeamWars {
	internal static class TeamShopLayout {
		// Slots follow the truck's own frame, not the world: the truck moves and turns during a level, and slots left in
		// world space seconds later sat under or against it.
		private const float SideOffset = 1.5f; // lateralmost lane, metres from the truck's middle line
		private const float LengthOffset = 1.75f; // just behind the truck's rear wall
		private const float Spacing = 0.55f; // along the truck: wide enough to reach into after a delivery shakes things up
		private const float RowGap = 0.7f; // each further row sits this much closer to the middle line
		private const int PerRow = 4;
		private const int MaxPlacePerPoll = int.MaxValue; // no per-poll limit
		private const float PlaceGap = 1.5f; // after a place frame
		private const float IdleGap = 1f; // after a frame that moved nothing
		private static float nextArrangeTime;
		private const float SettleDelay = 3f;
		private const float AnchorStill = 0.05f; // metres: any more and the truck is still arriving or backing up
		private const float AnchorWait = 1f; // grace after the first good anchor so the rest of the landing gets deferred
		private const float SettleTimeout = 6f; // a floor still moving by now is a floor you never settle on: never strand boxes on "wait"
		private static Vector3 settleAnchor;
		// NotePopulate (the truck appearing) opens the layout window; once it is past, nothing in a level is rearranged.
		// Held and delivered items are skipped.
		private const float LayoutWindowSeconds = 20f;
		private const float MaxSlotRadius = 4.5f; // metres from the truck's middle: a lost anchor must never send boxes across the map
		private const float MaxMoveDistance = 12f; // one hop per box per window
		private static FieldInfo purchasedItemsField;
		private static FieldInfo itemMaxField;
		private static FieldInfo itemDisabledField;
		private static FieldInfo itemTypeField;
		private static FieldInfo itemDefNameField;

		private static float FlatDistance(Vector3 left, Vector3 right) {
			float dx = left.x - right.x; float dz = left.z - right.z;
			return Mathf.Sqrt(dx * dx + dz * dz);
		}


		// A new level starts clean: nothing arranged or frozen, no layout window open.
		public static void Forget() {
			arrangedViews.Clear(); arrangedLocal.Clear(); frozenViews.Clear(); frozenLocal.Clear();
			warnedShortfall.Clear();
			populateSeenTime = -1f; anchorSeenTime = -1f; nextArrangeTime = 0f;
			layoutWindowUntil = -1f;
		}

		// The truck appeared: restart the settle watch and open the layout window.
		public static void NotePopulate() { populateSeenTime = Time.time; nextArrangeTime = 0f; layoutWindowUntil = Time.time + LayoutWindowSeconds; }

		// True while the truck might still be arriving or bouncing: its position changed since the last poll, or it has not been
		// still for AnchorWait yet, unless NotePopulate was seen SettleTimeout or more ago.
		private static bool TruckSettling(Vector3 anchor) {
			// populateSeenTime stays negative until the first NotePopulate, so before that this
			// timeout never applies and only the stillness test decides.
			if (populateSeenTime > 0f && Time.time - populateSeenTime >= SettleTimeout) { return false; } // landing never showed a settle: do not wait any longer
			// anchorSeenTime below zero means no anchor has been recorded since Forget. The first
			// poll always starts the wait.
			if (anchorSeenTime < 0f || Vector3.Distance(anchor, settleAnchor) > AnchorStill) {
				settleAnchor = anchor; anchorSeenTime = Time.time; return true;
			}
			// Example: a truck still within AnchorStill for 0.4 s reports settling, and from 1 s
			// on it does not.
			return (Time.time - anchorSeenTime) < AnchorWait;
		}

		// Whether copies of this item may be spawned here, and its per-team cap (the item's maxAmount). Disabled items,
		// items without a positive cap and item types the current run keeps out are refused.
		private static bool PurchaseSpawnAllowance(string name, out Item def, out int cap) {
			def = null; cap = 0;
			StatsManager stats = StatsManager.instance;
			if (stats == null || stats.itemDictionary == null || string.IsNullOrEmpty(name)) { return false; }
			// The fields are looked up again only while purchasedItemsField is null, so one failed
			// lookup is retried on every call.
			if (purchasedItemsField == null) { // resolved once
				purchasedItemsField = AccessTools.Field(typeof(ItemManager), "purchasedItems");
				itemMaxField = AccessTools.Field(typeof(Item), "maxAmount");
				itemDisabledField = AccessTools.Field(typeof(Item), "disabled");
				itemTypeField = AccessTools.Field(typeof(Item), "itemType");
				itemDefNameField = AccessTools.Field(typeof(Item), "itemName");
			}
			// itemDefNameField is not required here because LookupDef tries the dictionary key
			// first and only falls back to itemName.
			if (purchasedItemsField == null || itemMaxField == null || itemDisabledField == null || itemTypeField == null) {
				return false; // never spawn blind
			}
			def = LookupDef(name);
			if (def == null) { return false; }
			try {
				if ((bool)itemDisabledField.GetValue(def)) { return false; }
				int type = ItemTypeCode(itemTypeField.GetValue(def));
				bool lobby = SemiFunc.RunIsLobby();
				// The type codes are compared as raw integers taken from the enum. ItemTypeCode
				// returns -1 on failure, and -1 is never refused by this test.
				if ((type == 5 && !lobby) || (type == 2 && lobby)) { return false; } // item types kept out of this kind of run
				int max = (int)itemMaxField.GetValue(def);
				if (max <= 0) { return false; }
				cap = max;
				return true;
			} catch (Exception) { return false; }
		}

		// Host only: adds entries to ItemManager.purchasedItems so that each team can own up to the cap on its own,
		// rather than both teams sharing one cap.
		public static void TopUpPerTeam(ItemManager manager) {
			if (!TeamNetworking.IsMasterSession || manager == null || TeamState.PurchasedByName.Count == 0) { return; }
			if (purchasedItemsField == null) {
				purchasedItemsField = AccessTools.Field(typeof(ItemManager), "purchasedItems");
				itemMaxField = AccessTools.Field(typeof(Item), "maxAmount");
				itemDisabledField = AccessTools.Field(typeof(Item), "disabled");
				itemTypeField = AccessTools.Field(typeof(Item), "itemType");
				itemDefNameField = AccessTools.Field(typeof(Item), "itemName");
			}
			if (purchasedItemsField == null || itemMaxField == null || itemDisabledField == null || itemTypeField == null) { return; }
			List<Item> purchased = purchasedItemsField.GetValue(manager) as List<Item>;
			if (purchased == null) { return; }
			foreach (KeyValuePair<string, int[]> entry in TeamState.PurchasedByName) {
				Item def; int cap;
				if (!PurchaseSpawnAllowance(entry.Key, out def, out cap)) { continue; }
				try {
					int red = entry.Value[0], blue = entry.Value[1];
					// Each team keeps up to the cap on its own, while the game's list covers only
					// min(red + blue, cap). Example: cap 2, red 3, blue 1 gives 2 + 1 - 2 = 1
					// extra entry. With cap 2, red 1 and blue 1 it gives 1 + 1 - 2 = 0, because
					// the shared cap already holds both.
					int need = Mathf.Min(red, cap) + Mathf.Min(blue, cap) - Mathf.Min(red + blue, cap);
					for (int i = 0; i < need; i++) { purchased.Add(def); }
					if (need > 0) { Plugin.LogVerbose("Shop cap: " + entry.Key + " topped up +" + need + " (cap " + cap + " per team)"); }
				} catch (Exception exception) { Plugin.Log("Shop cap top-up skipped for " + entry.Key + ": " + exception.Message); }
			}
			// This reopens the layout window and restarts the settle timeout, even when nothing
			// was added.
			NotePopulate(); // reopen the layout window for the copies this brings
		}

		private static int ItemTypeCode(object value) {
			if (value == null) { return -1; }
			try { return Convert.ToInt32(value); } catch (Exception) { return -1; }
		}

		// Item definition by dictionary key, falling back to a match on the item's itemName.
		private static Item LookupDef(string name) {
			StatsManager stats = StatsManager.instance;
			if (stats == null || stats.itemDictionary == null || string.IsNullOrEmpty(name)) { return null; }
			Item direct;
			if (stats.itemDictionary.TryGetValue(name, out direct) && direct != null) { return direct; }
			if (itemDefNameField == null) { itemDefNameField = AccessTools.Field(typeof(Item), "itemName"); }
			if (itemDefNameField == null) { return null; }
			foreach (Item item in stats.itemDictionary.Values) {
				if (item == null) { continue; }
				try {
					if (itemDefNameField.GetValue(item) as string == name) { return item; }
				} catch (Exception) { }
			}
			return null;
		}

		// Host only: lays out each team's purchased items on its own side of the truck, and spawns copies where a team's
		// purchase did not show up.
		public static void Arrange() {
			if (!TeamNetworking.IsMasterSession) { return; }
			if (TeamState.PurchasedByName.Count == 0) { return; } // no copy was purchased this session: nothing to arrange
			// Shop, lobby and level only: spawning "+1" boxes on the main menu (or anywhere else) reads as a bug to players.
			if (!SemiFunc.RunIsLevel() && !SemiFunc.RunIsLobby() && !SemiFunc.RunIsLobbyMenu()) { return; }
			if (Time.time < nextArrangeTime) { return; }
			// This throttle is set before the settle and window checks, so a poll that returns
			// early still waits a full second.
			nextArrangeTime = Time.time + IdleGap; // everything below touches every item: never more than once a second
			Dictionary<string, List<ItemAttributes>> scan = TeamOwnership.ScanByName();
			TeamOwnership.ReconcilePurchases(scan); // before layout, so the slots follow the reconciled claims
			// In a level, boxes are only moved while the layout window opened by NotePopulate lasts.
			if (!PlacementWindowOpen()) { return; }
			Vector3 anchor; Vector3 lateral; Vector3 length; Quaternion rotation;
			if (!TeamCarts.TruckBasis(out anchor, out lateral, out length, out rotation)) { return; }
			if (TruckSettling(anchor)) { return; } // wait out arrival and spring shake: a floor still moving is not a slot
			List<ItemAttributes>[] placed = new List<ItemAttributes>[] { new List<ItemAttributes>(), new List<ItemAttributes>() };
			Dictionary<string, int[]> covered = new Dictionary<string, int[]>(); // item name -> [red, blue] copies present
			foreach (KeyValuePair<string, int[]> entry in TeamState.PurchasedByName) {
				List<ItemAttributes> existing;
				if (!scan.TryGetValue(entry.Key, out existing) || existing.Count == 0) {
					covered[entry.Key] = new int[] { 0, 0 };
					continue; // nothing physical yet
				}
				// Items riding a cart are left out of the layout.
				List<ItemAttributes> present = FilterLayoutItems(existing);
				// warnedShortfall holds each item name once per level, so this line is logged at
				// most once per item until Forget clears it.
				if (present.Count < entry.Value[0] + entry.Value[1] && warnedShortfall.Add(entry.Key)) { // spawn cap or full truck: covered by spawns below
					Plugin.Log("Shop layout: " + entry.Key + " spawned " + present.Count + " of the " + entry.Value[0] + " red + " + entry.Value[1] + " blue bought (vanilla cap or full truck); covering the rest");
				}
				// Split by who bought what: each team's boxes for this item end up on its own side, in team order.
				List<KeyValuePair<ItemAttributes, int>> assigned = TeamOwnership.PairPurchases(entry.Key, existing, entry.Value);
				int[] copiesPerTeam = new int[] { 0, 0 };
				foreach (KeyValuePair<ItemAttributes, int> claim in assigned) { copiesPerTeam[claim.Value]++; }
				covered[entry.Key] = copiesPerTeam;
				// Pairing uses the filtered list, so cart-borne copies keep their claim but get no
				// slot.
				List<KeyValuePair<ItemAttributes, int>> layout = TeamOwnership.PairPurchases(entry.Key, present, entry.Value);
				foreach (KeyValuePair<ItemAttributes, int> claim in layout) {
					placed[claim.Value].Add(claim.Key); // arranged items keep their slot; the loop below moves only the rest
				}
			}
			// Spawned copies land at the end of each team's list, so they take the last slots
			// after the copies already present.
			int spawned = SpawnMissing(covered, anchor, lateral, length, rotation, placed); // cover any shortfall first, so the loop below lays out the items that now exist
			int red = 0; int blue = 0; int remaining = MaxPlacePerPoll;
			int passMax = Mathf.Max(placed[0].Count, placed[1].Count);
			// Passes alternate red and blue at the same slot index. With red 5 and blue 2, blue
			// stops after pass 1 and red keeps filling through pass 4.
			for (int pass = 0; pass < passMax && remaining > 0; pass++) { // both teams in step
				for (int team = 0; team < TeamState.TeamSlots && remaining > 0; team++) {
					if (pass >= placed[team].Count || AlreadyArranged(placed[team][pass])) { continue; }
					if (Place(placed[team][pass], team, pass, placed[team].Count, anchor, lateral, length, rotation)) {
						remaining--;
						if (team == TeamState.Red) { red++; } else { blue++; }
					}
				}
			}
			// After anything moved or spawned, the next poll waits 1.5 s instead of the 1 s set
			// above. This gives fresh spawns time to appear in the scan before the shortfall is
			// counted again.
			if (red + blue > 0 || spawned > 0) { nextArrangeTime = Time.time + PlaceGap; Plugin.Log("Shop layout: " + red + " item(s) to the red side, " + blue + " to the blue side of the truck" + (spawned > 0 ? ", " + spawned + " spawned to cover shortfalls" : "")); }
		}

		// Outside a level the window is always open; in a level it lasts LayoutWindowSeconds after NotePopulate.
		private static bool PlacementWindowOpen() {
			if (!SemiFunc.RunIsLevel()) { return true; }
			// layoutWindowUntil below zero means no NotePopulate since Forget. In a level, nothing
			// is moved until the truck has appeared.
			return layoutWindowUntil >= 0f && Time.time <= layoutWindowUntil;
		}

		// Spawns the copies each team bought (up to the per-team cap) that are not present yet, claims them for that team
		// and adds them to its layout list.
		private static int SpawnMissing(Dictionary<string, int[]> covered, Vector3 anchor, Vector3 lateral, Vector3 length, Quaternion rotation, List<ItemAttributes>[] placed) {
			int spawned = 0;
			foreach (KeyValuePair<string, int[]> entry in TeamState.PurchasedByName) {
				Item def; int cap;
				if (!PurchaseSpawnAllowance(entry.Key, out def, out cap)) { continue; }
				int[] teams;
				if (!covered.TryGetValue(entry.Key, out teams)) { continue; }
				for (int team = 0; team < TeamState.TeamSlots; team++) {
					// Per-team need is min(bought, cap) minus the copies already counted. A
					// negative or zero result spawns nothing. A failed spawn breaks out for this
					// team only, and the next poll tries again.
					int need = Mathf.Min(entry.Value[team], cap) - teams[team];
					for (int i = 0; i < need; i++) {
						ItemAttributes copy = SpawnPurchaseInstance(def, entry.Key, team, anchor);
						if (copy == null) { break; }
						teams[team]++; placed[team].Add(copy); spawned++;
					}
				}
			}
			return spawned;
		}

		private static ItemAttributes SpawnPurchaseInstance(Item def, string itemName, int team, Vector3 anchor) {
			GameObject go = null;
			if (SemiFunc.IsMultiplayer()) {
				string path = GameInternals.ItemResourcePath(def);
				if (string.IsNullOrEmpty(path)) { Plugin.Log("Shop layout: " + itemName + " has no resource path, cannot cover the shortfall"); return null; }
				// Red drops on world +x and blue on world -x, not along the truck's lateral axis.
				// Place moves the copy into its slot later.
				float side = team == TeamState.Red ? 1f : -1f; // off the truck to either side
				Vector3 drop = anchor + Vector3.up * PlaceGap + Vector3.right * side;
				// As a room object it belongs to the room rather than to the host player, so it
				// stays if the host leaves.
				go = PhotonNetwork.InstantiateRoomObject(path, drop, Quaternion.identity);
			} else {
				GameObject prefab = GameInternals.ItemPrefab(def);
				// In single player no offset is applied, and the Place pass below sets the
				// position.
				go = prefab != null ? UnityEngine.Object.Instantiate<GameObject>(prefab, anchor + Vector3.up * PlaceGap, Quaternion.identity) : null;
			}
			if (go == null) { return null; }
			// Components are searched on the parent first, so a spawned child object still finds
			// the item's root attributes.
			ItemAttributes item = go.GetComponentInParent<ItemAttributes>() ?? go.GetComponent<ItemAttributes>();
			if (item == null) { return null; }
			TeamOwnership.Claim(item, team);
			Plugin.Log("Shop layout: spawned +1 " + itemName + " for " + (team == TeamState.Red ? "Rojo" : "Azul") + " to cover the shortfall");
			return item;
		}

		// Items on a cart are not laid out; the rest come back in a stable order (view id, then instance id).
		private static List<ItemAttributes> FilterLayoutItems(List<ItemAttributes> items) {
			List<ItemAttributes> result = new List<ItemAttributes>(items.Count);
			foreach (ItemAttributes item in items) {
				if (item == null) { continue; }
				if (item.GetComponentInParent<PhysGrabCart>() != null) { continue; } // riding a cart
				result.Add(item);
			}
			if (result.Count > 1) {
				// Pairing counts on list order, so keep it the same from poll to poll.
				result.Sort(delegate(ItemAttributes left, ItemAttributes right) {
					int byView = ViewKey(left).CompareTo(ViewKey(right));
					return byView != 0 ? byView : left.GetInstanceID().CompareTo(right.GetInstanceID());
				});
			}
			return result;
		}

		private static int ViewKey(ItemAttributes item) {
			PhysGrabObject physGrabObject = item != null ? item.GetComponentInParent<PhysGrabObject>() : null;
			PhotonView view = physGrabObject != null ? physGrabObject.GetComponent<PhotonView>() : null;
			return view != null ? view.ViewID : 0;
		}

		private static bool AlreadyArranged(ItemAttributes item) {
			if (item == null) { return true; }
			PhysGrabObject physGrabObject = item.GetComponentInParent<PhysGrabObject>();
			int view = TeamOwnership.ViewIdOf(physGrabObject);
			// Objects without a Photon view are tracked by instance id, which is valid only in
			// this process and this level.
			if (view == 0) { return arrangedLocal.Contains(item.GetInstanceID()); }
			return arrangedViews.Contains(view);
		}

		private static void Mark(ItemAttributes item) {
			int view = TeamOwnership.ViewIdOf(item.GetComponentInParent<PhysGrabObject>());
			if (view != 0) { arrangedViews.Add(view); } else { arrangedLocal.Add(item.GetInstanceID()); }
		}

		// Lateral slot: on the team's side of the truck, later rows closer to the middle line, spread along the side for reach.
		// Vertical: drop to the floor under the spot (sample from above so low doorsteps and ramps under the truck count), so boxes
		// stand on the floor instead of floating at chest height, then hold the box still until someone grabs it.
		private static bool Place(ItemAttributes item, int team, int slot, int total, Vector3 anchor, Vector3 lateral, Vector3 length, Quaternion rotation) {
			if (item == null) { return false; }
			PhysGrabObject physGrabObject = item.GetComponentInParent<PhysGrabObject>();
			if (GameInternals.CurrentHolders(physGrabObject).Count > 0 || GameInternals.Deliverer(physGrabObject) != null) { return false; }
			if (GameInternals.IsEquippedItem(item)) { return false; } // safety net: never strip a player's equipped item or park it as floor.
			Transform body = physGrabObject != null ? physGrabObject.transform : item.transform;
			float side = team == TeamState.Red ? 1f : -1f;
			int row = slot / PerRow;
			int slotInRow = slot % PerRow;
			// A last row that is not full is centred on its own count. Example: 6 items make row 1
			// hold 2 slots, at offsets -0.275 and +0.275 m.
			int slotsHere = Mathf.Min(PerRow, total - row * PerRow);
			// Offsets are symmetric around the row centre. With 4 slots they are -0.825, -0.275,
			// 0.275 and 0.825 m.
			float alongOffset = (slotInRow - (slotsHere - 1) / 2f) * Spacing;
			// Example: row 0 sits at 1.5 m, row 1 at 0.8 m, and row 2 and later rows clamp at 0.3
			// m, so rows 2 and up stack on one line.
			float wallOffset = Mathf.Max(SideOffset - row * RowGap, 0.3f); // later rows sit closer to the middle line
			Vector3 spot = anchor + lateral * (side * wallOffset) + length * (LengthOffset + alongOffset);
			float ground;
			if (!GroundY(spot, body, out ground)) { Plugin.Log("Shop layout: no ground under the " + (team == TeamState.Red ? "red" : "blue") + " slot, leaving " + item.name + " where it is"); return false; }
			// The box is lifted 0.12 m above the hit point so it does not start inside the floor.
			Vector3 target = new Vector3(spot.x, ground + 0.12f, spot.z);
			// Flat distances ignore height, so a deep ramp under the truck does not trip the
			// limit.
			if (FlatDistance(target, anchor) > MaxSlotRadius || FlatDistance(body.position, target) > MaxMoveDistance) {
				Plugin.Log("Shop layout: " + (team == TeamState.Red ? "red" : "blue") + " slot too far from the truck, leaving " + item.name + " where it is"); return false;
			}
			body.position = target;
			// Blue is turned half a circle so both sides face the same way relative to their own
			// lane.
			body.rotation = team == TeamState.Blue ? rotation * Quaternion.Euler(0f, 180f, 0f) : rotation;
			Rigidbody physicsBody = body.GetComponent<Rigidbody>();
			if (physicsBody != null) {
				physicsBody.velocity = Vector3.zero; physicsBody.angularVelocity = Vector3.zero;
				physicsBody.isKinematic = true; // stays put until someone grabs or delivers it (PollUnfreeze)
			}
			// The item is marked only after a successful move, so an item refused for distance or
			// ground is tried again on later polls.
			Mark(item);
			Freeze(item);
			return true;
		}

		// Host only: a frozen box becomes physical again once someone holds or delivers it; boxes that are gone are forgotten.
		public static void PollUnfreeze() {
			if (!TeamNetworking.IsMasterSession) { return; }
			if (frozenViews.Count > 0) {
				List<int> gone = new List<int>();
				foreach (int view in frozenViews) {
					PhotonView photonView = PhotonView.Find(view);
					PhysGrabObject physGrabObject = photonView != null && photonView.gameObject != null ? (photonView.gameObject.GetComponent<PhysGrabObject>() ?? photonView.gameObject.GetComponentInParent<PhysGrabObject>()) : null;
					if (physGrabObject == null) { gone.Add(view); continue; } // the item left
					if (GameInternals.CurrentHolders(physGrabObject).Count > 0 || GameInternals.Deliverer(physGrabObject) != null) {
						Rigidbody physicsBody = physGrabObject.GetComponent<Rigidbody>();
						if (physicsBody != null) { physicsBody.isKinematic = false; }
						gone.Add(view);
					}
				}
				foreach (int id in gone) { frozenViews.Remove(id); }
			}
			if (frozenLocal.Count > 0) {
				List<int> gone = new List<int>();
				// Local ids cannot be looked up directly, so every item is scanned. Ids whose
				// object no longer exists are never found and stay in frozenLocal until Forget.
				foreach (ItemAttributes item in UnityEngine.Object.FindObjectsOfType<ItemAttributes>()) {
					if (item == null || !frozenLocal.Contains(item.GetInstanceID())) { continue; }
					PhysGrabObject physGrabObject = item.GetComponentInParent<PhysGrabObject>();
					if (physGrabObject == null) { gone.Add(item.GetInstanceID()); continue; }
					if (GameInternals.CurrentHolders(physGrabObject).Count > 0 || GameInternals.Deliverer(physGrabObject) != null) {
						Rigidbody physicsBody = physGrabObject.GetComponent<Rigidbody>();
						if (physicsBody != null) { physicsBody.isKinematic = false; }
						gone.Add(item.GetInstanceID());
					}
				}
				foreach (int id in gone) { frozenLocal.Remove(id); }
			}
		}

		private static void Freeze(ItemAttributes item) {
			int view = TeamOwnership.ViewIdOf(item.GetComponentInParent<PhysGrabObject>());
			if (view != 0) { frozenViews.Add(view); } else { frozenLocal.Add(item.GetInstanceID()); }
		}

		// Nearest surface below the spot that is not the item itself; triggers and the Ignore Raycast layer do not count.
		private static bool GroundY(Vector3 spot, Transform root, out float ground) {
			// The ray starts 2 m above the slot and reaches 6 m, so it finds floor from 2 m above
			// down to 4 m below the slot. Bit 2 is Unity's built-in Ignore Raycast layer.
			RaycastHit[] hits = Physics.RaycastAll(spot + Vector3.up * 2f, Vector3.down, 6f, ~(1 << 2), QueryTriggerInteraction.Ignore);
			// RaycastAll returns hits in no fixed order, so they are sorted to take the nearest
			// one that is not the item.
			Array.Sort(hits, delegate(RaycastHit left, RaycastHit right) { return left.distance.CompareTo(right.distance); });
			foreach (RaycastHit hit in hits) {
				if (hit.transform == null) { continue; }
				if (root != null && (hit.transform == root || hit.transform.IsChildOf(root))) { continue; }
				ground = hit.point.y;
				return true;
			}
			ground = 0f;
			return false;
		}

		// Time of the last NotePopulate; negative before the first one.
		private static float populateSeenTime = -1f;
		private static float anchorSeenTime = -1f;
		private static readonly HashSet<int> arrangedViews = new HashSet<int>();
		private static readonly HashSet<int> arrangedLocal = new HashSet<int>();
		private static readonly HashSet<int> frozenViews = new HashSet<int>();
		private static readonly HashSet<int> frozenLocal = new HashSet<int>();
		private static readonly HashSet<string> warnedShortfall = new HashSet<string>();
		private static float layoutWindowUntil = -1f; // opened by NotePopulate
	}
}
