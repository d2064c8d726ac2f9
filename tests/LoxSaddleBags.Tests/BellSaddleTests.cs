/*
 * Covers the bell saddle: fitting it on a tamed lox, the cases where it is refused, herd follow
 * slots round a belled lox, its chime while moving, the truce with Seekers near the bell, and the
 * three banner build pieces. Each test places loxes and other creatures at chosen coordinates
 * through the WorldTest helpers, runs frames with Frames where behaviour happens in the frame
 * loop, and then checks ZDO flags, follow targets, health or the last message. The coordinates are
 * spaced so that each distance falls clearly inside or outside the radius a test is about.
 */
using UnityEngine;
using Xunit;

namespace LoxSaddleBags.Tests
{
    public class BellSaddleTests : WorldTest
    {
        /// <summary>
        /// Two objects count as the same model when their MeshFilters share one mesh; an object
        /// with no MeshFilter makes this throw, since GetComponent then gives null.
        /// </summary>
        private static Mesh MeshOf(GameObject go) => go.GetComponent<MeshFilter>().sharedMesh;

        [Fact]
        public void TheBellSaddleReplacesTheBagFlagsAndShowsTheBellModel()
        {
            // Both bag flags are set first so the test can show that fitting the bell saddle
            // clears them.
            Tameable lox = Lox(new Vector3(10f, 0f, 0f));
            ZDO zdo = Zdo(lox);
            zdo.Set("LoxSaddleBags", true);
            zdo.Set("EnchantedLoxSaddleBags", true);

            Assert.True(lox.UseItem(LocalPlayer, Give("LoxBellSaddle")));

            Assert.True(zdo.GetBool("LoxBellSaddle"));
            Assert.False(zdo.GetBool("LoxSaddleBags"));
            Assert.False(zdo.GetBool("EnchantedLoxSaddleBags"));
            Assert.True(lox.HaveSaddle());
            Assert.Equal(0, LocalPlayer.GetInventory().NrOfItems());
            // The bell model is expected under the same Mount/TEST_BAGS child that the bags use.
            Assert.Equal(MeshOf(Plugin.BellSaddleModel), MeshOf(lox.transform.Find("Mount/TEST_BAGS").gameObject));
        }

        [Fact]
        public void TheBellSaddleIsRefusedForANonPlayerANonLoxAnUntamedOrASaddledLox()
        {
            ItemDrop.ItemData bell = Give("LoxBellSaddle");
            Tameable saddled = Lox(new Vector3(0f, 0f, 20f));
            // The RPC fits the vanilla saddle straight away, giving a lox that is already saddled.
            saddled.GetComponent<ZNetView>().InvokeRPC("AddSaddle");
            var npc = new GameObject("Dverger");
            npc.AddComponent<ZNetView>();
            // A Humanoid that is not the player gets false. The already-saddled refusal further
            // down returns true instead.
            Assert.False(saddled.UseItem(npc.AddComponent<Humanoid>(), bell));

            Tameable seeker = Spawn("Seeker", new Vector3(20f, 0f, 0f)).AddComponent<Tameable>();
            Assert.False(seeker.UseItem(LocalPlayer, bell));
            Assert.Equal(T("$loxsaddle_msg_saddle_only_lox"), Message);

            // tamed: false gives a lox that was never tamed.
            Assert.False(Lox(new Vector3(-20f, 0f, 0f), tamed: false).UseItem(LocalPlayer, bell));
            Assert.Equal(T("$loxsaddle_msg_lox_must_be_tamed"), Message);

            // This refusal returns true, meaning the item was handled. Only the message, the unset
            // bell flag and the item still in the inventory show that nothing was fitted.
            Assert.True(saddled.UseItem(LocalPlayer, bell));
            Assert.EndsWith("$hud_saddle_already", Message);
            Assert.False(Zdo(saddled).GetBool("LoxBellSaddle"));
            Assert.Equal(1, LocalPlayer.GetInventory().NrOfItems());
        }

        [Fact]
        public void TamedLoxesWithin38MetresFollowRingSlotsRoundTheBelledOne()
        {
            // The bell is at z = 100. near is 20 m away and inside the 38 m reach. far is 45 m
            // away and outside it. otherBell is 25 m away and inside, but it wears a bell itself
            // and so gets no slot.
            Tameable bell = SaddledLox("LoxBellSaddle", new Vector3(0f, 0f, 100f));
            MonsterAI near = Lox(new Vector3(20f, 0f, 100f)).GetComponent<MonsterAI>();
            MonsterAI far = Lox(new Vector3(45f, 0f, 100f)).GetComponent<MonsterAI>();
            MonsterAI otherBell = SaddledLox("LoxBellSaddle", new Vector3(-25f, 0f, 100f)).GetComponent<MonsterAI>();
            Frames();

            GameObject slot = near.GetFollowTarget();
            Assert.StartsWith("LoxBellFollowTarget", slot.name);
            // The slot must lie 10 m from the bell, compared to three decimal places.
            Assert.Equal(10f, Vector3.Distance(slot.transform.position, bell.transform.position), 3);
            Assert.Null(far.GetFollowTarget());
            Assert.Null(otherBell.GetFollowTarget());
        }

        [Fact]
        public void ALoxWithinReachOfTwoBelledOnesStaysInTheFirstHerd()
        {
            SaddledLox("LoxBellSaddle", new Vector3(0f, 0f, 100f));
            // shared is 15 m from the first bell. The second bell, spawned after ten frames, is
            // also 15 m away. The eighty frames that follow show that the lox keeps its first slot
            // and does not switch.
            MonsterAI shared = Lox(new Vector3(15f, 0f, 100f)).GetComponent<MonsterAI>();
            Frames(10);
            GameObject slot = shared.GetFollowTarget();
            SaddledLox("LoxBellSaddle", new Vector3(30f, 0f, 100f));
            Frames(80);

            Assert.NotNull(slot);
            Assert.Equal(slot, shared.GetFollowTarget());
        }

