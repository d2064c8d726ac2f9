// Replacement for the Jotunn library's managers: prefabs (vanilla lookup and cloning), items with
// their recipes into ObjectDB, pieces into their piece table, and translations from the plugin's
// Translations/English/*.json files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        /// <summary>Raised once the game's vanilla prefabs exist.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();
        private Transform m_container;

        /// <summary>The host's call once the vanilla prefabs are loaded.</summary>
        public static void InvokeOnVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        /// <summary>A custom prefab, else a vanilla one: a network prefab or any loaded prefab of that name.</summary>
        public GameObject GetPrefab(string name)
        {
            if (m_prefabs.TryGetValue(name, out GameObject prefab))
                return prefab;
            prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            return prefab != null ? prefab : Array.Find(Resources.FindObjectsOfTypeAll<GameObject>(), go => go.name == name);
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject prefab = GetPrefab(baseName);
            if (prefab == null)
                Debug.LogError("Prefab to clone not found: " + baseName);
            return prefab == null ? null : CreateClonedPrefab(name, prefab);
        }

        /// <summary>The copy is kept under an inactive container, so it never wakes as a prefab.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            if (m_container == null)
            {
                m_container = new GameObject("_CustomPrefabs").transform;
                m_container.gameObject.SetActive(false);
            }
            GameObject clone = Object.Instantiate(prefab, m_container, false);
            clone.name = name;
            m_prefabs[name] = clone;
            return clone;
        }

        /// <summary>Makes the prefab known to the network scene.</summary>
        public void AddPrefab(GameObject prefab)
        {
            if (!ZNetScene.instance.m_prefabs.Contains(prefab))
                ZNetScene.instance.m_prefabs.Add(prefab);
        }

        internal static Piece.Requirement[] Requirements(List<RequirementConfig> configs) =>
            configs.ConvertAll(r => new Piece.Requirement
            {
                m_resItem = Instance.GetPrefab(r.Item)?.GetComponent<ItemDrop>(),
                m_amount = r.Amount,
                m_recover = r.Recover,
            }).ToArray();

        internal static CraftingStation Station(string name) =>
            string.IsNullOrEmpty(name) ? null : Instance.GetPrefab(name)?.GetComponent<CraftingStation>();
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        /// <summary>Puts the item into ObjectDB, with a recipe when it has a config.</summary>
        public bool AddItem(CustomItem customItem)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || customItem.ItemPrefab == null)
                return false;
            db.m_items.Add(customItem.ItemPrefab);
            PrefabManager.Instance.AddPrefab(customItem.ItemPrefab);
            ItemConfig config = customItem.ItemConfig;
            if (config != null)
            {
                Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = "Recipe_" + customItem.ItemPrefab.name;
                recipe.m_item = customItem.ItemDrop;
                recipe.m_amount = config.Amount;
                recipe.m_craftingStation = PrefabManager.Station(config.CraftingStation);
                recipe.m_resources = PrefabManager.Requirements(config.Requirements);
                db.m_recipes.Add(recipe);
            }
            db.UpdateRegisters();
            return true;
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        /// <summary>Puts the piece into its table, found by name ("Hammer" names "_HammerPieceTable").</summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            string table = customPiece.PieceConfig.PieceTable;
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                PieceTable pieces = item.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
                if (pieces == null || (pieces.name != table && pieces.name != "_" + table + "PieceTable"))
                    continue;
                customPiece.Piece.m_craftingStation = PrefabManager.Station(customPiece.PieceConfig.CraftingStation);
                customPiece.Piece.m_resources = PrefabManager.Requirements(customPiece.PieceConfig.Requirements);
                pieces.m_pieces.Add(customPiece.PiecePrefab);
                PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
                return true;
            }
            Debug.LogError("Piece table not found: " + table);
            return false;
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        private Dictionary<string, string> m_texts;

        /// <summary>The English text of a token ("$" optional); the word itself when it has none.</summary>
        public string TryTranslate(string word)
        {
            if (m_texts == null)
            {
                m_texts = new Dictionary<string, string>();
                foreach (string file in TranslationFiles.Find("English"))
                {
                    foreach (KeyValuePair<string, string> pair in JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)))
                        m_texts[pair.Key] = pair.Value;
                }
            }
            return word != null && m_texts.TryGetValue(word.TrimStart('$'), out string text) ? text : word;
        }
    }
}
