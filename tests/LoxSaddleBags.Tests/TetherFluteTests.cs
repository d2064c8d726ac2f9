/*
 * Covers the tether rope and the flute. The rope toggles a tether on a tamed lox by writing a
 * flag, an anchor at the player's position and a 14 m length into the lox's ZDO. The client that
 * has the lox loaded then pulls it back by flat distance and draws the rope with a LineRenderer.
 * The flute makes every living lox with enchanted bags within 100 m follow the player, and a
 * second use releases them. Each play also gives a sound, an animation trigger and a short-lived
 * hand visual.
 */
using UnityEngine;
using Xunit;

namespace LoxSaddleBags.Tests
{
    public class TetherFluteTests : WorldTest
    {
        /// <summary>Lets the flute's visual and highlight routines of an earlier test run out.</summary>
        public TetherFluteTests() => Frames(80);

        private static void Play(ItemDrop.ItemData flute) => LocalPlayer.UseItem(LocalPlayer.GetInventory(), flute, false);

        private static GameObject Follow(Component lox) => lox.GetComponent<MonsterAI>().GetFollowTarget();

        /// <summary>
        /// Horizontal distance from the world origin, which is where the rope is anchored in the
        /// tests that measure with this helper.
        /// </summary>
        private static float FlatDistance(Component lox)
        {
            Vector3 p = lox.transform.position;
            return new Vector3(p.x, 0f, p.z).magnitude;
        }

        [Fact]
        public void TheRopeTethersATamedLoxWhereThePlayerStandsAndASecondUseFreesIt()
        {
            LocalPlayer.transform.position = new Vector3(3f, 0f, 4f);
            Tameable lox = Lox(new Vector3(10f, 0f, 0f));
            ItemDrop.ItemData rope = Give("LoxTetherRope");

            // The rope goes through the lox's Tameable.UseItem for both tethering and freeing, and
            // it is never consumed, as the single remaining inventory item at the end shows.
            Assert.True(lox.UseItem(LocalPlayer, rope));
            ZDO zdo = Zdo(lox);
            Assert.True(zdo.GetBool("LoxTethered"));
            // The anchor is the player's position (3, 0, 4) rather than the lox's position (10, 0,
            // 0).
            Assert.Equal(new Vector3(3f, 0f, 4f), new Vector3(zdo.GetFloat("LoxTetherAnchorX"), zdo.GetFloat("LoxTetherAnchorY"), zdo.GetFloat("LoxTetherAnchorZ")));
            Assert.Equal(14f, zdo.GetFloat("LoxTetherLength"));
            Assert.Equal(T("$loxsaddle_msg_lox_tethered"), Message);
            // The hover text ends with a tethered line while the flag is set and loses that line
            // once the lox is freed.
            Assert.EndsWith("\n" + T("$loxsaddle_hover_tethered"), lox.GetHoverText());

            Assert.True(lox.UseItem(LocalPlayer, rope));
            Assert.False(zdo.GetBool("LoxTethered"));
            Assert.Equal(T("$loxsaddle_msg_lox_untethered"), Message);
            Assert.DoesNotContain(T("$loxsaddle_hover_tethered"), lox.GetHoverText());
            Assert.Equal(1, LocalPlayer.GetInventory().NrOfItems());
        }

        [Fact]
        public void TheRopeRefusesOtherCreaturesAndUntamedLoxes()
        {
            ItemDrop.ItemData rope = Give("LoxTetherRope");
            Tameable seeker = Spawn("Seeker", new Vector3(10f, 0f, 0f)).AddComponent<Tameable>();
            seeker.Tame();
            Assert.False(seeker.UseItem(LocalPlayer, rope));
            Assert.Equal(T("$loxsaddle_msg_tether_only_lox"), Message);
            Assert.False(Zdo(seeker).GetBool("LoxTethered"));

            Tameable wild = Lox(new Vector3(-10f, 0f, 0f), tamed: false);
            Assert.False(wild.UseItem(LocalPlayer, rope));
            Assert.Equal(T("$loxsaddle_msg_lox_must_be_tamed"), Message);
            Assert.False(Zdo(wild).GetBool("LoxTethered"));
        }