        [Fact]
        public void AHerdLoxRefusesCommandsWhileAFreeOneFollowsThePlayer()
        {
            SaddledLox("LoxBellSaddle", new Vector3(0f, 0f, 100f));
            Tameable near = Lox(new Vector3(20f, 0f, 100f));
            Tameable far = Lox(new Vector3(45f, 0f, 100f));
            Frames();
            GameObject slot = near.GetComponent<MonsterAI>().GetFollowTarget();

            // Interact still returns true for a herd lox, but it only shows the herd message and
            // keeps its slot.
            Assert.True(near.Interact(LocalPlayer, false, false));
            Assert.Equal(T("$loxsaddle_msg_following_herd"), Message);
            Assert.Equal(slot, near.GetComponent<MonsterAI>().GetFollowTarget());

            Assert.True(far.Interact(LocalPlayer, false, false));
            Assert.Equal(LocalPlayer.gameObject, far.GetComponent<MonsterAI>().GetFollowTarget());
        }

        [Fact]
        public void AMovingBelledLoxChimesAndAStandingOneDoesNot()
        {
            Tameable moving = SaddledLox("LoxBellSaddle", new Vector3(0f, 0f, 100f));
            Tameable standing = SaddledLox("LoxBellSaddle", new Vector3(0f, 0f, -100f));
            // Only one of the two belled loxes moves, at 2 m/s along x.
            moving.GetComponent<Rigidbody>().velocity = new Vector3(2f, 0f, 0f);

            Frames(30);

            // Over 30 frames the moving lox plays exactly one clip, and that clip is one of the
            // bell sounds.
            Assert.Contains(Assert.Single(moving.GetComponent<AudioSource>().playedClips), Plugin.BellSaddleSounds);
            Assert.Empty(standing.GetComponent<AudioSource>().playedClips);
        }

        [Fact]
        public void ASeekerCannotHarmOrBeAnEnemyOfLoxesWithin30MetresOfTheBell()
        {
            // The bell is at z = 100, near is 25 m from it and far is 35 m from it, on either side
            // of the 30 m protection radius. The Seeker stands 10 m from the bell.
            Character bell = SaddledLox("LoxBellSaddle", new Vector3(0f, 0f, 100f)).GetComponent<Character>();
            Character near = Lox(new Vector3(0f, 0f, 125f)).GetComponent<Character>();
            Character far = Lox(new Vector3(0f, 0f, 135f)).GetComponent<Character>();
            Character seeker = Spawn("Seeker", new Vector3(10f, 0f, 100f)).GetComponent<Character>();

            foreach (Character lox in new[] { bell, near, far })
            {
                var hit = new HitData { m_damage = { m_pierce = 50f } };
                hit.SetAttacker(seeker);
                lox.Damage(hit);
            }

            // Only far takes the 50 pierce: 1000 − 50 = 950.
            Assert.Equal(new[] { 1000f, 1000f, 950f }, new[] { bell.GetHealth(), near.GetHealth(), far.GetHealth() });
            Assert.Null(bell.GetComponent<MonsterAI>().GetTargetCreature());
            Assert.Equal(seeker, far.GetComponent<MonsterAI>().GetTargetCreature());
            Assert.False(BaseAI.IsEnemy(seeker, near));
            Assert.False(BaseAI.IsEnemy(near, seeker));
            // far is the only lox outside the radius, so it is the one the Seeker picks as an
            // enemy.
            Assert.Equal(far, seeker.GetComponent<MonsterAI>().FindEnemy());
        }

        [Fact]
        public void EachBannerPieceCarriesItsBundleModelDoubleSidedWithItsCollidersOff()
        {
            PieceTable hammer = Item("Hammer").m_shared.m_buildPieces;
            string[] models = { "bannerloxbell", "bannerloxbell2", "bannerloxbell3" };
            // Index i names the model, the piece and the icon. For example, i = 1 gives
            // bannerloxbell2, piece_loxbellbanner02 and icon_banner2.png.
            for (int i = 0; i < models.Length; i++)
            {
                GameObject piece = hammer.m_pieces.Find(p => p.name == "piece_loxbellbanner0" + (i + 1));
                GameObject visual = piece.transform.Find("LoxBellBanner_visual").gameObject;

                Assert.Equal(MeshOf(Plugin.Bundle.LoadAsset<GameObject>($"assets/loxbundle/{models[i]}.prefab")), MeshOf(visual));
                // The piece's own default renderer must be off, so that only the bundle visual
                // shows.
                Assert.False(piece.transform.Find("default").GetComponent<Renderer>().enabled);
                Material material = visual.GetComponent<Renderer>().sharedMaterial;
                // A _Cull of 0 is Unity's CullMode.Off, which draws both faces.
                Assert.Equal((0, true), (material.GetInt("_Cull"), material.doubleSidedGI));
                // includeInactive is true, so colliders on inactive children must be off as well.
                Assert.All(visual.GetComponentsInChildren<Collider>(true), c => Assert.False(c.enabled));
                Assert.Equal(Plugin.Bundle.LoadAsset<Sprite>($"assets/loxbundle/icon_banner{i + 1}.png"), piece.GetComponent<Piece>().m_icon);
            }
        }
    }
}
