// Replacement for the Jotunn library's entities: a custom item or piece is a copy of a vanilla
// prefab, taken by name, with its config's names applied.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public CustomItem(string name, string basePrefabName) : this(name, basePrefabName, null) { }

        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab != null ? ItemPrefab.GetComponent<ItemDrop>() : null;
            ItemConfig = itemConfig;
            // Only the name, description and stack size are applied here; Jotunn also builds a
            // recipe from the config's crafting station and requirements, which this stub never
            // does.
            if (ItemDrop == null || itemConfig == null)
                return;
            ItemDrop.ItemData.SharedData shared = ItemDrop.m_itemData.m_shared;
            shared.m_name = itemConfig.Name ?? shared.m_name;
            shared.m_description = itemConfig.Description ?? shared.m_description;
            if (itemConfig.StackSize > 0)
                shared.m_maxStackSize = itemConfig.StackSize;
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig ItemConfig { get; }
    }

    public class CustomPiece
    {
        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
        {
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            Piece = PiecePrefab != null ? PiecePrefab.GetComponent<Piece>() : null;
            PieceConfig = pieceConfig;
            if (Piece == null)
                return;
            Piece.m_name = pieceConfig.Name ?? Piece.m_name;
            Piece.m_description = pieceConfig.Description ?? Piece.m_description;
            if (System.Enum.TryParse(pieceConfig.Category, out Piece.PieceCategory category))
                Piece.m_category = category;
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public PieceConfig PieceConfig { get; }
    }
}
