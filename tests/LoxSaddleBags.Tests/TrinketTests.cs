/*
 * Tests the three-slot trinket panel that appears beside the player grid when enchanted lox bags
 * are open, and the effect each trinket has on its lox. Right-clicking a trinket in the inventory
 * writes its prefab name and crafter into per-slot ZDO keys of the open lox. Clicking a slot
 * writes an empty name back and returns the item. The effect tests set those keys directly and
 * then advance frames so the lox reacts. The panel slides in and out, so tests also wait frames
 * before checking its position or open state.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace LoxSaddleBags.Tests
{
    public class TrinketTests : WorldTest
    {
        private static Tameable OpenEnchantedLox()
        {
            Tameable lox = SaddledLox("EnchantedLoxSaddleBags", new Vector3(10f, 0f, 0f));
            InventoryGui.instance.Show(lox.GetComponent<Container>());
            return lox;
        }

        private static RectTransform Panel => (RectTransform)InventoryGui.instance.transform.Find("root/LoxTrinkets");

        /// <summary>
        /// OnRightClickItem is private to InventoryGui, so it is invoked by reflection as if the
        /// item had been right-clicked in the player grid.
        /// </summary>
        private static void RightClick(ItemDrop.ItemData item) =>
            AccessTools.Method(typeof(InventoryGui), "OnRightClickItem")
                .Invoke(InventoryGui.instance, new object[] { InventoryGui.instance.m_playerGrid, item, item.m_gridPos });

        /// <summary>
        /// Calls the slot's click handler directly with a synthesized event; the button defaults to
        /// right, which is the one that removes a trinket.
        /// </summary>
        private static void ClickSlot(int index, PointerEventData.InputButton button = PointerEventData.InputButton.Right) =>
            Panel.Find("Slot" + index).GetComponent<LoxTrinketSlotClick>().OnPointerClick(new PointerEventData { button = button });

        private static Sadle Ride(Tameable lox)
        {
            // Interacting with the saddle mounts the local player, and the speed and stamina
            // effects below act on a ridden lox.
            Assert.True(lox.m_saddle.Interact(LocalPlayer, false, false));
            return lox.m_saddle;
        }

        [Fact]
        public void ShowingEnchantedBagsSlidesThePanelInBesideThePlayerGridAndHidingSlidesItAway()
        {
            OpenEnchantedLox();
            RectTransform panel = Panel;
            var corners = new Vector3[4];
            ((RectTransform)InventoryGui.instance.m_playerGrid.transform).GetWorldCorners(corners);
            // The target position is 110 to the right of and 10 above the grid's top-right corner,
            // which GetWorldCorners returns at index 2.
            Vector3 shown = corners[2] + new Vector3(110f, 10f, 0f);

            Assert.True(LoxTrinketGrid.IsOpen);
            Assert.Equal(3, panel.GetComponentsInChildren<LoxTrinketSlotClick>().Length);
            // The panel starts above its target and slides down into place within fifteen frames.
            Assert.True(panel.position.y > shown.y);
            Frames(15);
            Assert.Equal(shown, panel.position);

            InventoryGui.instance.Hide();
            Frames(5);
            // Five frames after hiding, the panel still counts as open while it slides away, and
            // it reports closed only once the slide ends.
            Assert.True(LoxTrinketGrid.IsOpen);
            Assert.True(panel.position.y > shown.y);
            Frames(10);
            Assert.False(LoxTrinketGrid.IsOpen);
        }

        [Fact]
        public void PlainBagsOrANonLoxContainerHideThePanelAndTrinketsAreNoLongerEquipped()
        {
            Tameable enchanted = OpenEnchantedLox();
            Tameable plain = SaddledLox("LoxSaddleBags", new Vector3(-10f, 0f, 0f));
            Frames(15);
            InventoryGui.instance.Show(plain.GetComponent<Container>());
            Frames(15);
            // Opening a lox with plain bags closes the panel, even though the enchanted lox was
            // shown just before.
            Assert.False(LoxTrinketGrid.IsOpen);
            RightClick(Give("LoxTrinketOceanItem"));
            // With no panel open, right-clicking a trinket leaves it in the inventory and writes
            // nothing to the lox opened earlier.
            Assert.Equal("", Zdo(enchanted).GetString("LoxTrinketSlot0"));
            Assert.Equal(1, LocalPlayer.GetInventory().NrOfItems());

            InventoryGui.instance.Show(enchanted.GetComponent<Container>());
            Frames(15);
            // A container on a bare GameObject, which is not a lox, also hides the panel.
            var chest = new GameObject("chest").AddComponent<Container>();
            InventoryGui.instance.Show(chest);
            Frames(15);
            Assert.False(LoxTrinketGrid.IsOpen);
            Object.Destroy(chest.gameObject);
        }

        [Fact]
        public void RightClickOnATrinketEquipsItIntoTheLowestFreeSlot()
        {
            Tameable lox = SaddledLox("EnchantedLoxSaddleBags", new Vector3(10f, 0f, 0f));
            // Slot 0 is filled beforehand, so the lowest free slot is 1.
            Zdo(lox).Set("LoxTrinketSlot0", "LoxTrinketUlvItem");
            InventoryGui.instance.Show(lox.GetComponent<Container>());
            ItemDrop.ItemData ocean = Give("LoxTrinketOceanItem");

            RightClick(ocean);

            Assert.Equal("LoxTrinketOceanItem", Zdo(lox).GetString("LoxTrinketSlot1"));
            Assert.Equal(0, LocalPlayer.GetInventory().NrOfItems());
            Assert.Equal(T("$loxsaddle_msg_trinket_equipped"), Message);
            Transform icon = Panel.Find("Slot1/icon");
            Assert.True(icon.gameObject.activeSelf);
            // The slot shows the item's first icon and uses its translated name as the tooltip
            // topic.
            Assert.Same(ocean.m_shared.m_icons[0], icon.GetComponent<Image>().sprite);
            Assert.Equal(T(ocean.m_shared.m_name), Panel.Find("Slot1").GetComponent<UITooltip>().m_topic);
        }

        [Fact]
        public void ASecondTrinketOfAKindAndAFourthTrinketAreRefused()
        {
            Tameable lox = OpenEnchantedLox();
            RightClick(Give("LoxTrinketOceanItem"));

            // A second ocean trinket is refused and stays in the inventory.
            RightClick(Give("LoxTrinketOceanItem"));
            Assert.Equal(T("$loxsaddle_msg_trinket_already_equipped"), Message);
            Assert.Equal(1, LocalPlayer.GetInventory().NrOfItems());

            // Clearing the inventory drops the refused duplicate. Ocean, Ulv and Mistlands then
            // fill slots 0 to 2, so the Ashlands trinket finds no free slot and is the only item
            // left.
            LocalPlayer.GetInventory().RemoveAll();
            RightClick(Give("LoxTrinketUlvItem"));
            RightClick(Give("LoxTrinketMistlandsItem"));
            RightClick(Give("LoxTrinketAshlandsItem"));
            Assert.Equal(T("$loxsaddle_msg_no_free_trinket_slot"), Message);
            Assert.Equal(1, LocalPlayer.GetInventory().NrOfItems());
            Assert.Equal("LoxTrinketMistlandsItem", Zdo(lox).GetString("LoxTrinketSlot2"));
        }

        [Fact]
        public void RightClickOnASlotGivesTheTrinketBackWithItsCrafter()
        {
            Tameable lox = OpenEnchantedLox();
            ItemDrop.ItemData teleport = Item("LoxTrinketTeleportItem");
            // The crafter ID and name are set before equipping; the ZDO must keep the ID, and the
            // returned item must carry both values back.
            teleport.m_crafterID = 77L;
            teleport.m_crafterName = "Crafter";
            LocalPlayer.GetInventory().AddItem(teleport);
            RightClick(teleport);
            Assert.Equal(77L, Zdo(lox).GetLong("LoxTrinketCrafterID0"));

            ClickSlot(0);

            Assert.Equal("", Zdo(lox).GetString("LoxTrinketSlot0"));
            // Exactly one item comes back: the trinket rebuilt from its prefab name.
            ItemDrop.ItemData back = Assert.Single(LocalPlayer.GetInventory().GetAllItems());
            Assert.Equal("LoxTrinketTeleportItem", back.m_dropPrefab.name);
            Assert.Equal((77L, "Crafter"), (back.m_crafterID, back.m_crafterName));
            Assert.Equal(T("$loxsaddle_msg_trinket_removed"), Message);
            Assert.False(Panel.Find("Slot0/icon").gameObject.activeSelf);
        }

        [Fact]
        public void ASlotKeepsItsTrinketWhenTheInventoryIsFullOrTheClickIsNotRight()
        {
            Tameable lox = OpenEnchantedLox();
            RightClick(Give("LoxTrinketUlvItem"));
            // A left click on a slot is ignored.
            ClickSlot(0, PointerEventData.InputButton.Left);
            Assert.Equal("LoxTrinketUlvItem", Zdo(lox).GetString("LoxTrinketSlot0"));

            // Thirty-two stacks of 50 wood fill the player inventory, so the returned trinket has
            // no room.
            for (int i = 0; i < 32; i++)
                Give("Wood", 50);
            ClickSlot(0);

            Assert.Equal("LoxTrinketUlvItem", Zdo(lox).GetString("LoxTrinketSlot0"));
            Assert.Equal(T("$loxsaddle_msg_inventory_full"), Message);
            Assert.True(Panel.Find("Slot0/icon").gameObject.activeSelf);
        }

        [Fact]
        public void TheOceanTrinketStopsTheStaminaDrainOfASwimmingRiddenLox()
        {
            // At y = -5 the ridden lox is swimming, which the stamina drop below confirms.
            Tameable lox = SaddledLox("EnchantedLoxSaddleBags", new Vector3(10f, -5f, 0f));
            Sadle saddle = Ride(lox);
            Frames(5);
            float drained = saddle.GetStamina();
            Assert.True(drained < saddle.GetMaxStamina());

            Zdo(lox).Set("LoxTrinketSlot2", "LoxTrinketOceanItem");
            Frames(5);
            // With the ocean trinket, stamina stays exactly at the drained value.
            Assert.Equal(drained, saddle.GetStamina());

            lox.transform.position = new Vector3(10f, 0f, 0f);
            // Back on land, an explicit stamina use still subtracts its full 10, so only the drain
            // from swimming is blocked.
            saddle.UseStamina(10f);
            Assert.Equal(drained - 10f, saddle.GetStamina());
        }

        [Fact]
        public void TheUlvTrinketSpeedsUpTheRiddenLoxAndItsRemovalRestoresTheBaseSpeed()
        {
            Tameable lox = SaddledLox("EnchantedLoxSaddleBags", new Vector3(10f, 0f, 0f));
            Character character = lox.GetComponent<Character>();
            Ride(lox);
            Frames();
            Assert.Equal(6f, character.m_runSpeed);

            Zdo(lox).Set("LoxTrinketSlot1", "LoxTrinketUlvItem");
            Frames(3);
            // 9.6 is 6 × 1.6, a 60 % increase, and it is compared to three decimals to allow for
            // float rounding.
            Assert.Equal(9.6f, character.m_runSpeed, 3);

            Zdo(lox).Set("LoxTrinketSlot1", "");
            Frames();
            // Clearing the slot restores exactly 6, so the base speed is not lost.
            Assert.Equal(6f, character.m_runSpeed);
        }

        [Fact]
        public void TheMistlandsTrinketRaisesTheSlideAngleTo90()
        {
            Tameable lox = Lox(new Vector3(10f, 0f, 0f));
            Character character = lox.GetComponent<Character>();
            Assert.Equal(45f, character.GetSlideAngle());

            Zdo(lox).Set("LoxTrinketSlot0", "LoxTrinketMistlandsItem");
            // No frame is advanced, so the slide angle follows the ZDO key at once.
            Assert.Equal(90f, character.GetSlideAngle());
        }

        [Fact]
        public void TheAshlandsTrinketStripsFireAndBurningDamageAndLavaHeat()
        {
            Tameable lox = Lox(new Vector3(50f, 0f, 50f));
            Character character = lox.GetComponent<Character>();
            // A 4 m box around the lox is registered as a lava area so that heat builds up on it.
            var lava = new Bounds(new Vector3(50f, 0f, 50f), Vector3.one * 4f);
            ZoneSystem.instance.m_lavaAreas.Add(lava);
            var heat = AccessTools.Field(typeof(Character), "m_lavaHeatLevel");
            Frames(5);
            Assert.True((float)heat.GetValue(character) > 0f);
            character.Damage(new HitData { m_damage = { m_fire = 100f, m_blunt = 10f } });
            // 890 shows that the full 110 of fire and blunt damage was applied.
            Assert.Equal(890f, character.GetHealth());

            Zdo(lox).Set("LoxTrinketSlot0", "LoxTrinketAshlandsItem");
            Frames();
            // With the Ashlands trinket the heat is held at zero while the lox stands in the lava
            // area.
            Assert.Equal(0f, (float)heat.GetValue(character));
            character.Damage(new HitData { m_damage = { m_fire = 100f, m_blunt = 10f } });
            character.Damage(new HitData { m_damage = { m_damage = 50f }, m_hitType = HitData.HitType.Burning });
            // 880 is only 10 less than 890, so just the blunt damage landed, and both the 100 fire
            // and the 50 burning were removed.
            Assert.Equal(880f, character.GetHealth());
            ZoneSystem.instance.m_lavaAreas.Remove(lava);
        }
    }
}
