/*
 * Harmony patches on the inventory GUI that keep a trinket grid in step with it. Before the GUI
 * hides, an open grid is hidden with its animation. After the GUI shows, the grid opens only if
 * several conditions hold: the shown container belongs to a tamed creature, its network data marks
 * saddlebags as both equipped and enchanted, and the GUI has a "root" child. If any of these fail,
 * the grid is hidden at once.
 */
using HarmonyLib;
using UnityEngine;

namespace LoxSaddleBags.LoxSaddleBags
{
    [HarmonyPatch(typeof(InventoryGui), "Hide")]
    public static class LoxTrinketHidePatch
    {
        private static void Prefix()
        {
            // Skipping when closed avoids starting a hide animation on a grid that is not showing.
            if (!LoxTrinketGrid.IsOpen)
                return;

            LoxTrinketGrid.HideAnimated();
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Show")]
    public static class LoxTrinketShowPatch
    {
        /// <summary>
        /// Runs after Show has finished, so InventoryGui.instance and its transform tree are in
        /// place; Harmony fills the container argument from Show's parameter of the same name.
        /// </summary>
        private static void Postfix(Container container)
        {
            if (container == null ||
                InventoryGui.instance == null)
            {
                LoxTrinketGrid.Hide();
                return;
            }

            Tameable tameable =
                container.GetComponent<Tameable>();

            if (tameable == null)
            {
                LoxTrinketGrid.Hide();
                return;
            }

            ZNetView netView =
                tameable.GetComponent<ZNetView>();

            if (netView == null ||
                !netView.IsValid())
            {
                LoxTrinketGrid.Hide();
                return;
            }

            // Both flags come from the networked object data and default to false when the key was
            // never set.
            bool saddleBagsEquipped =
                netView
                    .GetZDO()
                    .GetBool(
                        "LoxSaddleBags",
                        false);

            if (!saddleBagsEquipped)
            {
                LoxTrinketGrid.Hide();
                return;
            }

            bool enchanted =
                netView
                    .GetZDO()
                    .GetBool(
                        "EnchantedLoxSaddleBags",
                        false);

            if (!enchanted)
            {
                LoxTrinketGrid.Hide();
                return;
            }

            Transform root =
                InventoryGui.instance
                    .transform
                    .Find("root");

            if (root == null)
            {
                LoxTrinketGrid.Hide();
                return;
            }

            // The GUI root is handed over so the grid can attach itself to the visible inventory
            // panel.
            LoxTrinketGrid.OpenForLox(
                tameable,
                container,
                root);
        }
    }
}
