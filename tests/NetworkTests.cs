/*
 * Checks how a ridden bike is shared between peers through its ZDO. Mounting claims ownership and
 * records the rider, and the owner publishes speed, pedal mode and position while riding. Another
 * peer's view rebuilt from the same ZDO must mirror the rider, speed, sound and pose. The tests
 * also cover the rider entry being cleared after its player has been gone for a while, and being
 * cleared on load. ViewOn sets Host.Peer so the object is created as a given peer would see it.
 */
using UnityEngine;
using Xunit;

namespace ValheimBikeMod.Tests
{
    public class NetworkTests : BikeTest
    {
        ZDO Zdo => W.Bike.GetComponent<ZNetView>().GetZDO();
        static ZDO ZdoOf(Component c) => c.GetComponent<ZNetView>().GetZDO();

        /// <summary>Another client's view of an object that exists as a ZDO.</summary>
        static T ViewOn<T>(int peer, ZDO zdo)
        {
            Host.Peer = peer;
            // The finally block puts the host back on peer 0 even if creating the view throws, so
            // later steps act as the local client.
            try { return ZNetScene.instance.CreateObject(zdo).GetComponent<T>(); }
            finally { Host.Peer = 0; }
        }

        [Fact]
        public void OwnerPublishes_RiderSpeedPedalAndPosition()
        {
            Zdo.m_owner = 5;                                               // someone else holds the ZDO
            Mount();
            Assert.Equal(0, Zdo.m_owner);                                   // getting on claims it
            Assert.Equal(W.Player.GetZDOID(), Zdo.GetZDOID("vbRider"));

            UnityEngine.Input.Hold(KeyCode.W);
            int updates = 0;
            // Counts how often the published speed changes over 72 frames of pedalling, and
            // meanwhile checks the published position stays within 0.75 of the live bike.
            float last = Zdo.GetFloat("vbSpeed");
            for (int i = 0; i < 72; i++)
            {
                Host.Step();
                if (Zdo.GetFloat("vbSpeed") != last) { updates++; last = Zdo.GetFloat("vbSpeed"); }
                Assert.True(Vector3.Distance(Zdo.GetPosition(), W.Bike.transform.position) < 0.75f);
            }
            Assert.InRange(updates, 3, 5);                                  // every 0.3 s
            // With the bike speeding up, the published value may lag the live speed by 0 to 2.8
            // but never exceed it.
            Assert.InRange(W.Controller.SignedSpeed - last, 0f, 2.8f);
            Assert.Equal(1, Zdo.GetInt("vbPedal"));

            UnityEngine.Input.Release(KeyCode.W);
            Hold(1, KeyCode.E);
            Assert.Equal(ZDOID.None, Zdo.GetZDOID("vbRider"));
            Host.Step(20);
            Assert.Equal(0f, Zdo.GetFloat("vbSpeed"));                     // no local rider: 0 and 0
            Assert.Equal(0, Zdo.GetInt("vbPedal"));
        }

        [Fact]
        public void OtherClientMirrors_RiderPoseSpeedPedalAndPosition()
        {
            // Registers the player prefab so CreateObject can build player objects from their
            // ZDOs.
            ZNetScene.instance.m_prefabs.Add(W.Player.gameObject);          // players are networked too
            // Makes peer 1's own local player, then switches back to the local client on peer 0.
            Host.Peer = 1;
            Player.m_localPlayer = Example.World.MakePlayer();
            Host.Peer = 0;
            var avatar = ViewOn<Player>(1, ZdoOf(W.Player));                // peer 1's view of our rider
            var view = ViewOn<BikeMountController>(1, Zdo);
            var viewBike = view.GetComponent<BikeController>();

            Mount();
            Hold(120, KeyCode.W);
            Assert.Same(avatar, view.Rider);
            Assert.True(view.GetComponent<BikeRiderAnimation>().HasRider);
            Assert.InRange(viewBike.SignedSpeed, 9f, 12f);
            Assert.Equal(1, viewBike.PedalMode);
            Assert.True(view.GetComponent<BikeVisualController>().Cadence > 0.7f);
            Assert.True(view.GetComponent<BikeAudio>().Source.isPlaying);
            // The mirrored bike's position equals the ZDO's exactly, yet stays within 0.75 of the
            // real bike.
            Assert.Equal(Zdo.GetPosition(), view.transform.position);       // moved by its ZSyncTransform alone
            Assert.True(Vector3.Distance(W.Bike.transform.position, view.transform.position) < 0.75f);
            Transform hips = avatar.GetComponentsInChildren<Animator>(true)[0].GetBoneTransform(HumanBodyBones.Hips);
            Assert.True(Vector3.Distance(hips.position, view.seatPoint.position) < 0.3f);
            // The avatar's hips reach the seat even though the avatar is not attached to the bike.
            Assert.False(avatar.IsAttached());

            Hold(1, KeyCode.E);
            Host.Step(20);
            Assert.Null(view.Rider);
            Assert.False(view.GetComponent<BikeRiderAnimation>().HasRider);
        }

        [Fact]
        public void AbandonedBike_FreedFiveSecondsAfterItsRiderLeft()
        {
            ZNetScene.instance.m_prefabs.Add(W.Player.gameObject);
            Player other = Example.World.MakePlayer();
            ZDO otherZdo = ZdoOf(other);
            // Records another player as rider, then destroys that player's object while its ZDO
            // remains.
            Zdo.Set("vbRider", other.GetZDOID());
            Host.Step(30);
            Object.Destroy(other.gameObject);
            Host.Step(180);
            // Recreated from the same ZDO 180 frames after being destroyed, the rider keeps the
            // bike.
            other = ZNetScene.instance.CreateObject(otherZdo).GetComponent<Player>();   // back within 5 s
            Host.Step(360);
            Assert.Equal(otherZdo.m_uid, Zdo.GetZDOID("vbRider"));

            Object.Destroy(other.gameObject);
            // After the second removal the entry survives 270 frames and is cleared by 330, so the
            // timeout falls between them.
            Host.Step(270);
            Assert.Equal(otherZdo.m_uid, Zdo.GetZDOID("vbRider"));
            Host.Step(60);
            Assert.Equal(ZDOID.None, Zdo.GetZDOID("vbRider"));
        }

        [Fact]
        public void LoadedBike_OwnerClearsAStaleRiderAtStart()
        {
            // Keeps the ZDO after destroying the bike object, so a stale rider can be written and
            // views rebuilt from it.
            ZDO zdo = Zdo;
            Object.Destroy(W.Bike);
            zdo.Set("vbRider", W.Player.GetZDOID());
            // A view created on peer 1 leaves the entry as it is, while the view created on peer 0
            // below clears it.
            ViewOn<BikeMountController>(1, zdo);                           // not the owner: leaves it
            Host.Step();
            Assert.Equal(W.Player.GetZDOID(), zdo.GetZDOID("vbRider"));
            ViewOn<BikeMountController>(0, zdo);
            Host.Step();
            Assert.Equal(ZDOID.None, zdo.GetZDOID("vbRider"));
        }
    }
}
