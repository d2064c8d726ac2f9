/*
 * Gives xunit tests a shared base that resets one game world around each test, and parallel runs
 * are off because every test shares that world and its local player. The constructor puts the
 * player back at the origin with an empty inventory, no doodad control and a blank center message.
 * Dispose destroys every other character and every dropped item. Helpers spawn prefabs, build
 * tamed or saddled lox, and make cloned items.
 */
using System;
using Jotunn.Managers;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LoxSaddleBags.Tests
{
    /// <summary>
    /// The plugin starts once per run, the way the host starts it; each test then gets the world
    /// back with only the local player in it.
    /// </summary>
    public abstract class WorldTest : IDisposable
    {
        static WorldTest() => Host.Program.Start();

        protected static Player LocalPlayer => Player.m_localPlayer;
        protected static string Message => MessageHud.instance.m_messageCenterText.text;

        protected WorldTest()
        {
            LocalPlayer.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            LocalPlayer.GetInventory().RemoveAll();
            LocalPlayer.StopDoodadControl();
            MessageHud.instance.m_messageCenterText.text = "";
        }

        public void Dispose()
        {
            // Loops over an array copy, so destroying objects does not touch the collection being
            // walked.
            foreach (Character c in Character.GetAllCharacters().ToArray())
            {
                if (c != LocalPlayer)
                    ZNetScene.instance.Destroy(c.gameObject);
            }
            foreach (ItemDrop drop in ItemDrop.s_instances.ToArray())
                ZNetScene.instance.Destroy(drop.gameObject);
            InventoryGui.instance.Hide();
            // Twenty frames pass after the destroys and the hidden GUI, before the next test
            // begins.
            Frames(20);
        }

        protected static void Frames(int count = 1) => Engine.RunFrames(count);

        protected static GameObject Spawn(string prefab, Vector3 position) =>
            Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity);

        protected static Tameable Lox(Vector3 position, bool tamed = true)
        {
            Tameable lox = Spawn("Lox", position).GetComponent<Tameable>();
            if (tamed)
                lox.Tame();
            return lox;
        }

        /// <summary>A tamed lox with the saddle item used on it by the local player.</summary>
        protected static Tameable SaddledLox(string saddle, Vector3 position)
        {
            Tameable lox = Lox(position);
            // The saddle is first put into the player's inventory by Give, and the test fails if
            // the lox refuses it.
            Assert.True(lox.UseItem(LocalPlayer, Give(saddle)));
            return lox;
        }

        protected static string T(string token) => LocalizationManager.Instance.TryTranslate(token);

        protected static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();

        protected static ItemDrop.ItemData Item(string prefab, int stack = 1)
        {
            // Cloning keeps the prefab's own item data unchanged when the stack is set.
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = stack;
            return item;
        }

        protected static ItemDrop.ItemData Give(string prefab, int stack = 1)
        {
            ItemDrop.ItemData item = Item(prefab, stack);
            // The test fails if the inventory can't take the item; the returned instance is the
            // one added.
            Assert.True(LocalPlayer.GetInventory().AddItem(item));
            return item;
        }
    }
}