        [Fact]
        public void ATetheredLoxBeyond14MetresIsPulledBackAlongADrawnRope()
        {
            Tameable lox = Lox(new Vector3(20f, 0f, 0f));
            ItemDrop.ItemData rope = Give("LoxTetherRope");
            Assert.True(lox.UseItem(LocalPlayer, rope));
            Frames(10);

            // Starting 20 m out, ten frames of pulling bring the lox back to the rope length, and
            // the 1.5 m of slack allows for the motion of the last frame.
            Assert.InRange(FlatDistance(lox), 14f, 15.5f);
            Rigidbody body = lox.GetComponent<Rigidbody>();
            // A velocity along -X points back toward the anchor at the origin.
            Assert.True(body.velocity.x < 0f);
            LineRenderer line = lox.GetComponent<LineRenderer>();
            Assert.True(line.enabled);
            // The rope is drawn with 16 points, and the first one sits 0.18 above the anchor.
            Assert.Equal(16, line.positionCount);
            Assert.Equal(new Vector3(0f, 0.18f, 0f), line.GetPosition(0));

            Assert.True(lox.UseItem(LocalPlayer, rope));
            Vector3 velocity = body.velocity;
            Frames(5);
            Assert.False(line.enabled);
            // Freeing the lox stops both the drawing and the pull: over five frames no correction
            // changes its velocity.
            Assert.Equal(velocity, body.velocity);

            // Another player's rope only writes the lox's ZDO; the owner that had it loaded pulls.
            Tameable loaded = Lox(new Vector3(0f, 0f, 20f));
            Frames();
            Zdo(loaded).Set("LoxTethered", true);
            Zdo(loaded).Set("LoxTetherLength", 14f);
            // With no anchor keys written, the pull still ends 14 m from the origin, so the loaded
            // owner acts on the ZDO flag alone.
            Frames(10);
            Assert.InRange(FlatDistance(loaded), 14f, 15.5f);
        }

        [Fact]
        public void ThePullCountsOnlyFlatDistanceAndTakesAwayOnlyOutwardSpeed()
        {
            // high is 20 m above the anchor but only 10 m out on the flat, so it is within the
            // rope; past is 15 m out, 1 m beyond the rope.
            Tameable high = Lox(new Vector3(10f, 20f, 0f));
            Tameable past = Lox(new Vector3(0f, 0f, 15f));
            ItemDrop.ItemData rope = Give("LoxTetherRope");
            Assert.True(high.UseItem(LocalPlayer, rope));
            Assert.True(past.UseItem(LocalPlayer, rope));
            Frames();

            high.GetComponent<Rigidbody>().velocity = new Vector3(3f, 0f, 0f);
            past.GetComponent<Rigidbody>().velocity = new Vector3(2f, 1f, 5f);
            Frames();

            // high keeps its outward x speed of 3, which shows that its height does not count
            // toward the distance.
            Assert.Equal(new Vector3(3f, 0f, 0f), high.GetComponent<Rigidbody>().velocity);
            // Only past's outward z component is replaced: x and y keep 2 and 1, and z turns from
            // +5 into an inward -28 × the fixed step, for example -0.56 at a 0.02 s step.
            Assert.Equal(new Vector3(2f, 1f, -28f * Time.fixedDeltaTime), past.GetComponent<Rigidbody>().velocity);
        }

