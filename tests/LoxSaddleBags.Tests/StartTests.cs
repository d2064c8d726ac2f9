/*
 * Checks that the plugin's start-up leaves the game in the expected state: every Harmony patch it
 * declares is active, and its items, recipes, projectile and hammer banner pieces are registered
 * with translated names. Both tests only read the shared game singletons prepared by the WorldTest
 * base.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace LoxSaddleBags.Tests
{
    public class StartTests : WorldTest
    {
        [Fact]
        public void EveryHarmonyPatchOfThePluginApplies()
        {
            // Counts static Prefix and Postfix methods declared directly on types that carry a
            // HarmonyPatch attribute, so a patch class with both methods counts twice, matching
            // how applied patches are counted below.
            int declared = typeof(Plugin).Assembly.GetTypes()
                .Where(t => t.GetCustomAttributes<HarmonyPatch>().Any())
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                .Count(m => m.Name == "Prefix" || m.Name == "Postfix");
            // Sums prefixes and postfixes over every patched method whose owner is the plugin's
            // ID, so patches from other Harmony instances are ignored; a patch that failed to
            // apply leaves this total below the declared count.
            int applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
                .Sum(info => info.Prefixes.Concat(info.Postfixes).Count(p => p.owner == Plugin.ModGUID));

            Assert.Equal(declared, applied);
        }

        [Fact]
        public void StartRegistersItemsRecipesProjectileAndBanners()
        {
            string[] items =
            {
                "LoxSaddleBags", "EnchantedLoxSaddleBags", "LoxHealingTreat", "LoxEnergyTreat", "LoxTrinketOceanItem",
                "LoxTrinketUlvItem", "LoxTrinketTeleportItem", "LoxTrinketMistlandsItem", "LoxTrinketAshlandsItem",
                "LoxTetherRope", "LoxFlute", "LoxTeleportStaff", "LoxBellSaddle", "LoxTeleportBomb",
            };
            foreach (string name in items)
                Assert.NotNull(ObjectDB.instance.GetItemPrefab(name));

            ItemDrop.ItemData bags = Item("LoxSaddleBags");
            Recipe recipe = ObjectDB.instance.GetRecipe(bags);
            Assert.Equal("piece_artisanstation", recipe.m_craftingStation.name);
            Assert.Equal(6, recipe.m_resources.Length);
            Assert.All(recipe.m_resources, r => Assert.NotNull(r.m_resItem));
            Assert.Equal(10, ObjectDB.instance.GetRecipe(Item("LoxHealingTreat")).m_amount);
            // Thirteen of the fourteen listed items must have a recipe, so exactly one of them is
            // expected to have none.
            Assert.Equal(13, items.Count(name => ObjectDB.instance.GetRecipe(Item(name)) != null));

            Assert.Equal("$loxsaddle_item_bags_name", bags.m_shared.m_name);
            Assert.Equal("Lox saddle bags", T(bags.m_shared.m_name));
            Assert.Equal("Ocean lox trinket", T(Item("LoxTrinketOceanItem").m_shared.m_name));

            Assert.NotNull(ZNetScene.instance.GetPrefab("LoxTeleportBomb_Projectile"));
            PieceTable hammer = Item("Hammer").m_shared.m_buildPieces;
            // The filter keeps the hammer table's order, so the next assertion also checks that
            // the three banners appear in numbered order.
            string[] banners = hammer.m_pieces.Select(p => p.name).Where(n => n.StartsWith("piece_loxbellbanner")).ToArray();
            Assert.Equal(new[] { "piece_loxbellbanner01", "piece_loxbellbanner02", "piece_loxbellbanner03" }, banners);
            Assert.Equal("Lox bell banner I", T(hammer.m_pieces.Find(p => p.name == banners[0]).GetComponent<Piece>().m_name));
        }
    }
}
