/*
 * Covers plain and enchanted saddle bags on a lox: fitting them and what that changes, refusals,
 * opening the bags with Z, when the saddle may come off, which saddle item drops, dropping the bag
 * contents on death, and rebuilding everything from a saved ZDO. Most tests fit bags with
 * SaddledLox and then read ZDO flags, child objects, renderers and the Container. Drops filters
 * the live ItemDrop list so a test can tell which items landed in the world.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace LoxSaddleBags.Tests
{
    public class SaddleBagTests : WorldTest
    {
        /// <summary>
        /// Picks the live drops whose drop prefab has this name. The result is empty when there are
        /// none, so Assert.Single on it demands exactly one.
        /// </summary>
        private static ItemDrop[] Drops(string prefab) =>
            ItemDrop.s_instances.Where(d => d.m_itemData.m_dropPrefab.name == prefab).ToArray();

        [Fact]
        public void FittingBagsSaddlesTheLoxWithTheModelAndA6By4Container()
        {
            Tameable lox = SaddledLox("LoxSaddleBags", new Vector3(10f, 0f, 0f));

            ZDO zdo = Zdo(lox);
            Assert.True(zdo.GetBool("LoxSaddleBags"));
            Assert.True(zdo.GetBool(ZDOVars.s_haveSaddleHash));
            Assert.Equal(0, LocalPlayer.GetInventory().NrOfItems());
            Assert.NotNull(lox.transform.Find("Mount/TEST_BAGS"));
            // Every renderer of the vanilla Sadel model, inactive ones included, must be hidden
            // while the bags are on.
            Assert.All(lox.transform.Find("Sadel").GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));
            Inventory bags = lox.GetComponent<Container>().GetInventory();
            Assert.Equal((6, 4), (bags.GetWidth(), bags.GetHeight()));
            // Plain bags leave the lox targetable. Only the enchanted ones set m_aiSkipTarget.
            Assert.False(lox.GetComponent<Character>().m_aiSkipTarget);
        }

        [Fact]
        public void EnchantedBagsAlsoHideTheLoxFromTargeting()
        {
            Tameable lox = SaddledLox("EnchantedLoxSaddleBags", new Vector3(10f, 0f, 0f));

            Assert.True(Zdo(lox).GetBool("EnchantedLoxSaddleBags"));
            Assert.True(lox.GetComponent<Character>().m_aiSkipTarget);
        }

        [Fact]
        public void BagsAreRefusedOnAnUntamedOrAlreadySaddledLox()
        {
            ItemDrop.ItemData bags = Give("LoxSaddleBags");
            Tameable wild = Lox(new Vector3(10f, 0f, 0f), tamed: false);
            Assert.False(wild.UseItem(LocalPlayer, bags));
            Assert.False(Zdo(wild).GetBool("LoxSaddleBags"));

            Tameable saddled = SaddledLox("LoxSaddleBags", new Vector3(-10f, 0f, 0f));
            // A second set of bags on a saddled lox returns true with the "already" message, and
            // the item stays in the inventory.
            Assert.True(saddled.UseItem(LocalPlayer, bags));
            Assert.EndsWith("$hud_saddle_already", Message);
            Assert.Equal(1, LocalPlayer.GetInventory().NrOfItems());
        }

        [Fact]
        public void ZOpensAndClosesTheBagsOfTheHoveredLox()
        {
            // The lox is put 2 m along z so that, after one frame, it is the player's hover
            // object, as the next line asserts.
            Tameable lox = SaddledLox("LoxSaddleBags", new Vector3(0f, 0f, 2f));
            Frames();
            Assert.Equal(lox.gameObject, LocalPlayer.GetHoverObject());
            Assert.Contains(T("$loxsaddle_hover_open_bags"), lox.GetHoverText());

            // Each key press is followed by a frame before the open state is checked.
            Engine.PressKey(KeyCode.Z);
            Frames();
            Assert.True(InventoryGui.instance.IsContainerOpen());
            Engine.PressKey(KeyCode.Z);
            Frames();
            Assert.False(InventoryGui.instance.IsContainerOpen());
        }

        [Fact]
        public void ZIgnoresALoxWithTheVanillaSaddle()
        {
            Tameable lox = Lox(new Vector3(0f, 0f, 2f));
            // The vanilla saddle is fitted by RPC, so no bag flag is set and Z must not open
            // anything.
            lox.GetComponent<ZNetView>().InvokeRPC("AddSaddle");
            Frames();

            Engine.PressKey(KeyCode.Z);
            Frames();
            Assert.True(lox.HaveSaddle());
            Assert.False(InventoryGui.instance.IsContainerOpen());
        }

        [Fact]
        public void TakingTheSaddleOffIsRefusedWhileTheBagsHoldAnItemOrATrinketIsWorn()
        {
            Tameable lox = SaddledLox("LoxSaddleBags", new Vector3(10f, 0f, 0f));
            ItemDrop.ItemData wood = Item("Wood");
            lox.GetComponent<Container>().GetInventory().AddItem(wood);

            // Interact with its last argument true is the removal request all these tests use.
            // Here it is refused because the bags hold wood.
            lox.m_saddle.Interact(LocalPlayer, false, true);
            Assert.True(lox.HaveSaddle());
            Assert.Equal(T("$loxsaddle_msg_empty_bags_first"), Message);

            lox.GetComponent<Container>().GetInventory().RemoveAll();
            // With the bags empty, a trinket name in slot 2 still keeps the saddle on.
            Zdo(lox).Set("LoxTrinketSlot2", "LoxTrinketUlvItem");
            lox.m_saddle.Interact(LocalPlayer, false, true);
            Assert.True(lox.HaveSaddle());
        }

        [Fact]
        public void TakingEmptyBagsOffDropsTheBagsInsteadOfTheVanillaSaddle()
        {
            Tameable lox = SaddledLox("EnchantedLoxSaddleBags", new Vector3(10f, 0f, 0f));

            lox.m_saddle.Interact(LocalPlayer, false, true);
            Frames();

            Assert.False(lox.HaveSaddle());
            Assert.Single(Drops("EnchantedLoxSaddleBags"));
            Assert.Empty(Drops("SaddleLox"));
            // Removing enchanted bags leaves the plain bag flag false too, and takes off the
            // Container, the bag model and the hidden state of the Sadel renderers.
            Assert.False(Zdo(lox).GetBool("LoxSaddleBags"));
            Assert.Null(lox.GetComponent<Container>());
            Assert.Null(lox.transform.Find("Mount/TEST_BAGS"));
            Assert.All(lox.transform.Find("Sadel").GetComponentsInChildren<Renderer>(true), r => Assert.True(r.enabled));
        }

        [Fact]
        public void TheDroppedSaddleIsTheBellOverEnchantedOverPlainBags()
        {
            Tameable lox = SaddledLox("LoxSaddleBags", new Vector3(10f, 0f, 0f));
            // All three flags are set, so the bell must win over the enchanted and the plain bags.
            Zdo(lox).Set("EnchantedLoxSaddleBags", true);
            Zdo(lox).Set("LoxBellSaddle", true);
            lox.m_saddle.Interact(LocalPlayer, false, true);
            Assert.Single(Drops("LoxBellSaddle"));

            Tameable vanilla = Lox(new Vector3(-10f, 0f, 0f));
            vanilla.GetComponent<ZNetView>().InvokeRPC("AddSaddle");
            vanilla.m_saddle.Interact(LocalPlayer, false, true);
            Assert.Single(Drops("SaddleLox"));
        }

        [Fact]
        public void DeathDropsEveryStackOfTheBags()
        {
            Tameable lox = SaddledLox("LoxSaddleBags", new Vector3(10f, 0f, 0f));
            Inventory bags = lox.GetComponent<Container>().GetInventory();
            bags.AddItem(Item("Wood", 30));
            bags.AddItem(Item("Iron", 5));

            // 5000 damage is far above the lox's health, so this hit kills it.
            lox.GetComponent<Character>().Damage(new HitData { m_damage = { m_damage = 5000f } });

            Assert.Equal(0, bags.NrOfItems());
            ItemDrop wood = Assert.Single(Drops("Wood"));
            Assert.Equal(30, wood.m_itemData.m_stack);
            // The wood drops as one stack of 30, 1 m above the lox at (10, 0, 0).
            Assert.Equal(new Vector3(10f, 1f, 0f), wood.transform.position);
            Assert.Single(Drops("Iron"));
        }

        [Fact]
        public void ALoxLoadedFromItsSavedZdoGetsItsBagsAndControllersBack()
        {
            Tameable saved = SaddledLox("EnchantedLoxSaddleBags", new Vector3(10f, 0f, 0f));
            ZDO zdo = Zdo(saved);
            // The tether flag is saved in the ZDO before the lox goes away, so reloading can show
            // that the tether controller comes back.
            zdo.Set("LoxTethered", true);
            Object.Destroy(saved.gameObject);
            // The frame is needed because Destroy only takes effect at the end of the current
            // frame.
            Frames();

            // The non-public ZNetScene.CreateObject is called by reflection with the saved ZDO.
            // The as cast gives null if the call returns anything other than a GameObject.
            var lox = AccessTools.Method(typeof(ZNetScene), "CreateObject").Invoke(ZNetScene.instance, new object[] { zdo }) as GameObject;

            Assert.Equal(6, lox.GetComponent<Container>().GetInventory().GetWidth());
            Assert.True(lox.GetComponent<Character>().m_aiSkipTarget);
            Assert.NotNull(lox.transform.Find("Mount/TEST_BAGS"));
            // The bell herd and chime controllers are expected even though this saved ZDO has no
            // bell flag set.
            Assert.NotNull(lox.GetComponent<LoxBellHerdController>());
            Assert.NotNull(lox.GetComponent<LoxBellSaddleChimeController>());
            Assert.NotNull(lox.GetComponent<LoxTetherController>());
        }
    }
}
