/*
 * Holds two static inventories for lox gear. Create makes each one only when it does not exist
 * yet, so calling it again keeps their contents.
 */
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace LoxSaddleBags
{
    public static class LoxInventory
    {
        public static Inventory Bags;
        public static Inventory Trinkets;

        public static void Create()
        {
            if (Bags == null)
            {
                // A 2 by 3 grid gives six bag slots. The trinket grid below is 2 by 2, which gives
                // four slots.
                Bags = new Inventory(
                    "$loxsaddle_inventory_lox_bags_name",
                    null,
                    2,
                    3);
            }

            if (Trinkets == null)
            {
                Trinkets = new Inventory(
                    "$loxsaddle_inventory_trinkets_name",
                    null,
                    2,
                    2);
            }
        }
    }
}
