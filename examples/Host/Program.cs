// A short host for the plugin: it does the game's and the mod loader's part and no more. It starts
// the game stand-in, loads the plugin from this program's folder as the loader does, lets the
// vanilla prefabs become available, enters the world and runs some frames.
using System;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host
{
    public static class Program
    {
        /// <summary>The start, up to the first frame of the world.</summary>
        public static void Start()
        {
            GameScene.Load();
            PluginLoader.Start(AppContext.BaseDirectory);
            PrefabManager.InvokeOnVanillaPrefabsAvailable();
            GameScene.EnterWorld();
            Engine.RunFrame();
        }

        public static void Main()
        {
            Start();
            GameObject lox = Object.Instantiate(ZNetScene.instance.GetPrefab("Lox"), new Vector3(5f, 0f, 5f), Quaternion.identity);
            lox.GetComponent<Tameable>().Tame();
            Engine.RunFrames(50);
            Console.WriteLine($"Host: {ObjectDB.instance.m_items.Count} items, {ObjectDB.instance.m_recipes.Count} recipes, local player {Player.m_localPlayer.GetPlayerName()}.");
        }
    }
}
