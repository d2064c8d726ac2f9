/*
 * Exercises the bond between a player and a lox made through the teleport trinket. The staff and
 * the thrown charge summon the bonded lox, and every refusal leaves all loxes where they stood.
 * The charge's tooltip and its model stowed on the back are also adjusted. BondedLox writes the
 * trinket slot and crafter keys straight into the lox's ZDO, which is what the summon reads to
 * find the player's lox. Tests advance frames after each attack because the teleport lands a few
 * frames later, and is then checked in both the transform and the ZDO.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace LoxSaddleBags.Tests
{
    public class TeleportTests : WorldTest
    {
        /// <summary>
        /// Projectile.OnHit is non-public, so it is fetched by reflection and invoked directly to
        /// simulate a collision without relying on physics.
        /// </summary>
        private static readonly MethodInfo OnHit = AccessTools.Method(typeof(Projectile), "OnHit");

        private static Tameable BondedLox(Vector3 position, long crafter = 0L)
        {
            Tameable lox = SaddledLox("EnchantedLoxSaddleBags", position);
            Zdo(lox).Set("LoxTrinketSlot1", "LoxTrinketTeleportItem");
            // A crafter of zero means the local player, so a test passes another ID only when the
            // lox must be bonded to someone else.
            Zdo(lox).Set("LoxTrinketCrafterID1", crafter == 0L ? LocalPlayer.GetPlayerID() : crafter);
            return lox;
        }

        private static void Attack(string weapon)
        {
            LocalPlayer.UseItem(null, Give(weapon), false);
            Assert.True(LocalPlayer.StartAttack(null, false));
        }

        private static void AssertStaffRefused(string token, params Tameable[] loxes)
        {
            Vector3[] before = loxes.Select(l => l.transform.position).ToArray();
            // Clearing the message text first means a message left by an earlier step cannot
            // satisfy the assertion.
            MessageHud.instance.m_messageCenterText.text = "";
            Attack("LoxTeleportStaff");
            Frames(3);
            Assert.Equal(T(token), Message);
            Assert.Equal(before, loxes.Select(l => l.transform.position).ToArray());
        }

        [Fact]
        public void TheStaffAttackBringsTheBondedLoxFourMetresAhead()
        {
            Tameable lox = BondedLox(new Vector3(30f, 0f, 30f));

            Attack("LoxTeleportStaff");
            Assert.Contains(Plugin.TeleportStaffSound, GameObject.Find("One shot audio").GetComponent<AudioSource>().playedClips);
            Frames(3);

            // The expected point (0, 0.5, 4) lies four metres ahead along +Z, and the ZDO must
            // hold the same position as the transform so the networked position matches the move.
            Assert.Equal(new Vector3(0f, 0.5f, 4f), lox.transform.position);
            Assert.Equal(new Vector3(0f, 0.5f, 4f), Zdo(lox).GetPosition());
            Assert.Equal(T("$loxsaddle_msg_teleport_success"), Message);
        }

        [Fact]
        public void TheStaffBringsABondedLoxThatIsNotLoaded()
        {
            ZDO zdo = Zdo(BondedLox(new Vector3(300f, 0f, 300f)));
            // Destroying only the instance keeps the ZDO, so the lox exists in the world data but
            // not in the scene, like a lox that is not loaded.
            Object.Destroy(ZNetScene.instance.FindInstance(zdo.m_uid));
            Frames();

            try
            {
                Attack("LoxTeleportStaff");
                Frames(3);

                // The summon must recreate the instance from the ZDO with its Container intact, so
                // the bags' contents come with it.
                GameObject lox = ZNetScene.instance.FindInstance(zdo.m_uid);
                Assert.Equal(new Vector3(0f, 0.5f, 4f), lox.transform.position);
                Assert.NotNull(lox.GetComponent<Container>());
            }
            finally
            {
                // Deleting the ZDO in finally keeps this bonded lox from lingering in the world
                // data, even when an assertion fails.
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }

        [Fact]
        public void TheStaffMovesNothingWithoutOneUntetheredLoxBondedToThisPlayer()
        {
            // Three refusals in sequence: a lox bonded to another player, then two loxes bonded to
            // this player, then one tethered lox.
            Tameable a = BondedLox(new Vector3(30f, 0f, 30f), crafter: 999L);
            AssertStaffRefused("$loxsaddle_msg_teleport_no_lox", a);

            Zdo(a).Set("LoxTrinketCrafterID1", LocalPlayer.GetPlayerID());
            Tameable b = BondedLox(new Vector3(-30f, 0f, 30f));
            AssertStaffRefused("$loxsaddle_msg_teleport_multiple_lox", a, b);

            // Emptying b's trinket slot unbonds it and leaves a as the only candidate, so the next
            // refusal can only come from the tether.
            Zdo(b).Set("LoxTrinketSlot1", "");
            LoxTether.SetTethered(a.GetComponent<ZNetView>(), a.transform.position, LoxTether.DefaultLength);
            AssertStaffRefused("$loxsaddle_msg_teleport_tethered", a);
        }

        [Fact]
        public void TheChargeHittingTheGroundSummonsTheLoxThereButHittingItsThrowerDoesNothing()
        {
            Tameable lox = BondedLox(new Vector3(30f, 0f, 30f));
            Attack("LoxTeleportBomb");
            Frames();
            Projectile charge = GameObject.Find("LoxTeleportBomb_Projectile(Clone)").GetComponent<Projectile>();

            // A hit on the thrower's own collider must keep the charge alive, so Unity's null
            // check stays false, and must leave the lox where it stood.
            OnHit.Invoke(charge, new object[] { LocalPlayer.GetComponent<Collider>(), Vector3.up, false, Vector3.up });
            Frames();
            Assert.True(charge != null);
            Assert.Equal(new Vector3(30f, 0f, 30f), lox.transform.position);

            // A null collider at (3, 0, 7) stands for the ground, so the charge is destroyed and
            // the lox lands there, raised by 0.5 just as with the staff.
            OnHit.Invoke(charge, new object[] { null, new Vector3(3f, 0f, 7f), false, Vector3.up });
            Frames(3);
            Assert.True(charge == null);
            Assert.Equal(new Vector3(3f, 0.5f, 7f), lox.transform.position);
        }

        [Fact]
        public void TheChargeTooltipLacksTheWeaponLinesAndKeepsTheRest()
        {
            ItemDrop.ItemData charge = Item("LoxTeleportBomb");

            string[] lines = ItemDrop.ItemData.GetTooltip(charge, 1, false, 0f).Split('\n');

            // Only the description and the weight line remain, while BombOoze, a stock bomb, still
            // shows its block power line, so the stripping applies to the charge alone.
            Assert.Equal(2, lines.Length);
            Assert.Equal(charge.m_shared.m_description, lines[0]);
            Assert.StartsWith("$item_weight: ", lines[1]);
            Assert.Contains("$item_blockpower", ItemDrop.ItemData.GetTooltip(Item("BombOoze"), 1, false, 0f));
        }

        [Fact]
        public void StowedOnTheBackTheChargeSitsFurtherOutButHeldItDoesNot()
        {
            Transform joint = new GameObject("BackLeft").transform;
            joint.SetParent(LocalPlayer.transform, false);
            joint.localPosition = new Vector3(-0.3f, 1.2f, -0.2f);
            MethodInfo attach = AccessTools.Method(typeof(VisEquipment), "AttachItem");
            var vis = LocalPlayer.GetComponent<VisEquipment>();
            int hash = "LoxTeleportBomb".GetStableHashCode();
            Transform prefab = ObjectDB.instance.GetItemPrefab("LoxTeleportBomb").transform;

            // Both calls use the same joint and differ only in the last flag, which selects the
            // back attachment.
            var back = (GameObject)attach.Invoke(vis, new object[] { hash, 0, joint, true, true });
            var held = (GameObject)attach.Invoke(vis, new object[] { hash, 0, joint, true, false });

            Vector3 stowed = joint.TransformPoint(prefab.Find("attach_back/TeleportationBomb_Visual").localPosition);
            // Stowed, the visual sits 0.075 further along the player's left, which is minus right;
            // held, it keeps the prefab's offset exactly.
            Assert.Equal(stowed - LocalPlayer.transform.right * 0.075f, back.transform.Find("TeleportationBomb_Visual").position);
            Assert.Equal(joint.TransformPoint(prefab.Find("attach/TeleportationBomb_Visual").localPosition), held.transform.Find("TeleportationBomb_Visual").position);
            Object.Destroy(joint.gameObject);
        }
    }
}