        [Fact]
        public void TheFluteCallsEnchantedLoxesWithin100MetresAndASecondUseStopsThem()
        {
            ItemDrop.ItemData flute = Give("LoxFlute");
            Tameable near = SaddledLox("EnchantedLoxSaddleBags", new Vector3(10f, 0f, 0f));
            // At 99 m this lox is just inside the 100 m range.
            Tameable far = SaddledLox("EnchantedLoxSaddleBags", new Vector3(0f, 0f, -99f));
            ZSyncAnimation anim = LocalPlayer.GetComponent<ZSyncAnimation>();
            int triggers = anim.m_triggers.Count;
            // The baselines are taken before playing so the assertions count only the flute's own
            // clip and trigger; the AudioSource may not exist yet, hence the fallback to zero.
            int clips = LocalPlayer.GetComponent<AudioSource>()?.playedClips.Count ?? 0;

            Play(flute);
            // The number of answering loxes is put in front of the plural message.
            Assert.Equal("2 " + T("$loxsaddle_msg_loxes_coming"), Message);
            Assert.All(new[] { near, far }, lox =>
            {
                Assert.Equal(LocalPlayer.gameObject, Follow(lox));
                // The follow is also written to the ZDO under the shared follow key, as the name
                // "Player".
                Assert.Equal("Player", Zdo(lox).GetString(ZDOVars.s_follow));
            });
            // The flute is not consumed by playing it.
            Assert.Equal(1, LocalPlayer.GetInventory().NrOfItems());
            AudioSource source = LocalPlayer.GetComponent<AudioSource>();
            Assert.Equal(clips + 1, source.playedClips.Count);
            Assert.Contains(source.playedClips[^1], Plugin.FluteSounds);
            Assert.Equal(triggers + 1, anim.m_triggers.Count);
            Assert.Equal("eat", anim.m_triggers[^1]);
            Assert.NotNull(LocalPlayer.transform.Find("Visual/RightHand/LoxFlute_UseVisual"));
            // Eighty frames let the hand visual expire, the same wait the constructor uses.
            Frames(80);
            Assert.Null(LocalPlayer.transform.Find("Visual/RightHand/LoxFlute_UseVisual"));

            Play(flute);
            Assert.Equal("2 " + T("$loxsaddle_msg_loxes_stopped"), Message);
            Assert.All(new[] { near, far }, lox =>
            {
                Assert.Null(Follow(lox));
                Assert.Equal("", Zdo(lox).GetString(ZDOVars.s_follow));
            });
        }

        [Fact]
        public void TheFluteIsHeardOnlyByLivingEnchantedLoxesInRange()
        {
            ItemDrop.ItemData flute = Give("LoxFlute");
            // At 101 m this lox is just outside the range.
            Tameable outside = SaddledLox("EnchantedLoxSaddleBags", new Vector3(101f, 0f, 0f));
            Tameable plain = Lox(new Vector3(5f, 0f, 0f));
            Assert.True(plain.UseItem(LocalPlayer, Give("LoxSaddleBags")));
            // Enchanted in its ZDO alone, without the bags' protection, so a hit can kill it; the
            // flute plays while it dies.
            Tameable dying = Lox(new Vector3(0f, 0f, 5f));
            Zdo(dying).Set("EnchantedLoxSaddleBags", true);
            dying.GetComponent<Character>().m_onDeath += () => Play(flute);

            // The flute plays inside the death callback, so the dying lox still exists at that
            // moment but must be skipped, and then no lox answers at all.
            dying.GetComponent<Character>().Damage(new HitData { m_damage = { m_damage = 5000f } });
            Assert.Equal(T("$loxsaddle_msg_no_lox_heard"), Message);
            Assert.Null(Follow(outside));
            // A lox with plain bags never answers the flute.
            Assert.Null(Follow(plain));

            Tameable heard = SaddledLox("EnchantedLoxSaddleBags", new Vector3(0f, 0f, -20f));
            Play(flute);
            // When exactly one lox answers, the singular message is shown without a count.
            Assert.Equal(T("$loxsaddle_msg_lox_coming"), Message);
            Assert.Equal(LocalPlayer.gameObject, Follow(heard));
            Assert.Null(Follow(outside));
            Assert.Null(Follow(plain));
        }
    }
}
