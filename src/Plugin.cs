/*
 * Adds saddle bags, treats, trinkets and related items for tamed lox, and stores each creature's
 * saddle choice as boolean flags on its networked ZDO under the keys "LoxSaddleBags",
 * "EnchantedLoxSaddleBags" and "LoxBellSaddle". Awake loads models, icons and sounds from an asset
 * bundle next to the plugin assembly into static fields. It then applies every Harmony patch in
 * the assembly and defers item registration to AddItems, which reads those fields. The UseItem
 * patch writes the flags. The Awake, SetSaddle, hover-text and key-input code reads them to attach
 * a Container, swap the saddle model, extend the hover text and open the bags. While the enchanted
 * flag is set, the creature skips enemy searches and damage reactions.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace LoxSaddleBags
{
    /// <summary>
    /// BepInEx entry point. ModGUID is also passed to the Harmony constructor in Awake, so it is
    /// the owner id that Harmony reports for every patch applied here.
    /// </summary>
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public class Plugin : BaseUnityPlugin
    {
		/// <summary>
		/// Added to the plugin's GameObject in Awake, so its Update runs every frame. Pressing Z
		/// while looking at a creature whose ZDO has the bags flag opens that creature's Container,
		/// or closes the inventory GUI if it already reports an open container.
		/// </summary>
		public class LoxBagInput : MonoBehaviour
		{
			private void Update()
			{
				// GetKeyDown is true only on the frame the key goes down, so holding Z toggles
				// once, not on every frame.
				if (!Input.GetKeyDown(KeyCode.Z))
					return;

				Player player = Player.m_localPlayer;
				if (player == null)
					return;

				GameObject hover = player.GetHoverObject();
				if (hover == null)
					return;

				// The hovered object may be a child collider of the creature, so the search walks
				// up the hierarchy to the object that carries the Tameable.
				Tameable tameable = hover.GetComponentInParent<Tameable>();
				if (tameable == null)
					return;

				ZNetView nview = tameable.GetComponent<ZNetView>();
				if (nview == null || !nview.IsValid())
					return;

				// Only the bags flag opens the bags; a bell saddle or vanilla saddle leaves the
				// key without effect.
				bool loxSaddle =
					nview.GetZDO().GetBool("LoxSaddleBags", false);

				if (!loxSaddle)
					return;

				Container container = tameable.GetComponent<Container>();

				if (container == null)
					return;

				if (InventoryGui.instance == null)
					return;

				// The same key closes the GUI: one press opens the bags, the next press hides the
				// inventory again.
				if (InventoryGui.instance.IsContainerOpen())
				{
					InventoryGui.instance.Hide();
					return;
				}

				// Opens the creature's Container as if the player had used it directly, with hold
				// and alt both false.
				container.Interact(player, false, false);
			}
		}
		/// <summary>
		/// Postfix on Tameable.SetSaddle. When the saddle is disabled, it removes the spawned bag
		/// model and makes the vanilla saddle visible again. When the saddle is enabled and a bag
		/// or bell flag is set, it hides the vanilla saddle renderers and spawns the chosen model
		/// under the "Mount" child. The spawned object is named "TEST_BAGS", which serves as the
		/// marker for both removal and the duplicate guard.
		/// </summary>
		[HarmonyPatch(typeof(Tameable), "SetSaddle")]
		public static class SaddleModelPatch
		{
			private static void Postfix(Tameable __instance, bool enabled)
			{
				Debug.Log(
						"HAS VANILLA SADDLE: " +
						__instance.GetComponent<ZNetView>()
							.GetZDO()
							.GetBool(ZDOVars.s_haveSaddleHash, false)
					);

				// REMOVE BAGS / RESTORE SADDLE
				if (!enabled)
				{
					// Searches the whole hierarchy, including inactive children, for the marker
					// object that the enabled branch created.
					Transform bags =
						__instance.GetComponentsInChildren<Transform>(true)
						.FirstOrDefault(x => x.name == "TEST_BAGS");

					if (bags != null)
					{
						UnityEngine.Object.Destroy(bags.gameObject);
					}

					Transform saddle =
						__instance.GetComponentsInChildren<Transform>(true)
						.FirstOrDefault(x => x.name == "Sadel");

					// Restores the renderers that the enabled branch switched off. The saddle
					// object itself was never deactivated, so re-enabling its renderers is enough.
					if (saddle != null)
					{
						Renderer[] renderers =
							saddle.GetComponentsInChildren<Renderer>(true);

						foreach (Renderer r in renderers)
						{
							r.enabled = true;
						}
					}

					return;
				}

				// ADD BAGS
				ZNetView nview = __instance.GetComponent<ZNetView>();
				// The ZDO holds the saddle flags, so without a valid network view there is nothing
				// to decide on and the model is left as it is.
				if (nview == null || !nview.IsValid())
					return;

				bool loxSaddle =
					nview.GetZDO().GetBool("LoxSaddleBags", false);

				bool bellSaddle =
					nview.GetZDO().GetBool("LoxBellSaddle", false);

				// JEŚLI NIE UŻYWAMY WŁASNEGO SIODŁA, NIE RUSZAMY VANILLA SIODŁA
				if (!loxSaddle && !bellSaddle)
					return;

				bool enchanted =
					nview.GetZDO().GetBool("EnchantedLoxSaddleBags", false);

				GameObject prefabToSpawn;

				// The bell flag wins over the others. For example, if both LoxBellSaddle and
				// EnchantedLoxSaddleBags are true, BellSaddleModel is spawned and the enchanted
				// model is not.
				if (bellSaddle)
				{
					prefabToSpawn = Plugin.BellSaddleModel;
				}
				else
				{
					prefabToSpawn = enchanted
						? Plugin.EnchantedSaddleModel
						: Plugin.SaddleModel;
				}

				// The model fields stay null if the asset bundle or asset failed to load in Awake,
				// so spawning stops here.
				if (prefabToSpawn == null)
				{
					Debug.Log("MODEL TO SPAWN IS NULL");
					return;
				}

				// "Sadel" is the child name the code looks for as the vanilla saddle. If it is not
				// found, the bags are still added but nothing is hidden.
				Transform vanillaSaddle =
					__instance.GetComponentsInChildren<Transform>(true)
					.FirstOrDefault(x => x.name == "Sadel");
				Debug.Log(
					$"SADDLE FOUND: {vanillaSaddle != null}"
				);


				if (vanillaSaddle != null)
				{
					if (vanillaSaddle != null)
					{
						// Renderers are disabled, not the GameObject, so the disabled branch above
						// can bring the saddle back just by re-enabling them.
						Renderer[] hiddenRenderers = vanillaSaddle.GetComponentsInChildren<Renderer>(true);

						foreach (Renderer r in hiddenRenderers)
						{
							r.enabled = false;
						}

						Debug.Log("VANILLA SADDLE HIDDEN");
					}

					// Diagnostic listing of the saddle's renderers and skinned meshes; it changes
					// no state.
					Renderer[] renderers =
						vanillaSaddle.GetComponentsInChildren<Renderer>(true);

					foreach (Renderer r in renderers)
					{
						Debug.Log("RENDERER: " + r.name);
					}

					SkinnedMeshRenderer[] smrs =
						vanillaSaddle.GetComponentsInChildren<SkinnedMeshRenderer>(true);

					foreach (SkinnedMeshRenderer smr in smrs)
					{
						Debug.Log("SMR: " + smr.name);
					}
				}

				// BAGS
				Transform parent =
					__instance.GetComponentsInChildren<Transform>(true)
					.FirstOrDefault(x => x.name == "Mount");

				// Creatures without a "Mount" child get the model attached to their root
				// transform, so the fixed local offsets below then apply relative to the root.
				if (parent == null)
				{
					parent = __instance.transform;
				}

				// Find checks only direct children of the parent. This stops a second
				// SetSaddle(true) call from stacking another copy of the model.
				if (parent.Find("TEST_BAGS") != null)
					return;

				// The model is parented to the mount transform, so it follows the creature's
				// movement and animation.
				GameObject go = UnityEngine.Object.Instantiate(prefabToSpawn,parent);

				// This name is the marker used both by the guard above and by the removal branch.
				go.name = "TEST_BAGS";

				// The same local position, rotation and scale apply to the normal, enchanted and
				// bell models, so changing them moves all three variants.
				go.transform.localPosition =
					new Vector3(0.000f, -0.017f,0.010f);

				go.transform.localRotation =
					Quaternion.Euler(255f, 0f, 0f);

				go.transform.localScale =
					Vector3.one;
			}
		}

		/// <summary>
		/// Prefix on Character.GetSlideAngle for creatures that have a Tameable, whose object name
		/// starts with "Lox" and that have the Mistlands trinket equipped. For these it returns 90
		/// and skips the original; for all others the original runs unchanged.
		/// </summary>
		[HarmonyPatch(typeof(Character), "GetSlideAngle")]
		public static class LoxMistlandsTrinketSlopePatch
		{
			private static bool Prefix(Character __instance, ref float __result)
			{
				if (__instance == null)
					return true;

				Tameable tameable = __instance.GetComponent<Tameable>();
				if (tameable == null)
					return true;

				// Instance names carry suffixes such as "(Clone)", so a prefix match is used.
				// Tamed status is not checked here, only the presence of the Tameable component.
				if (!__instance.name.StartsWith("Lox"))
					return true;

				// The equipped-trinket lookup is delegated to LoxTrinketGrid with the trinket's
				// prefab name.
				bool hasMistlands =
					LoxTrinketGrid.HasEquippedTrinket(
						tameable,
						"LoxTrinketMistlandsItem"
					);

				if (!hasMistlands)
					return true;

				// 90 degrees is the steepest angle a ground slope can have, so no slope can exceed
				// the value returned here.
				__result = 90f;
				return false;
			}
		}

		/// <summary>
		/// Postfix on MonsterAI.Awake that adds both treats to the lox's list of consumable items,
		/// so the creature accepts them as food.
		/// </summary>
		[HarmonyPatch(typeof(MonsterAI), "Awake")]
		public static class LoxFoodPatch
		{
			private static void Postfix(MonsterAI __instance)
			{
				if (!__instance.name.StartsWith("Lox"))
					return;

				// GetItemPrefab gives null when the treat was not registered; the null-conditional
				// then leaves the ItemDrop null and that treat is skipped.
				ItemDrop healingTreat =
					ObjectDB.instance.GetItemPrefab("LoxHealingTreat")
					?.GetComponent<ItemDrop>();

				ItemDrop energyTreat =
					ObjectDB.instance.GetItemPrefab("LoxEnergyTreat")
					?.GetComponent<ItemDrop>();

				// The Contains checks keep each treat in the list at most once.
				if (healingTreat != null &&
					!__instance.m_consumeItems.Contains(healingTreat))
				{
					__instance.m_consumeItems.Add(healingTreat);
				}

				if (energyTreat != null &&
					!__instance.m_consumeItems.Contains(energyTreat))
				{
					__instance.m_consumeItems.Add(energyTreat);
				}
			}
		}

		/// <summary>
		/// Postfix on Tameable.OnConsumedItem that applies the treat effects once the creature has
		/// eaten. The healing treat heals the creature, and the energy treat writes the saddle's
		/// maximum stamina into the creature's ZDO.
		/// </summary>
		[HarmonyPatch(typeof(Tameable), "OnConsumedItem")]
		public static class LoxTreatPatch
		{
			private static void Postfix(
				Tameable __instance,
				ItemDrop item)
			{
				if (__instance == null || item == null)
					return;

				// The null-conditional chain yields null for items without a drop prefab, which
				// matches neither treat name and does nothing.
				string prefabName =
					item.m_itemData?.m_dropPrefab?.name;

				Character character =
					__instance.GetComponent<Character>();

				if (character == null)
					return;

				if (prefabName == "LoxHealingTreat")
				{
					// 99999 is far above any normal creature health, so it acts as a full heal;
					// the second argument is passed as true.
					character.Heal(99999f, true);
				}
				else if (prefabName == "LoxEnergyTreat")
				{
					// The saddle component lives on a child object and may be inactive, hence the
					// search that includes inactive children.
					Sadle sadle =
						__instance.GetComponentInChildren<Sadle>(true);

					if (sadle == null)
					{
						Debug.LogError("LOX ENERGY TREAT: SADLE NOT FOUND");
						return;
					}

					ZNetView nview =
						__instance.GetComponent<ZNetView>();

					if (nview == null || !nview.IsValid())
					{
						Debug.LogError("LOX ENERGY TREAT: ZNETVIEW INVALID");
						return;
					}

					float maxStamina =
						sadle.GetMaxStamina();

					// Stamina is read from the creature's ZDO, so writing the maximum there
					// refills the mount on every peer that reads that ZDO.
					nview.GetZDO()
						.Set(ZDOVars.s_stamina, maxStamina);

					Debug.Log(
						$"LOX STAMINA RESTORED TO {maxStamina}"
					);
				}
			}

		}

		/// <summary>
		/// Prefix on Sadle.RPC_RemoveSaddle. It refuses removal while the bags hold any item or any
		/// trinket is equipped, and otherwise destroys the Container and lets the original removal
		/// run.
		/// </summary>
		[HarmonyPatch(typeof(Sadle), "RPC_RemoveSaddle")]
		public static class PreventRemoveSaddlePatch
		{
			private static bool Prefix(Sadle __instance, long sender, Vector3 userPoint)
			{
				if (__instance == null)
					return true;

				Tameable tameable = __instance.GetTameable();
				if (tameable == null)
					return true;

				Container container =
					tameable.GetComponent<Container>();

				// A creature without a Container or inventory counts as having empty bags.
				int itemCount = 0;

				if (container != null &&
					container.GetInventory() != null)
				{
					itemCount =
						container.GetInventory().NrOfItems();
				}

				bool hasTrinkets =
					LoxTrinketGrid.HasAnyEquippedTrinket(tameable);

				// For example, 0 items and no trinkets lets removal proceed, while 1 item or 1
				// equipped trinket blocks it.
				if (itemCount > 0 || hasTrinkets)
				{
					// The RPC can be sent by another peer, so the message is shown only when the
					// sender's UID is this machine's own.
					if (Player.m_localPlayer != null &&
						ZNet.instance != null &&
						sender == ZNet.GetUID())
					{
						Player.m_localPlayer.Message(
							MessageHud.MessageType.Center,
							LocalizationManager.Instance.TryTranslate(
								"$loxsaddle_msg_empty_bags_first"
							)
						);
					}

					// Returning false skips the original, so the saddle and the ZDO flags stay
					// unchanged.
					return false;
				}

				if (container != null)
				{
					// The Container is destroyed so an unsaddled creature carries no bag
					// inventory; GetOrCreateContainer adds a new one the next time bags are
					// fitted.
					UnityEngine.Object.Destroy(container);
				}

				return true;
			}
		}

		/// <summary>
		/// Logs every saddle interaction for diagnostics; it has no effect on gameplay.
		/// </summary>
		[HarmonyPatch(typeof(Sadle), "Interact")]
		public static class SaddleDebugPatch
		{
			private static void Prefix(Sadle __instance)
			{
				Debug.Log("SADDLE INTERACT");
			}
		}

		/// <summary>
		/// Postfix on Tameable.Awake. Components added at runtime are not part of the creature
		/// prefab, so each time a bagged creature is instantiated its Container and enchanted AI
		/// state have to be restored from the ZDO flags.
		/// </summary>
		[HarmonyPatch(typeof(Tameable), "Awake")]
		public static class RestoreContainerPatch
		{
			private static void Postfix(Tameable __instance)
			{
				ZNetView nview =
					__instance.GetComponent<ZNetView>();

				if (nview == null || !nview.IsValid())
					return;

				bool loxSaddle =
					nview.GetZDO().GetBool("LoxSaddleBags", false);

				bool enchanted =
					nview.GetZDO().GetBool("EnchantedLoxSaddleBags", false);

				// Without the bags flag, the enchanted flag alone has no effect here.
				if (!loxSaddle)
					return;

				Plugin.GetOrCreateContainer(__instance);

				if (enchanted)
				{
					// m_aiSkipTarget is not stored in the ZDO, so it has to be set again on every
					// Awake.
					Plugin.UpdateEnchantedState(__instance, true);

				}
			}
		}

		/// <summary>
		/// Prefix on BaseAI.FindEnemy. Any AI whose creature has a Tameable and the enchanted flag
		/// in its ZDO gets no enemy, and the original search never runs.
		/// </summary>
		[HarmonyPatch(typeof(BaseAI), "FindEnemy")]
		public static class EnchantedLoxFindEnemyPatch
		{
			private static bool Prefix(
				BaseAI __instance,
				ref Character __result)
			{
				Tameable tameable =
					__instance.GetComponent<Tameable>();

				if (tameable == null)
					return true;

				ZNetView nview =
					tameable.GetComponent<ZNetView>();

				if (nview == null || !nview.IsValid())
					return true;

				bool enchanted =
					nview.GetZDO().GetBool(
						"EnchantedLoxSaddleBags",
						false
					);

				if (!enchanted)
					return true;

				// A null result means no enemy was found; returning false keeps the original from
				// overwriting it.
				__result = null;

				return false;
			}
		}

		/// <summary>
		/// Prefix on MonsterAI.OnDamaged that skips the original reaction to damage entirely for
		/// creatures with the enchanted flag; all other creatures are unaffected.
		/// </summary>
		[HarmonyPatch(typeof(MonsterAI), "OnDamaged")]
		public static class EnchantedLoxOnDamagedPatch
		{
			private static bool Prefix(
				MonsterAI __instance,
				float damage,
				Character attacker)
			{
				Tameable tameable =
					__instance.GetComponent<Tameable>();

				if (tameable == null)
					return true;

				ZNetView nview =
					tameable.GetComponent<ZNetView>();

				if (nview == null || !nview.IsValid())
					return true;

				bool enchanted =
					nview.GetZDO().GetBool(
						"EnchantedLoxSaddleBags",
						false
					);

				if (!enchanted)
					return true;

				return false;
			}
		}

		/// <summary>
		/// Second patch on RPC_RemoveSaddle, alongside PreventRemoveSaddlePatch. Harmony runs
		/// postfixes even when a prefix has skipped the original, so the "DONE" line is also logged
		/// when removal was refused.
		/// </summary>
		[HarmonyPatch(typeof(Sadle), "RPC_RemoveSaddle")]
		public static class RemoveSaddleDebugPatch
		{
			private static void Prefix()
			{
				Debug.Log("RPC_REMOVE_SADDLE");
			}

			private static void Postfix()
			{
				Debug.Log("RPC_REMOVE_SADDLE DONE");
			}
		}

		/// <summary>
		/// Prefix on Tameable.UseItem that takes over saddle fitting for the two bag items,
		/// identified by drop prefab name. Any other item goes to the original. __result tells the
		/// caller whether the item was handled.
		/// </summary>
		[HarmonyPatch(typeof(Tameable), "UseItem")]
		public static class SaddleBagUsePatch
		{
			private static bool Prefix(
				Tameable __instance,
				Humanoid user,
				ItemDrop.ItemData item,
				ref bool __result)
			{
				// A null item or a missing drop prefab gives a null name, which falls through to
				// the original.
				string prefabName = item?.m_dropPrefab?.name;

				bool isNormal =
					prefabName == "LoxSaddleBags";

				bool isEnchanted =
					prefabName == "EnchantedLoxSaddleBags";

				if (!isNormal && !isEnchanted)
					return true;

				ZNetView nview =
					__instance.GetComponent<ZNetView>();

				// A false result with the original skipped means the bags are neither fitted nor
				// consumed.
				if (nview == null || !nview.IsValid())
				{
					__result = false;
					return false;
				}

				if (!__instance.IsTamed())
				{
					__result = false;
					return false;
				}

				// If a saddle is already fitted, the use is reported as handled (true) so the game
				// does not try other uses, but the item is kept.
				if (nview.GetZDO().GetBool(
					ZDOVars.s_haveSaddleHash,
					false))
				{
					user.Message(
						MessageHud.MessageType.Center,
						__instance.GetHoverName() + " $hud_saddle_already"
					);

					__result = true;
					return false;
				}

				// The flags are written before the AddSaddle RPC, so the SetSaddle postfix that
				// picks the model can already see which bag type was fitted.
				nview.GetZDO().Set(
					"LoxSaddleBags",
					true
				);


				// Enchanted bags set both flags: LoxSaddleBags marks a bag saddle of either kind,
				// and EnchantedLoxSaddleBags picks the variant.
				if (isEnchanted)
				{
					nview.GetZDO().Set(
						"EnchantedLoxSaddleBags",
						true
					);

					Plugin.UpdateEnchantedState(
						__instance,
						true
					);

					
				}
				Debug.Log("ENCHANTED BEFORE ADDSADDLE: " +
					nview.GetZDO().GetBool("EnchantedLoxSaddleBags", false));
				// The vanilla AddSaddle RPC sets the saddle state, and through it the SetSaddle
				// postfix spawns the bag model.
				nview.InvokeRPC("AddSaddle");
				Debug.Log("AFTER ADDSADDLE: " +
					nview.GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false));

				// Exactly one bag item is taken from the user's inventory per successful fitting.
				user.GetInventory().RemoveOneItem(item);

				user.Message(
					MessageHud.MessageType.Center,
					__instance.GetHoverName() + " $hud_saddle_ready"
				);

				// The Container is attached right away, so the bags open without waiting for the
				// creature to be reloaded.
				Plugin.GetOrCreateContainer(__instance);

				__result = true;
				return false;
			}
		}

		/// <summary>
		/// Prefix on Container.Awake. Container values set here are in place before the original
		/// Awake reads them. A Container added by AddComponent runs Awake at once, so the bags
		/// receive this name and size. The check is for any Tameable, not only lox.
		/// </summary>
		[HarmonyPatch(typeof(Container), "Awake")]
		public static class ContainerAwakePatch
		{
			private static void Prefix(Container __instance)
			{
				if (__instance.GetComponent<Tameable>() == null)
					return;

				__instance.m_name = "$loxsaddle_inventory_bags_name";
				__instance.m_width = 6;
				// 6 columns by 4 rows gives 24 slots.
				__instance.m_height = 4;
			}
		}

		/// <summary>
		/// Postfix that adds a translated line to the hover text of any creature whose ZDO has the
		/// bags flag.
		/// </summary>
		[HarmonyPatch(typeof(Tameable), "GetHoverText")]
		public static class TameableHoverPatch
		{
			private static void Postfix(
				Tameable __instance,
				ref string __result)
			{
				ZNetView nview = __instance.GetComponent<ZNetView>();
				if (nview == null || !nview.IsValid()) return;

				bool loxSaddle =
					nview.GetZDO().GetBool("LoxSaddleBags", false);

				if (!loxSaddle)
				{
					return;
				}

				// The line is appended after the vanilla hover text, on a new line.
				__result += "\n" +
					LocalizationManager.Instance.TryTranslate(
						"$loxsaddle_hover_open_bags"
					);
			}
		}

		/// <summary>
		/// Postfix on ObjectDB.Awake that replaces item names and descriptions with localization
		/// tokens. These override the raw names set at registration, such as the trinket prefab
		/// names from CreateTrinket.
		/// </summary>
		[HarmonyPatch(typeof(ObjectDB), "Awake")]
		public static class ObjectDBAwakePatch
		{
			/// <summary>
			/// Sets the name and description of one item; a missing prefab is logged and a missing
			/// ItemDrop is skipped.
			/// </summary>
			private static void PatchItem(ObjectDB db,string prefabName,string name,
				string description)
			{
				GameObject prefab =
					db.GetItemPrefab(prefabName);

				if (prefab == null)
				{
					Debug.Log(prefabName + " prefab not found");
					return;
				}

				ItemDrop item =
					prefab.GetComponent<ItemDrop>();

				if (item == null)
					return;

				item.m_itemData.m_shared.m_name =
					name;

				item.m_itemData.m_shared.m_description =
					description;
			}
			private static void Postfix(ObjectDB __instance)
			{
				GameObject prefab =
					__instance.GetItemPrefab("LoxSaddleBags");

				// If the bags prefab is missing, every later rename in this method is skipped,
				// including the treats and trinkets.
				if (prefab == null)
				{
					Debug.Log("LoxSaddleBags prefab not found");
					return;
				}

				GameObject enchantedPrefab =
					__instance.GetItemPrefab("EnchantedLoxSaddleBags");

				// Unlike the bags, the enchanted, healing and energy prefabs are renamed only when
				// present and do not stop the rest of the method.
				if (enchantedPrefab != null)
				{
					ItemDrop enchantedItemDrop =
						enchantedPrefab.GetComponent<ItemDrop>();

					enchantedItemDrop.m_itemData.m_shared.m_name =
						"$loxsaddle_item_enchantedbags_name";

					enchantedItemDrop.m_itemData.m_shared.m_description =
						"$loxsaddle_item_enchantedbags_desc";

				}

				ItemDrop itemDrop =
					prefab.GetComponent<ItemDrop>();

				if (itemDrop == null)
					return;

				itemDrop.m_itemData.m_shared.m_name =
					"$loxsaddle_item_bags_name";

				itemDrop.m_itemData.m_shared.m_description =
					"$loxsaddle_item_bags_desc";

				GameObject healingPrefab =
					__instance.GetItemPrefab("LoxHealingTreat");

				if (healingPrefab != null)
				{
					ItemDrop healingItem =
						healingPrefab.GetComponent<ItemDrop>();

					healingItem.m_itemData.m_shared.m_name =
						"$loxsaddle_item_healingtreat_name";

					healingItem.m_itemData.m_shared.m_description =
						"$loxsaddle_item_healingtreat_desc";
				}

				GameObject energyPrefab =
					__instance.GetItemPrefab("LoxEnergyTreat");

				if (energyPrefab != null)
				{
					ItemDrop energyItem =
						energyPrefab.GetComponent<ItemDrop>();

					energyItem.m_itemData.m_shared.m_name =
						"$loxsaddle_item_energytreat_name";

					energyItem.m_itemData.m_shared.m_description =
						"$loxsaddle_item_energytreat_desc";
				}

				// The trinkets and the flute go through PatchItem, so each one that is missing is
				// logged and skipped on its own.
				PatchItem(
					__instance,
					"LoxTrinketOceanItem",
					"$loxsaddle_item_trinket_ocean_name",
					"$loxsaddle_item_trinket_ocean_desc"
				);

				PatchItem(
					__instance,
					"LoxTrinketUlvItem",
					"$loxsaddle_item_trinket_ulv_name",
					"$loxsaddle_item_trinket_ulv_desc"
				);

				PatchItem(
					__instance,
					"LoxTrinketMistlandsItem",
					"$loxsaddle_item_trinket_mistlands_name",
					"$loxsaddle_item_trinket_mistlands_desc"
				);

				PatchItem(
					__instance,
					"LoxTrinketAshlandsItem",
					"$loxsaddle_item_trinket_ashlands_name",
					"$loxsaddle_item_trinket_ashlands_desc"
				);

				PatchItem(
					__instance,
					"LoxTrinketTeleportItem",
					"$loxsaddle_item_trinket_teleport_name",
					"$loxsaddle_item_trinket_teleport_desc"
				);

				PatchItem(
					__instance,
					"LoxFlute",
					"$loxsaddle_item_flute_name",
					"$loxsaddle_item_flute_desc"
				);
			}
		}
		/// <summary>
		/// ModGUID, ModName and ModVersion fill the BepInEx attribute; ModGUID is also the Harmony
		/// id.
		/// </summary>
		public const string ModGUID = "pl.torsavia.loxsaddlebags";
        public const string ModName = "Lox Saddle Bags";
        public const string ModVersion = "0.0.1";
		/// <summary>
		/// Loaded once in Awake. If the file is missing it stays null, no asset below is loaded,
		/// and every model, icon and sound field stays null.
		/// </summary>
		public static AssetBundle Bundle;
		// === MODELS ===
		public static GameObject SaddleModel;
		public static GameObject EnchantedSaddleModel;
		/// <summary>
		/// The drop models replace the look of the item prefabs in AddItems. SaddleModel,
		/// EnchantedSaddleModel and BellSaddleModel are the ones SaddleModelPatch mounts on the
		/// creature.
		/// </summary>
		public static GameObject DropSaddleModel;
		public static GameObject BellSaddleModel;
		public static GameObject DropBellSaddleModel;
		public static GameObject EnchantedDropSaddleModel;
		public static GameObject HealingTreatModel;
		public static GameObject EnergyTreatModel;
		public static GameObject FluteModel;
		public static GameObject OceanTrinketModel;
		public static GameObject MistlandsTrinketModel;
		public static GameObject AshlandsTrinketModel;
		public static GameObject UlvTrinketModel;
		/// <summary>
		/// Filled in Awake by matching bundle asset names, sorted by path; clips that fail to load
		/// are left out, so the arrays can be empty.
		/// </summary>
		public static AudioClip[] FluteSounds;
		public static AudioClip[] BellSaddleSounds;
		public static GameObject TeleportTrinketModel;
		public static Sprite TeleportTrinketIcon;
		public static GameObject TeleportStaffModel;
		public static AudioClip TeleportStaffSound;

		// === ICONS ===
		public static Sprite OceanTrinketIcon;
		public static Sprite BellSaddleIcon;
		public static Sprite MistlandsTrinketIcon;
		public static Sprite AshlandsTrinketIcon;
		public static Sprite UlvTrinketIcon;
		public static Sprite FluteIcon;
		public static Sprite HealingTreatIcon;
		public static Sprite EnergyTreatIcon;
		public static Sprite SaddleIcon;
		public static Sprite EnchantedSaddleIcon;
		public static Sprite TeleportStaffIcon;
		public static Sprite icon_banner1;
		public static Sprite icon_banner2;
		public static Sprite icon_banner3;
		/// <summary>
		/// Loads the bundle and every asset into static fields, applies all Harmony patches, and
		/// schedules AddItems. This runs once, when BepInEx starts the plugin.
		/// </summary>
		private void Awake()
        {
			string pluginFolder = Path.GetDirectoryName(
		Assembly.GetExecutingAssembly().Location
			);

			string bundlePath = Path.Combine(
				pluginFolder,
				"loxbundle"
			);
			// The bundle file "loxbundle" must sit in the same folder as the plugin assembly.
			Bundle = AssetBundle.LoadFromFile(bundlePath);
			if (Bundle != null)
			{
				TeleportStaffSound =
				Bundle.LoadAsset<AudioClip>("assets/loxbundle/teleportstaffsound.wav");
				// Lists every asset path in the bundle. These lowercase full paths are the form
				// the LoadAsset calls below must match.
				foreach (var assetName in Bundle.GetAllAssetNames())
				{
					Debug.Log("ASSET: " + assetName);
				}
				GameObject saddlePrefab =
				Bundle.LoadAsset<GameObject>("assets/loxbundle/loxsaddlebagsmodel.prefab");
				Plugin.SaddleModel = saddlePrefab;

				Plugin.EnchantedSaddleModel =
				Bundle.LoadAsset<GameObject>("assets/loxbundle/enchantedsaddlemodel.prefab");

				foreach (var assetName in Bundle.GetAllAssetNames())
				{
					Debug.Log("ASSET: " + assetName);
				}

				// Diagnostic listing of the saddle model's meshes; the loaded prefab itself is not
				// changed.
				if (saddlePrefab != null)
				{
					foreach (var smr in saddlePrefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
					{
						Debug.Log("SMR: " + smr.name);
					}

					foreach (var mf in saddlePrefab.GetComponentsInChildren<MeshFilter>(true))
					{
						Debug.Log("MESHFILTER: " + mf.name);
					}
				}
				DropSaddleModel =
					Bundle.LoadAsset<GameObject>("assets/loxbundle/dropsaddlebags.prefab");

				EnchantedDropSaddleModel =
					Bundle.LoadAsset<GameObject>("assets/loxbundle/enchantedsaddle.prefab");

				HealingTreatModel =
					Bundle.LoadAsset<GameObject>("assets/loxbundle/loxtreathealth.prefab");

				EnergyTreatModel =
					Bundle.LoadAsset<GameObject>("assets/loxbundle/loxtreatstamina.prefab");

				OceanTrinketModel =
					Bundle.LoadAsset<GameObject>("assets/loxbundle/loxtrinketocean.prefab");

				UlvTrinketModel =
					Bundle.LoadAsset<GameObject>("assets/loxbundle/loxtrinketulv.prefab");

				MistlandsTrinketModel =
					Bundle.LoadAsset<GameObject>("assets/loxbundle/loxtrinketmistlands.prefab");

				AshlandsTrinketModel =
					Bundle.LoadAsset<GameObject>("assets/loxbundle/loxtrinketashlands.prefab");

				TeleportTrinketModel =
					Bundle.LoadAsset<GameObject>("assets/loxbundle/teleportloxtrinket.prefab");

				TeleportStaffModel =
					Bundle.LoadAsset<GameObject>("assets/loxbundle/teleportloxstaff.prefab");

				BellSaddleModel =
					Bundle.LoadAsset<GameObject>("assets/loxbundle/saddlebells.prefab");
				DropBellSaddleModel =
					Bundle.LoadAsset<GameObject>("assets/loxbundle/saddlebellsitem.prefab");
				BellSaddleIcon =
					Bundle.LoadAsset<Sprite>("assets/icons/icon_saddlebells.png");
				TeleportTrinketIcon =
					Bundle.LoadAsset<Sprite>("assets/icons/icon_teleporttrinket.png");
				TeleportStaffIcon =
					Bundle.LoadAsset<Sprite>("assets/icons/icon_teleportstaff.png");

				FluteModel = Bundle.LoadAsset<GameObject>(
				"assets/loxbundle/flute.prefab");

				FluteIcon = Bundle.LoadAsset<Sprite>(
					"assets/icons/icon_flute.png");

				SaddleIcon = Bundle.LoadAsset<Sprite>(
					"assets/icons/icon_loxsaddlebags.png");

				EnchantedSaddleIcon = Bundle.LoadAsset<Sprite>(
					"assets/icons/icon_enchantedloxsaddlebags.png");

				HealingTreatIcon = Bundle.LoadAsset<Sprite>(
					"assets/icons/icon_treathealth.png");

				// Collects audio assets whose path contains "loxflutesound" and ends in .wav, .ogg
				// or .mp3. Sorting is by string, so for example "…sound10.wav" comes before
				// "…sound2.wav".
				string[] fluteSoundPaths = Bundle
		.GetAllAssetNames()
		.Where(path =>
			path.Contains("loxflutesound") &&
			(
				path.EndsWith(".wav") ||
				path.EndsWith(".ogg") ||
				path.EndsWith(".mp3")
			)
		)
		.OrderBy(path => path)
		.ToArray();

				foreach (string path in fluteSoundPaths)
				{
					Debug.Log("FLUTE SOUND PATH FOUND: " + path);
				}

				// Paths that do not load as an AudioClip are dropped, so FluteSounds can be
				// shorter than fluteSoundPaths.
				FluteSounds = fluteSoundPaths
					.Select(path => Bundle.LoadAsset<AudioClip>(path))
					.Where(clip => clip != null)
					.ToArray();
	

				// The bell sounds use the same filter, sort and load steps as the flute, keyed on
				// "chimes".
				string[] bellSoundPaths = Bundle
	.GetAllAssetNames()
	.Where(path =>
		path.Contains("chimes") &&
		(
			path.EndsWith(".wav") ||
			path.EndsWith(".ogg") ||
			path.EndsWith(".mp3")
		)
	)
	.OrderBy(path => path)
	.ToArray();

				foreach (string path in bellSoundPaths)
				{
					Debug.Log("BELL SOUND PATH FOUND: " + path);
				}

				BellSaddleSounds = bellSoundPaths
					.Select(path => Bundle.LoadAsset<AudioClip>(path))
					.Where(clip => clip != null)
					.ToArray();

				Debug.Log(
					$"BELL SOUNDS LOADED: {BellSaddleSounds.Length}"
				);

				EnergyTreatIcon = Bundle.LoadAsset<Sprite>(
					"assets/icons/icon_treatstamina.png");

				OceanTrinketIcon = Bundle.LoadAsset<Sprite>(
					"assets/icons/icon_loxtrinketocean.png");

				UlvTrinketIcon = Bundle.LoadAsset<Sprite>(
					"assets/icons/icon_loxtrinketulv.png");

				MistlandsTrinketIcon = Bundle.LoadAsset<Sprite>(
					"assets/icons/icon_loxtrinketmistlands.png");

				AshlandsTrinketIcon = Bundle.LoadAsset<Sprite>(
					"assets/icons/icon_loxtrinketashlands.png");

			}

			// PatchAll applies every class marked with [HarmonyPatch] in this assembly, nested
			// ones included, and runs even when the bundle failed to load.
			Harmony harmony =
					new Harmony(ModGUID);

			harmony.PatchAll();
			// Diagnostic check that GetSlideAngle was found and patched; Owners lists the Harmony
			// ids that patched it.
			var method =
		AccessTools.Method(
			typeof(Character),
			"GetSlideAngle"
		);

			Debug.Log(
				"[MISTLANDS DEBUG] GetSlideAngle method found = " +
				(method != null)
			);

			if (method != null)
			{
				var info =
					Harmony.GetPatchInfo(method);

				Debug.Log(
					"[MISTLANDS DEBUG] GetSlideAngle has patches = " +
					(info != null)
				);

				if (info != null)
				{
					foreach (var owner in info.Owners)
					{
						Debug.Log(
							"[MISTLANDS DEBUG] Patch owner: " +
							owner
						);
					}
				}
			}

			// CustomItem and CustomPiece clone vanilla prefabs such as "SaddleLox" and
			// "piece_banner01", so registration waits until Jotunn reports vanilla prefabs as
			// available.
			PrefabManager.OnVanillaPrefabsAvailable += AddItems;
			// These components are put on the plugin's own GameObject, so they update for as long
			// as the plugin lives.
			gameObject.AddComponent<LoxBagInput>();
			gameObject.AddComponent<EnchantedLoxRiderProtectionUpdater>();

			// Diagnostic lookup only; the result is logged and not used further.
			var invGui =
				PrefabManager.Instance.GetPrefab(
					"InventoryGui"
				);

			Debug.Log(
				$"InventoryGui prefab = {invGui != null}"
			);
			Logger.LogInfo("PLUGIN TEST 999");



		}
		/// <summary>
		/// Sets m_aiSkipTarget on the creature's Character. It is set to true for enchanted bags in
		/// Awake and UseItem, and back to false when the saddle is spawned off.
		/// </summary>
		public static void UpdateEnchantedState(
	Tameable tameable,
	bool enabled)
		{
			Character character =
				tameable.GetComponent<Character>();

			if (character == null)
				return;

			character.m_aiSkipTarget = enabled;

			Debug.Log(
				$"ENCHANTED STATE: {enabled}"
			);
		}

		/// <summary>
		/// Drops every stack from the bag inventory at the creature's position and then empties the
		/// inventory. A null container or inventory does nothing.
		/// </summary>
		private static void DropBagContents(
	Tameable tameable,
	Container container)
		{
			if (container == null)
				return;

			Inventory inv = container.GetInventory();

			if (inv == null)
				return;

			// COPY LIST
			List<ItemDrop.ItemData> items =
				new List<ItemDrop.ItemData>(
					inv.GetAllItems()
				);

			Debug.Log(
				$"DROPPING {items.Count} ITEMS"
			);

			// Each stack is dropped whole, one unit above the creature. The inventory is emptied
			// only afterwards by RemoveAll, so the loop runs over a stable copy.
			foreach (ItemDrop.ItemData item in items)
			{
				ItemDrop.DropItem(
					item,
					item.m_stack,
					tameable.transform.position + Vector3.up,
					Quaternion.identity
				);
			}

			inv.RemoveAll();
		}

		/// <summary>
		/// Returns the creature's Container, adding one if none exists, and subscribes a death
		/// handler that drops the bag contents. Both the Tameable Awake postfix and the bag fitting
		/// call it, and each call adds another subscription.
		/// </summary>
		public static Container GetOrCreateContainer(
			Tameable tameable)
		{
			Container container =
				tameable.GetComponent<Container>();

			Character character =
				tameable.GetComponent<Character>();

			// ALWAYS MAKE SURE DEATH HANDLER EXISTS
			if (character != null)
			{
				// The lambda captures the container variable itself, not its value, so a Container
				// added below when none existed is the one emptied on death.
				character.m_onDeath +=
					() =>
					{
						DropBagContents(
							tameable,
							container
						);
					};

				Debug.Log("REGISTERED DEATH HANDLER");
			}

			if (container == null)
			{
				container =
					tameable.gameObject.AddComponent<Container>();
			}

			return container;
		}

		/// <summary>
		/// Builds a buildable hammer piece by cloning "piece_banner01" through Jotunn. It places
		/// the piece in the Furniture category at the workbench and charges 2 each of FineWood,
		/// LeatherScraps and LinenThread, all recovered on deconstruction. It then swaps in the
		/// icon and model from the bundle.
		/// </summary>
		private void CreateBannerPieceFromVanilla(
			string piecePrefabName,
			string modelAssetPath,
			string iconAssetPath,
			string displayName,
			string description)
		{
			// Jotunn buduje istniejący banner piece i my podmieniamy mu model/ikonkę.
			PieceConfig pieceConfig = new PieceConfig();
			pieceConfig.Name = displayName;
			pieceConfig.Description = description;
			pieceConfig.PieceTable = "Hammer";
			pieceConfig.Category = "Furniture";
			pieceConfig.CraftingStation = "piece_workbench";

			pieceConfig.AddRequirement(new RequirementConfig()
			{
				Item = "FineWood",
				Amount = 2,
				Recover = true
			});
			pieceConfig.AddRequirement(new RequirementConfig()
			{
				Item = "LeatherScraps",
				Amount = 2,
				Recover = true
			});
			pieceConfig.AddRequirement(new RequirementConfig()
			{
				Item = "LinenThread",
				Amount = 2,
				Recover = true
			});

			CustomPiece piece =
				new CustomPiece(
					piecePrefabName,
					"piece_banner01",
					pieceConfig
				);

			// If the vanilla banner could not be cloned, the piece is not registered at all.
			if (piece.PiecePrefab == null)
			{
				Debug.LogError("BANNER PIECE PREFAB NULL: " + piecePrefabName);
				return;
			}

			// A missing icon keeps the cloned banner's own icon; a missing model keeps its own
			// look and is logged.
			Sprite icon = Bundle.LoadAsset<Sprite>(iconAssetPath);
			Piece pieceComponent = piece.PiecePrefab.GetComponent<Piece>();
			if (pieceComponent != null && icon != null)
			{
				pieceComponent.m_icon = icon;
			}

			GameObject model = Bundle.LoadAsset<GameObject>(modelAssetPath);
			if (model == null)
			{
				Debug.LogError("BANNER MODEL NOT FOUND: " + modelAssetPath);
			}
			else
			{
				ReplaceBannerVisual(piece.PiecePrefab, model);
			}

			// The piece is registered even when its model was missing, in which case it looks like
			// the vanilla banner.
			PieceManager.Instance.AddPiece(piece);
			Debug.Log("REGISTERED LOX BELL BANNER: " + piecePrefabName);
		}

		/// <summary>
		/// Hides all renderers of the cloned banner and adds the bundle model as a child at the
		/// origin. The banner's own colliders stay in place, and the model's colliders are turned
		/// off.
		/// </summary>
		private void ReplaceBannerVisual(GameObject piecePrefab, GameObject modelPrefab)
		{
			foreach (Renderer renderer in piecePrefab.GetComponentsInChildren<Renderer>(true))
			{
				renderer.enabled = false;
			}

			GameObject visual = Instantiate(modelPrefab, piecePrefab.transform);
			visual.name = "LoxBellBanner_visual";
			visual.transform.localPosition = Vector3.zero;
			visual.transform.localRotation = Quaternion.identity;
			visual.transform.localScale = Vector3.one;
			visual.SetActive(true);

			// Every renderer and its GameObject are forced on, in case the model was saved with
			// parts disabled, and each one is made double-sided.
			foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
			{
				renderer.enabled = true;
				renderer.gameObject.SetActive(true);

				MakeRendererDoubleSided(renderer);
			}

			// Turning off the model's colliders leaves only the vanilla banner colliders for
			// placement and hits.
			foreach (Collider collider in visual.GetComponentsInChildren<Collider>(true))
			{
				collider.enabled = false;
			}
		}
		/// <summary>
		/// Turns off back-face culling on each material of the renderer through whichever cull
		/// property the shader exposes.
		/// </summary>
		private void MakeRendererDoubleSided(Renderer renderer)
		{
			if (renderer == null)
				return;

			// Reading renderer.materials gives per-renderer instances, so the change does not
			// alter the shared materials in the bundle, and the array has to be assigned back at
			// the end.
			Material[] materials = renderer.materials;

			foreach (Material material in materials)
			{
				if (material == null)
					continue;

				// Unity built-in render pipeline
				if (material.HasProperty("_Cull"))
				{
					material.SetInt("_Cull", 0); // Off
				}

				// URP / HDRP styled shaders
				if (material.HasProperty("_CullMode"))
				{
					material.SetInt("_CullMode", 0); // Off
				}

				material.doubleSidedGI = true;
			}

			renderer.materials = materials;
		}

		/// <summary>
		/// Registers three banner pieces, each with its own model, icon and name token and a shared
		/// description token.
		/// </summary>
		private void CreateLoxBellBanners()
		{
			CreateBannerPieceFromVanilla(
				"piece_loxbellbanner01",
				"assets/loxbundle/bannerloxbell.prefab",
				"assets/loxbundle/icon_banner1.png",
				"$loxsaddle_piece_banner1_name",
				"$loxsaddle_piece_banner_desc"
			);

			CreateBannerPieceFromVanilla(
				"piece_loxbellbanner02",
				"assets/loxbundle/bannerloxbell2.prefab",
				"assets/loxbundle/icon_banner2.png",
				"$loxsaddle_piece_banner2_name",
				"$loxsaddle_piece_banner_desc"
			);

			CreateBannerPieceFromVanilla(
				"piece_loxbellbanner03",
				"assets/loxbundle/bannerloxbell3.prefab",
				"assets/loxbundle/icon_banner3.png",
				"$loxsaddle_piece_banner3_name",
				"$loxsaddle_piece_banner_desc"
			);
		}
		/// <summary>
		/// Local position of a trinket's visual under the item's attach point. Four trinkets sit
		/// 0.08 higher; any other name, such as the teleport trinket, stays at the origin.
		/// </summary>
		private Vector3 GetTrinketPosition(
		   string prefabName)
		{
			switch (prefabName)
			{
				case "LoxTrinketAshlandsItem":
					return new Vector3(0, 0.08f, 0);

				case "LoxTrinketOceanItem":
					return new Vector3(0, 0.08f, 0);

				case "LoxTrinketMistlandsItem":
					return new Vector3(0, 0.08f, 0);

				case "LoxTrinketUlvItem":
					return new Vector3(0, 0.08f, 0);

				default:
					return Vector3.zero;
			}
		}

		/// <summary>
		/// Local rotation per trinket model: 270 degrees about X for three of them, 90 for Ulv,
		/// none for any other name.
		/// </summary>
		private Quaternion GetTrinketRotation(
			string prefabName)
		{
			switch (prefabName)
			{
				case "LoxTrinketOceanItem":
					return Quaternion.Euler(270f, 0f, 0f);

				case "LoxTrinketMistlandsItem":
					return Quaternion.Euler(270f, 0f, 0f);

				case "LoxTrinketAshlandsItem":
					return Quaternion.Euler(270f, 0f, 0f);

				case "LoxTrinketUlvItem":
					return Quaternion.Euler(90f, 0f, 0f);

				default:
					return Quaternion.identity;
			}
		}

		/// <summary>
		/// Per-model scale factors, for example 180 for Ashlands and 0.025 for Ulv; names not
		/// listed keep scale 1.
		/// </summary>
		private Vector3 GetTrinketScale(
			string prefabName)
		{
			switch (prefabName)
			{
				case "LoxTrinketAshlandsItem":
					return Vector3.one * 180f;
				case "LoxTrinketOceanItem":
					return Vector3.one * 1f;
				case "LoxTrinketMistlandsItem":
					return Vector3.one * 1f;
				case "LoxTrinketUlvItem":
					return Vector3.one * 0.025f;
				default:
					return Vector3.one;
			}
		}

		/// <summary>
		/// Registers one trinket as a clone of "Amber" with the given station and requirements. It
		/// sets up physics and a new box collider, makes the item an unstackable material, and
		/// swaps the children of the attach point for the bundle model placed with the per-name
		/// transform helpers.
		/// </summary>
		private void CreateTrinket(
		   string prefabName,
		   GameObject model,
		   Sprite icon,
			string craftingStation,
		   params RequirementConfig[] requirements)
		{
			ItemConfig config = new ItemConfig();
			config.CraftingStation = craftingStation;

			foreach (RequirementConfig r in requirements)
				config.AddRequirement(r);

			CustomItem item = new CustomItem(
				prefabName,
				"Amber",
				config
			);

			ItemDrop itemDrop = item.ItemPrefab.GetComponent<ItemDrop>();

			// Physics for the dropped item: drag 2 and angular drag 8 slow it down quickly after
			// it is dropped.
			Rigidbody rb =
				item.ItemPrefab.GetComponent<Rigidbody>();

			if (rb == null)
				rb = item.ItemPrefab.AddComponent<Rigidbody>();

			rb.useGravity = true;
			rb.isKinematic = false;
			rb.mass = 1f;
			rb.drag = 2f;
			rb.angularDrag = 8f;
			rb.collisionDetectionMode = CollisionDetectionMode.Discrete;

			Collider origCollider =
				item.ItemPrefab.GetComponent<Collider>();

			// Only the first collider on the root is removed; colliders on child objects are left
			// alone.
			if (origCollider != null)
				UnityEngine.Object.Destroy(origCollider);

			BoxCollider newCollider =
				item.ItemPrefab.AddComponent<BoxCollider>();

			newCollider.size =
				new Vector3(0.45f, 0.18f, 0.45f);

			// With size 0.18 in Y and center 0.09, the box spans local Y 0 to 0.18, so its bottom
			// is at the item's pivot.
			newCollider.center =
				new Vector3(0f, 0.09f, 0f);

			// NameToLayer returns -1 for an unknown layer, in which case the cloned layer is kept.
			int itemLayer =
				LayerMask.NameToLayer("item");

			if (itemLayer >= 0)
			{
				item.ItemPrefab.layer =
					itemLayer;
			}

			if (itemDrop != null)
			{
				// The raw prefab name is a placeholder display name; ObjectDBAwakePatch replaces
				// it with a localization token for the listed trinkets.
				itemDrop.m_itemData.m_shared.m_name =
					prefabName;

				itemDrop.m_itemData.m_shared.m_description =
					"Lox trinket.";

				itemDrop.m_itemData.m_shared.m_itemType =ItemDrop.ItemData.ItemType.Material;

				itemDrop.m_itemData.m_shared.m_maxStackSize =1;

				if (icon != null)
					itemDrop.m_itemData.m_shared.m_icons =
						new[] { icon };

				Transform attach =
					item.ItemPrefab.transform.Find("attach");

				if (attach != null)
				{
					// Every existing child of the attach point, the cloned amber's look, is
					// destroyed before the new model is added.
					foreach (Transform child in attach)
						UnityEngine.Object.Destroy(child.gameObject);

					if (model == null)
					{
						Debug.LogError("MODEL IS NULL FOR " + prefabName);
					}
					else
					{
						GameObject visual = UnityEngine.Object.Instantiate(
							model,
							attach
						);

						visual.name = prefabName + "_visual";

						visual.transform.localPosition =
							GetTrinketPosition(prefabName);

						visual.transform.localRotation =
							GetTrinketRotation(
								prefabName
							);

						visual.transform.localScale =
							GetTrinketScale(prefabName);

						visual.SetActive(true);

						Renderer[] renderers =
							visual.GetComponentsInChildren<Renderer>(true);

						Debug.Log(
							$"{prefabName} visual renderers: " +
							$"{renderers.Length}"
						);

						foreach (Renderer r in renderers)
						{
							r.enabled = true;
							r.gameObject.SetActive(true);

							Debug.Log(
								$"{prefabName} renderer: " +
								$"{r.name}, enabled={r.enabled}"
							);
						}
					}
				}
			}

			ItemManager.Instance.AddItem(item);
			Debug.Log("REGISTERED TRINKET: " + prefabName);
		}
		/// <summary>
		/// Registers "LoxTetherRope" as an unstackable material cloned from LeatherScraps, weighing
		/// 1. No ItemConfig is given, so no crafting recipe is set here.
		/// </summary>
		private void CreateLoxTetherRope()
		{
			CustomItem tetherItem =
				new CustomItem(
					"LoxTetherRope",
					"LeatherScraps"
				);

			ItemDrop tetherDrop =
				tetherItem.ItemPrefab.GetComponent<ItemDrop>();

			if (tetherDrop != null)
			{
				ItemDrop.ItemData.SharedData shared =
					tetherDrop.m_itemData.m_shared;

				shared.m_name =
					"$loxsaddle_item_tether_name";

				shared.m_description =
					"$loxsaddle_item_tether_desc";

				shared.m_itemType =
					ItemDrop.ItemData.ItemType.Material;

				shared.m_maxStackSize = 1;
				shared.m_weight = 1f;
			}

			ItemManager.Instance.AddItem(tetherItem);
		}

		/// <summary>
		/// Registers "LoxBellSaddle" as a clone of the vanilla lox saddle, crafted at the black
		/// forge. Its prefab name matches the bell flag that SaddleModelPatch and SpawnSaddlePatch
		/// check.
		/// </summary>
		private void CreateLoxBellSaddle()
		{
			ItemConfig config =
				new ItemConfig();

			config.CraftingStation = "blackforge";

			config.AddRequirement(
				new RequirementConfig()
				{
					Item = "BlackMetal",
					Amount = 20
				}
			);

			config.AddRequirement(
				new RequirementConfig()
				{
					Item = "LinenThread",
					Amount = 20
				}
			);
			config.AddRequirement(
				new RequirementConfig()
				{
					Item = "FineWood",
					Amount = 10
				}
			);
			config.AddRequirement(
				new RequirementConfig()
				{
					Item = "TrophyUlv",
					Amount = 2
				}
			);
			config.AddRequirement(
				new RequirementConfig()
				{
					Item = "JuteRed",
					Amount = 10
				}
			);

			CustomItem item =
				new CustomItem(
					"LoxBellSaddle",
					"SaddleLox",
					config
				);

			ItemDrop itemDrop =
				item.ItemPrefab.GetComponent<ItemDrop>();

			if (itemDrop != null)
			{
				ItemDrop.ItemData.SharedData shared =
					itemDrop.m_itemData.m_shared;

				shared.m_name =
					"$loxsaddle_item_bellsaddle_name";
				shared.m_description =
					"$loxsaddle_item_bellsaddle_desc";

				shared.m_maxStackSize = 1;

				if (BellSaddleIcon != null)
				{
					shared.m_icons =
						new[] { BellSaddleIcon };
				}
				Transform attach =
	item.ItemPrefab.transform.Find("attach");

				// The cloned saddle's renderers are only disabled, not destroyed, and the bell
				// item model is added beside them.
				if (attach != null &&
					DropBellSaddleModel != null)
				{
					foreach (Renderer r in
							 attach.GetComponentsInChildren<
								Renderer>(true))
					{
						r.enabled = false;
					}

					GameObject visual =
						UnityEngine.Object.Instantiate(
							DropBellSaddleModel,
							attach
						);

					visual.name =
						"LoxBellSaddle_drop_visual";

					visual.transform.localPosition =
						Vector3.zero;

					visual.transform.localRotation =
						Quaternion.identity;

					visual.transform.localScale =
						Vector3.one;

					visual.SetActive(true);
				}
			}

			ItemManager.Instance.AddItem(item);
		}
		/// <summary>
		/// Registers "LoxFlute" as an unstackable consumable cloned from CookedLoxMeat, crafted at
		/// the mage table, with the bundle model as its look.
		/// </summary>
		private void CreateLoxFlute()
		{
			ItemConfig config =
				new ItemConfig();

			config.CraftingStation = "piece_magetable";

			config.AddRequirement(
				new RequirementConfig()
				{
					Item = "Copper",
					Amount = 15
				}
			);

			config.AddRequirement(
				new RequirementConfig()
				{
					Item = "Chitin",
					Amount = 1
				}
			);

			config.AddRequirement(
				new RequirementConfig()
				{
					Item = "Wisp",
					Amount = 1
				}
			);

			CustomItem flute =
				new CustomItem(
					"LoxFlute",
					"CookedLoxMeat",
					config
				);

			ItemDrop fluteDrop =
				flute.ItemPrefab.GetComponent<ItemDrop>();

			if (fluteDrop != null)
			{
				ItemDrop.ItemData.SharedData shared =
					fluteDrop.m_itemData.m_shared;

				shared.m_name =
					"$loxsaddle_item_flute_name";

				shared.m_description =
					"$loxsaddle_item_flute_desc";

				shared.m_maxStackSize = 1;
				// The food values are zeroed, so the flute carries none of the meat's nourishment.
				shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
				shared.m_food = 0f;
				shared.m_foodStamina = 0f;
				shared.m_foodBurnTime = 0f;
				shared.m_foodRegen = 0f;

				if (FluteIcon != null)
				{
					shared.m_icons =
						new[] { FluteIcon };
				}

				Transform attach =
					flute.ItemPrefab.transform.Find("attach");

				if (attach != null && FluteModel != null)
				{
					foreach (Renderer r in
						attach.GetComponentsInChildren<Renderer>(true))
					{
						r.enabled = false;
					}

					GameObject visual =
						UnityEngine.Object.Instantiate(
							FluteModel,
							attach
						);

					visual.name =
						"LoxFlute_visual";

					visual.transform.localPosition =
						Vector3.zero;

					visual.transform.localRotation =
						Quaternion.identity;

					visual.transform.localScale =
						Vector3.one;

					visual.SetActive(true);

					foreach (Renderer r in
						visual.GetComponentsInChildren<Renderer>(true))
					{
						r.enabled = true;
					}
				}
			}

			ItemManager.Instance.AddItem(flute);
		}
		/// <summary>
		/// Registers "LoxTeleportStaff", a two-handed clone of StaffShield. It deals no damage, has
		/// no blocking, durability or status effects, and costs 100 eitr per attack. One LoxFlute
		/// is among its ingredients.
		/// </summary>
		private void CreateLoxTeleportStaff()
		{
			ItemConfig config = new ItemConfig();

			config.CraftingStation = "piece_magetable";

			config.AddRequirement(new RequirementConfig()
			{
				Item = "YggdrasilWood",
				Amount = 20
			});

			config.AddRequirement(new RequirementConfig()
			{
				Item = "Crystal",
				Amount = 16
			});

			config.AddRequirement(new RequirementConfig()
			{
				Item = "LoxFlute",
				Amount = 1
			});
			config.AddRequirement(
				new RequirementConfig()
				{
					Item = "FlametalNew",
					Amount = 3
				}
			);

			CustomItem staff =
				new CustomItem(
					"LoxTeleportStaff",
					"StaffShield",
					config
				);

			ItemDrop itemDrop =
				staff.ItemPrefab.GetComponent<ItemDrop>();

			if (itemDrop != null)
			{
				ItemDrop.ItemData.SharedData shared =
					itemDrop.m_itemData.m_shared;

				// BASIC DATA
				shared.m_name =
					"$loxsaddle_item_teleportstaff_name";

				shared.m_description =
					"$loxsaddle_item_teleportstaff_desc";

				shared.m_maxStackSize = 1;

				// ITEM TYPE (2H)
				shared.m_itemType =
					ItemDrop.ItemData.ItemType.TwoHandedWeapon;

				shared.m_skillType =
					Skills.SkillType.None;

				// NO DAMAGE
				shared.m_damages = new HitData.DamageTypes();
				// Both base and per-level damage are reset to empty damage sets, so no upgrade
				// level adds damage.
				shared.m_damagesPerLevel = new HitData.DamageTypes();

				shared.m_attackForce = 0f;
				shared.m_backstabBonus = 1f;

				// BLOCK / PARRY
				shared.m_blockPower = 0f;
				shared.m_blockPowerPerLevel = 0f;

				shared.m_timedBlockBonus = 1f;

				shared.m_deflectionForce = 0f;
				shared.m_deflectionForcePerLevel = 0f;

				shared.m_blockAdrenaline = 0f;
				shared.m_perfectBlockAdrenaline = 0f;

				// NO MOVEMENT PENALTY
				shared.m_movementModifier = 0f;

				// NO SPECIAL EFFECTS
				shared.m_attackStatusEffect = null;
				shared.m_equipStatusEffect = null;
				shared.m_setStatusEffect = null;

				// NOT A SET ITEM
				shared.m_setName = "";
				shared.m_setSize = 0;

				// NO DURABILITY
				shared.m_useDurability = false;
				shared.m_canBeReparied = false;

				// ATTACK DATA
				if (shared.m_attack != null)
				{
					shared.m_attack.m_attackAnimation =
						"staff_shield";

					// The attack costs only eitr; stamina and health costs are zero.
					shared.m_attack.m_attackEitr = 100f;

					shared.m_attack.m_attackStamina = 0f;
					shared.m_attack.m_attackHealthPercentage = 0f;

					// NO EFFECTS
					shared.m_attack.m_startEffect =
						new EffectList();

					shared.m_attack.m_triggerEffect =
						new EffectList();

					shared.m_attack.m_trailStartEffect =
						new EffectList();

					shared.m_attack.m_hitEffect =
						new EffectList();
					// With no projectile and empty effect lists, the attack plays the
					// "staff_shield" animation and costs eitr but spawns nothing.
					shared.m_attack.m_attackProjectile = null;
				}

				// ICON
				if (TeleportStaffIcon != null)
				{
					shared.m_icons =
						new[] { TeleportStaffIcon };
				}

				// 2H MODEL
				Transform attachHeld =
					staff.ItemPrefab.transform.Find("attach");

				// The held and back attach points each get their own copy of the model, told apart
				// by the visual name.
				ReplaceTeleportStaffVisual(
					attachHeld,
					"LoxTeleportStaff_held"
				);

				// BACK VISUAL
				Transform attachBack =
					staff.ItemPrefab.transform.Find("attach_back");

				ReplaceTeleportStaffVisual(
					attachBack,
					"LoxTeleportStaff_back"
				);
			}

			ItemManager.Instance.AddItem(staff);
		}

		/// <summary>
		/// Hides the renderers under the given attach point and adds the staff model with a pose
		/// chosen by visualName. A null target or a missing model does nothing.
		/// </summary>
		private void ReplaceTeleportStaffVisual(
	Transform target,
	string visualName)
		{
			if (target == null || TeleportStaffModel == null)
				return;

			foreach (Renderer r in
				target.GetComponentsInChildren<Renderer>(true))
			{
				r.enabled = false;
			}

			GameObject visual =
				UnityEngine.Object.Instantiate(
					TeleportStaffModel,
					target
				);

			visual.name = visualName;

			visual.transform.localScale = Vector3.one;

			// HELD 2H VISUAL
			if (visualName == "LoxTeleportStaff_held")
			{
				// The held copy is turned 90 degrees about X; the back copy keeps its model
				// orientation; any other name gets the identity pose.
				visual.transform.localPosition =
					new Vector3(0f, 0f, 0f);

				visual.transform.localRotation =
					Quaternion.Euler(
					90f,
					0f,
					0f
				);
			}

			// BACK VISUAL
			else if (visualName == "LoxTeleportStaff_back")
			{
				visual.transform.localPosition =
					new Vector3(0f, 0f, 0f);

				visual.transform.localRotation =
					Quaternion.Euler(
					0f,
					0f,
					0f
				);
			}
			else
			{
				visual.transform.localPosition =
					Vector3.zero;

				visual.transform.localRotation =
					Quaternion.identity;
			}

			visual.SetActive(true);

			foreach (Renderer r in
				visual.GetComponentsInChildren<Renderer>(true))
			{
				r.enabled = true;
			}
		}
		/// <summary>
		/// Runs once vanilla prefabs are available. It registers the bag items, both treats, the
		/// trinkets, the rope, the banners, the flute, the staff, LoxTeleportBomb and the bell
		/// saddle, using the assets Awake loaded. The prefab names used here are the same strings
		/// the Harmony patches compare against.
		/// </summary>
		private void AddItems()
        {
            ItemConfig itemConfig = new ItemConfig();
            itemConfig.CraftingStation = "piece_artisanstation";

            itemConfig.AddRequirement(new RequirementConfig
            {
                Item = "BlackMetal",
                Amount = 15
            });

            itemConfig.AddRequirement(new RequirementConfig
            {
                Item = "Iron",
                Amount = 15
            });

            itemConfig.AddRequirement(new RequirementConfig
            {
                Item = "WolfPelt",
                Amount = 10
            });

            itemConfig.AddRequirement(new RequirementConfig
            {
                Item = "LinenThread",
                Amount = 20
            });
			itemConfig.AddRequirement(new RequirementConfig
			{
				Item = "BarrelRings",
				Amount = 4
			});
			itemConfig.AddRequirement(new RequirementConfig
			{
				Item = "Wood",
				Amount = 30
			});
			

			// The bags clone the vanilla lox saddle, so using them on a creature goes through
			// Tameable.UseItem, where SaddleBagUsePatch picks them out by prefab name.
			CustomItem bags = new CustomItem(
				"LoxSaddleBags",
				"SaddleLox",
				itemConfig
			);
			// Without the drop model, the bags keep the look of the vanilla saddle item.
			if (DropSaddleModel != null)
			{
				Transform attach =
					bags.ItemPrefab.transform.Find("attach");

				if (attach != null)
				{
					foreach (Renderer r in attach.GetComponentsInChildren<Renderer>(true))
					{
						r.enabled = false;
					}

					GameObject visual =
							UnityEngine.Object.Instantiate(
								DropSaddleModel,
								attach
							);

					visual.transform.localPosition =
						Vector3.zero;

					visual.transform.localRotation =
						Quaternion.identity;

					visual.transform.localScale =
						Vector3.one;
				}
			}

			ItemManager.Instance.AddItem(bags);

			ItemDrop itemDrop =
		bags.ItemPrefab.GetComponent<ItemDrop>();

			// The icon is set after AddItem, on the same prefab object that was registered.
			if (itemDrop != null &&
				SaddleIcon != null)
			{
				itemDrop.m_itemData.m_shared.m_icons =
					new[] { SaddleIcon };
			}

			ItemConfig enchantedConfig =
	new ItemConfig();

			enchantedConfig.CraftingStation =
				"piece_magetable";

			enchantedConfig.AddRequirement(
				new RequirementConfig()
				{
					Item = "LinenThread",
					Amount = 20
				}
			);

			enchantedConfig.AddRequirement(
				new RequirementConfig()
				{
					Item = "BlackMetal",
					Amount = 15
				}
			);
			enchantedConfig.AddRequirement(
				new RequirementConfig()
				{
					Item = "Copper",
					Amount = 15
				}
			);
			enchantedConfig.AddRequirement(
				new RequirementConfig()
				{
					Item = "YggdrasilWood",
					Amount = 30
				}
			);
			enchantedConfig.AddRequirement(
				new RequirementConfig()
				{
					Item = "JuteRed",
					Amount = 10
				}
			);
			enchantedConfig.AddRequirement(
				new RequirementConfig()
				{
					Item = "JuteBlue",
					Amount = 10
				}
			);
			enchantedConfig.AddRequirement(
				new RequirementConfig()
				{
					Item = "Lantern",
					Amount = 2
				}
			);

			// The enchanted bags are built the same way as the normal bags, but crafted at the
			// mage table.
			CustomItem enchantedBags =
				new CustomItem(
					"EnchantedLoxSaddleBags",
					"SaddleLox",
					enchantedConfig
				);
			if (EnchantedDropSaddleModel != null)
			{
				Transform attach =
					enchantedBags.ItemPrefab.transform.Find("attach");

				if (attach != null)
				{
					foreach (Renderer r in attach.GetComponentsInChildren<Renderer>(true))
					{
						r.enabled = false;
					}

					GameObject visual =
						UnityEngine.Object.Instantiate(
							EnchantedDropSaddleModel,
							attach
						);

					visual.transform.localPosition =
						Vector3.zero;

					visual.transform.localRotation =
						Quaternion.identity;

					visual.transform.localScale =
						Vector3.one;
				}
			}
			ItemManager.Instance.AddItem(enchantedBags);

			ItemDrop enchantedItemDrop =
				enchantedBags.ItemPrefab.GetComponent<ItemDrop>();

			if (enchantedItemDrop != null &&
				EnchantedSaddleIcon != null)
			{
				enchantedItemDrop.m_itemData.m_shared.m_icons =
					new[] { EnchantedSaddleIcon };
			}
			Logger.LogInfo("Lox saddle bags added");

			// ===== HEALING TREAT =====

			ItemConfig healingTreatConfig =
	new ItemConfig();

			healingTreatConfig.CraftingStation =
				"piece_preptable";

			// One craft yields 10 treats.
			healingTreatConfig.Amount = 10;

			healingTreatConfig.AddRequirement(
				new RequirementConfig()
				{
					Item = "FragrantBundle",
					Amount = 10
				}
			);

			healingTreatConfig.AddRequirement(
				new RequirementConfig()
				{
					Item = "SpiceMountains",
					Amount = 1
				}
			);

			healingTreatConfig.AddRequirement(
				new RequirementConfig()
				{
					Item = "Honey",
					Amount = 10
				}
			);

			healingTreatConfig.AddRequirement(
				new RequirementConfig()
				{
					Item = "Dandelion",
					Amount = 10
				}
			);

			// "LoxHealingTreat" and "LoxEnergyTreat" must keep these names for LoxFoodPatch and
			// LoxTreatPatch to recognise them.
			CustomItem healingTreat =
				new CustomItem(
					"LoxHealingTreat",
					"CookedLoxMeat",
					healingTreatConfig
				);

			ItemManager.Instance.AddItem(healingTreat);

			ItemDrop healingDrop =
				healingTreat.ItemPrefab.GetComponent<ItemDrop>();

			if (healingDrop != null)
			{
				ItemDrop.ItemData.SharedData shared =
					healingDrop.m_itemData.m_shared;

				// REMOVE FOOD EFFECTS
				shared.m_food = 0f;
				// The meat's food values are zeroed, so the treat's effect comes only from
				// LoxTreatPatch.
				shared.m_foodStamina = 0f;
				shared.m_foodBurnTime = 0f;
				shared.m_foodRegen = 0f;

				// CUSTOM ICON
				if (HealingTreatIcon != null)
				{
					shared.m_icons =
						new[] { HealingTreatIcon };
				}

				// CUSTOM VISUAL
				Transform attach =
					healingTreat.ItemPrefab.transform.Find("attach");

				if (attach != null &&
					HealingTreatModel != null)
				{
					foreach (Renderer r in
						attach.GetComponentsInChildren<Renderer>(true))
					{
						r.enabled = false;
					}

					GameObject visual =
						UnityEngine.Object.Instantiate(
							HealingTreatModel,
							attach
						);

					visual.transform.localPosition =
						Vector3.zero;

					visual.transform.localRotation =
						Quaternion.identity;

					visual.transform.localScale =
						Vector3.one;
				}
			}

			// ===== ENERGY TREAT =====

			ItemConfig energyTreatConfig =
				new ItemConfig();

			energyTreatConfig.CraftingStation =
				"piece_preptable";

			energyTreatConfig.Amount = 10;

			energyTreatConfig.AddRequirement(
				new RequirementConfig()
				{
					Item = "Cloudberry",
					Amount = 10
				}
			);

			energyTreatConfig.AddRequirement(
				new RequirementConfig()
				{
					Item = "Honey",
					Amount = 10
				}
			);

			energyTreatConfig.AddRequirement(
				new RequirementConfig()
				{
					Item = "Blueberries",
					Amount = 10
				}
			);

			energyTreatConfig.AddRequirement(
				new RequirementConfig()
				{
					Item = "FreezeGland",
					Amount = 5
				}
			);

			CustomItem energyTreat =
				new CustomItem(
					"LoxEnergyTreat",
					"CookedLoxMeat",
					energyTreatConfig
				);

			ItemManager.Instance.AddItem(energyTreat);

			ItemDrop energyDrop =
				energyTreat.ItemPrefab.GetComponent<ItemDrop>();

			if (energyDrop != null)
			{
				ItemDrop.ItemData.SharedData shared =
					energyDrop.m_itemData.m_shared;

				// REMOVE FOOD EFFECTS
				shared.m_food = 0f;
				shared.m_foodStamina = 0f;
				shared.m_foodBurnTime = 0f;
				shared.m_foodRegen = 0f;

				// CUSTOM ICON
				if (EnergyTreatIcon != null)
				{
					shared.m_icons =
						new[] { EnergyTreatIcon };
				}

				// CUSTOM VISUAL
				Transform attach =
					energyTreat.ItemPrefab.transform.Find("attach");

				if (attach != null &&
					EnergyTreatModel != null)
				{
					foreach (Renderer r in
						attach.GetComponentsInChildren<Renderer>(true))
					{
						r.enabled = false;
					}

					GameObject visual =
						UnityEngine.Object.Instantiate(
							EnergyTreatModel,
							attach
						);

					visual.transform.localPosition =
						Vector3.zero;

					visual.transform.localRotation =
						Quaternion.identity;

					visual.transform.localScale =
						Vector3.one;
				}
			}

			// Each trinket needs four ingredient stacks at the mage table; the prefab names here
			// are the keys used by the transform helpers and by ObjectDBAwakePatch.
			CreateTrinket(
				"LoxTrinketOceanItem",
				OceanTrinketModel,
				OceanTrinketIcon,

				"piece_magetable",

				new RequirementConfig()
				{
					Item = "Fish12",
					Amount = 1
				},
				new RequirementConfig()
				{
					Item = "TrophySerpent",
					Amount = 1
				},
				new RequirementConfig()
				{
					Item = "AmberPearl",
					Amount = 1
				},
				new RequirementConfig()
				{
					Item = "Bronze",
					Amount = 10
				}
			);
			CreateTrinket(
				"LoxTrinketUlvItem",
				UlvTrinketModel,
				UlvTrinketIcon,

				"piece_magetable",

				new RequirementConfig()
				{
					Item = "TrophyUlv",
					Amount = 1
				},
				new RequirementConfig()
				{
					Item = "WolfClaw",
					Amount = 1
				},
				new RequirementConfig()
				{
					Item = "Eitr",
					Amount = 1
				},
				new RequirementConfig()
				{
					Item = "Silver",
					Amount = 10
				}
			);

			// The teleport trinket has no case in the position, rotation or scale helpers, so its
			// model uses their defaults.
			CreateTrinket(
				"LoxTrinketTeleportItem",
				TeleportTrinketModel,
				TeleportTrinketIcon,

				"piece_magetable",

				new RequirementConfig()
				{
					Item = "FlametalNew",
					Amount = 10
				},
				new RequirementConfig()
				{
					Item = "TrophyDvergr",
					Amount = 1
				},
				new RequirementConfig()
				{
					Item = "TrophyGhost",
					Amount = 1
				},
				new RequirementConfig()
				{
					Item = "Crystal",
					Amount = 2
				}
			);

			CreateTrinket(
				"LoxTrinketMistlandsItem",
				MistlandsTrinketModel,
				MistlandsTrinketIcon,

				"piece_magetable",

				new RequirementConfig()
				{
					Item = "TrophySGolem",
					Amount = 1
				},
				new RequirementConfig()
				{
					Item = "Wisp",
					Amount = 1
				},
				new RequirementConfig()
				{
					Item = "Mandible",
					Amount = 2
				},
				new RequirementConfig()
				{
					Item = "Copper",
					Amount = 10
				}
			);

			CreateTrinket(
				"LoxTrinketAshlandsItem",
				AshlandsTrinketModel,
				AshlandsTrinketIcon,

				"piece_magetable",

				new RequirementConfig()
				{
					Item = "ProustitePowder",
					Amount = 1
				},
				new RequirementConfig()
				{
					Item = "MoltenCore",
					Amount = 1
				},
				new RequirementConfig()
				{
					Item = "CelestialFeather",
					Amount = 2
				},
				new RequirementConfig()
				{
					Item = "Silver",
					Amount = 10
				}
			);
			// The remaining items are registered by their own helpers and by LoxTeleportBomb.
			CreateLoxTetherRope();
			CreateLoxBellBanners();
			CreateLoxFlute();
			CreateLoxTeleportStaff();
			LoxTeleportBomb.Register();
			CreateLoxBellSaddle();

			Debug.Log("ADD ITEMS FINISHED");
		}
	}
}
