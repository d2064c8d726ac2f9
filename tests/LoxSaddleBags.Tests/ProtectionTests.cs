/*
 * Checks what enchanted saddle bags protect and what the two lox treats do. The tests show that an
 * enchanted lox takes no damage and neither finds nor keeps enemies, and that monsters drop it as
 * a target. Its rider is also left alone while mounted and can be targeted again after
 * dismounting. Treats dropped next to a lox are eaten and restore its health and saddle stamina,
 * while a player who uses a treat keeps it.
 */
using UnityEngine;
using Xunit;

namespace LoxSaddleBags.Tests
{
    public class ProtectionTests : WorldTest
    {
        /// <summary>
        /// Fits enchanted bags from the player's inventory. A refusal fails the test at once. The
        /// same lox is returned so the call can wrap Lox(...).
        /// </summary>
        private static Tameable EnchantedLox(Tameable lox)
        {
            Assert.True(lox.UseItem(LocalPlayer, Give("EnchantedLoxSaddleBags")));
            return lox;
        }

        /// <summary>
        /// Builds a hit with slash damage only, credited to the given attacker.
        /// </summary>
        private static HitData Hit(Character attacker, float damage)
        {
            var hit = new HitData { m_damage = { m_slash = damage } };
            hit.SetAttacker(attacker);
            return hit;
        }

        private static Character Spawned(string prefab, Vector3 position) => Spawn(prefab, position).GetComponent<Character>();

        [Fact]
        public void AnEnchantedLoxTakesNoHitsFindsNoEnemyAndIgnoresAttackers()
        {
            Character lox = SaddledLox("EnchantedLoxSaddleBags", new Vector3(10f, 0f, 0f)).GetComponent<Character>();
            Character goblin = Spawned("Goblin", new Vector3(20f, 0f, 0f));
            MonsterAI ai = lox.GetComponent<MonsterAI>();

            // The AI's damage handler is called directly as well, so the lox's reaction to being
            // hit is checked apart from the damage path.
            lox.Damage(Hit(goblin, 50f));
            ai.OnDamaged(50f, goblin);

            Assert.Equal(1000f, lox.GetHealth());
            Assert.Null(ai.GetTargetCreature());
            Assert.Null(ai.FindEnemy());
        }

        [Fact]
        public void MonstersDropTheEnchantedLoxAndItsRiderAsTargetsUntilTheRiderDismounts()
        {
            Tameable lox = Lox(new Vector3(100f, 0f, 0f));
            Character loxCharacter = lox.GetComponent<Character>();
            Character goblin = Spawned("Goblin", new Vector3(110f, 0f, 0f));
            MonsterAI goblinAi = goblin.GetComponent<MonsterAI>();
            // The lox hits the goblin before it is enchanted, so the goblin already targets it.
            // The later null target therefore shows that the target was dropped, not that it was
            // never taken.
            goblin.Damage(Hit(loxCharacter, 10f));
            Assert.Equal(loxCharacter, goblinAi.GetTargetCreature());

            EnchantedLox(lox);
            Frames(2);
            Assert.Null(goblinAi.GetTargetCreature());
            Assert.False(BaseAI.IsEnemy(goblin, loxCharacter));
            Assert.False(BaseAI.IsEnemy(loxCharacter, goblin));

            // The player is moved onto the lox before mounting through the saddle.
            LocalPlayer.transform.position = lox.transform.position;
            Assert.True(lox.m_saddle.Interact(LocalPlayer, false, false));
            Frames();
            Assert.True(LocalPlayer.m_aiSkipTarget);
            Assert.False(BaseAI.IsEnemy(goblin, LocalPlayer));
            Assert.Null(goblinAi.GetTargetCreature());

            // Dismounting should clear the skip flag within two frames and let the goblin target
            // the player again.
            LocalPlayer.StopDoodadControl();
            Frames(2);
            Assert.False(LocalPlayer.m_aiSkipTarget);
            Assert.Equal(LocalPlayer, goblinAi.GetTargetCreature());
        }

        [Fact]
        public void ALoxEatsDroppedTreatsThatHealItToFullAndFillItsSaddleStamina()
        {
            Tameable lox = Lox(new Vector3(10f, 0f, 0f));
            Character character = lox.GetComponent<Character>();
            // Health and stamina are set low so that a full refill by the treats can be seen.
            character.SetHealth(100f);
            Zdo(lox).Set(ZDOVars.s_stamina, 5f);

            ItemDrop.DropItem(Item("LoxHealingTreat"), 1, lox.transform.position, Quaternion.identity);
            ItemDrop.DropItem(Item("LoxEnergyTreat"), 1, lox.transform.position, Quaternion.identity);
            Frames(3);

            // No ItemDrop is left, meaning both treats were eaten within the three frames.
            Assert.Empty(ItemDrop.s_instances);
            Assert.Equal(character.GetMaxHealth(), character.GetHealth());
            Assert.Equal(lox.m_saddle.GetMaxStamina(), Zdo(lox).GetFloat(ZDOVars.s_stamina));
        }

        [Fact]
        public void APlayerUsingATreatKeepsItAndIsTold()
        {
            ItemDrop.ItemData treat = Give("LoxEnergyTreat");

            // Using the treat on the player keeps the stack at 1 and shows the lox-only message.
            LocalPlayer.UseItem(LocalPlayer.GetInventory(), treat, true);

            Assert.Equal(1, LocalPlayer.GetInventory().CountItems(treat.m_shared.m_name));
            Assert.Equal(T("$loxsaddle_msg_treat_only_lox"), Message);
        }
    }
}
