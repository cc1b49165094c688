/*
 * Tests the double bed by building a small running world, placing a dragon bed at the origin, and
 * having players claim halves, lie in them and leave. The helpers build a player whose visual root
 * holds a body mesh of known size. Switch stands for a second machine by replacing the game's
 * profile, so anything the first player wrote to the old profile must be read before it is called.
 * Each half is found either as the piece's own Bed or as the Bed on its DoubleBed_side2 child. The
 * assertions cover the blankets cut from the bed's mesh, the spawn points and positions given to
 * sleepers, and the hover texts and messages of each half.
 */
using System.Linq;
using EvleNo.DoubleBed;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EvleNo.Tests
{
    public class DoubleBedTests
    {
        // A running world, with the camera looking on, and a dragon bed at the origin.
        private static GameObject World()
        {
            new GameObject("ZNet").AddComponent<ZNet>();
            new GameObject("ZNetScene").AddComponent<ZNetScene>();
            new GameObject("Game").AddComponent<Game>();
            new GameObject("MessageHud").AddComponent<MessageHud>();
            new GameObject("Camera").AddComponent<GameCamera>().transform.position = new Vector3(0f, 2f, 4f);
            return DragonBed.Create(Vector3.zero, Quaternion.identity);
        }

        // A player on this machine; lying down, their body reaches from the chest past the knees, 25 cm over
        // the bed.
        private static Player Sleeper(string name)
        {
            var go = new GameObject(name);
            go.AddComponent<ZNetView>();
            Player player = go.AddComponent<Player>();
            // SetPlayerID links the player to whichever profile the game holds at this moment, so
            // claims and spawn points made by this player are recorded in that profile.
            player.SetPlayerID(Game.instance.GetPlayerProfile().GetPlayerID(), name);
            player.OnSpawned(false);
            var visual = new GameObject("Visual");
            visual.transform.SetParent(go.transform, false);
            var body = new GameObject("Body");
            body.transform.SetParent(visual.transform, false);
            // The bounds run from y -0.05 to 0.25 and from z -0.45 to 1.05 (centre 0.1 and 0.3,
            // plus or minus half of 0.3 and 1.5). The mesh is not readable, so its size is given
            // through these bounds alone.
            body.AddComponent<MeshFilter>().sharedMesh = new Mesh
            {
                isReadable = false,
                bounds = new Bounds(new Vector3(0f, 0.1f, 0.3f), new Vector3(0.4f, 0.3f, 1.5f)),
            };
            body.AddComponent<MeshRenderer>();
            // Traverse writes the private m_visual field, making the Visual child, with the Body
            // under it, the player's visual root.
            Traverse.Create(player).Field("m_visual").SetValue(visual);
            return player;
        }

        // Another player's machine: their own profile, and they are the local player.
        private static Player Switch(Player player)
        {
            // After this, every GetPlayerProfile call returns the new profile, so the first
            // player's spawn point can no longer be read from the game.
            Traverse.Create(Game.instance).Field("m_playerProfile").SetValue(new PlayerProfile(player.name));
            player.SetPlayerID(Game.instance.GetPlayerProfile().GetPlayerID(), player.name);
            player.OnSpawned(false);
            return player;
        }

        /// <summary>
        /// Half 1 is the Bed on the piece itself; half 2 is the Bed on its DoubleBed_side2 child,
        /// so a renamed child would make Find return null here.
        /// </summary>
        private static Bed Side(GameObject piece, int side) =>
            side == 1 ? piece.GetComponent<Bed>() : piece.transform.Find("DoubleBed_side2").GetComponent<Bed>();

        // Claims the half, then lies down in it.
        private static void LieDown(Player player, Bed bed)
        {
            bed.Interact(player, false, false);
            bed.Interact(player, false, false);
        }

        [Fact]
        public void TheBedsMeshIsReadIntoTwoFurs()
        {
            using var started = new Started();
            GameObject piece = World();
            Host.Frame();
            var blankets = piece.GetComponent<BedBlankets>();
            BedParts parts = blankets.Near.Parts;
            // After one frame, the bed's parts have been read: Fur1 is centred on the negative x
            // side and Fur2 on the positive side, and a blanket exists for each half.
            Assert.True(parts.Parts[parts.Fur1].Centre.x < 0f && parts.Parts[parts.Fur2].Centre.x > 0f);
            Assert.NotNull(blankets[0]);
            Assert.NotNull(blankets[1]);
        }

        [Fact]
        public void ASleepersBlanketUnrollsOverThemAndRollsBackWhenTheyLeave()
        {
            using var started = new Started();
            GameObject piece = World();
            MeshFilter filter = piece.GetComponentInChildren<MeshFilter>();
            Mesh original = filter.sharedMesh;
            Player ada = Sleeper("Ada");
            LieDown(ada, Side(piece, 1));
            // Six seconds of frames give the blanket time to finish unrolling before its state and
            // shape are checked.
            Host.Run(6f);

            var blankets = piece.GetComponent<BedBlankets>();
            Blanket blanket = blankets[0];
            Assert.Equal("out", blanket.State);
            Assert.Same(ada, blanket.Sleeper);
            Vector3[] now = blanket.Now;
            // Over the body, which reaches 0.8 m, and between the chest and the foot end.
            Assert.True(now.Max(v => v.y) > 0.8f);
            Assert.All(now, v => Assert.InRange(v.z, blanket.TopZ - 0.01f, Blankets.FootZ + 0.01f));
            Assert.False(blankets[1].Showing);
            // While the blanket shows, the bed's mesh is swapped for one without the first fur.
            // Each triangle is three indices, so a fur of 40 triangles leaves 120 fewer entries
            // than the original.
            Assert.Equal(original.triangles.Length - blankets.Near.Parts.Parts[blankets.Near.Parts.Fur1].Triangles.Count * 3,
                filter.sharedMesh.triangles.Length);

            // Leaving the bed starts the roll back. Half a second later the blanket is still part
            // way; after two seconds in all it is back in the fur, and the filter holds the very
            // same mesh instance as before.
            ada.AttachStop();
            Host.Run(0.5f);
            // Going back, the blanket is rolled up towards the foot end.
            Assert.True(blanket.Now.Min(v => v.z) > blanket.TopZ + 0.5f);
            Host.Run(1.5f);
            Assert.Equal("in (the bed's fur)", blanket.State);
            Assert.Same(original, filter.sharedMesh);
        }

        [Fact]
        public void WithTheBlanketsOffNothingChanges()
        {
            using var started = new Started();
            // The setting is turned off before the bed is built, so the blanket never appears and
            // the bed keeps its own mesh instance.
            Plugin.BedBlankets.Value = false;
            GameObject piece = World();
            MeshFilter filter = piece.GetComponentInChildren<MeshFilter>();
            Mesh original = filter.sharedMesh;
            LieDown(Sleeper("Ada"), Side(piece, 1));
            Host.Run(6f);
            Assert.False(piece.GetComponent<BedBlankets>()[0].Showing);
            Assert.Same(original, filter.sharedMesh);
        }

        [Fact]
        public void TwoPlayersEachSleepAndRespawnOnTheirOwnHalf()
        {
            using var started = new Started();
            GameObject piece = World();
            Bed first = Side(piece, 1), second = Side(piece, 2);
            Player ada = Sleeper("Ada");
            LieDown(ada, first);
            // This value is read now, because Switch below replaces the profile that holds it.
            Vector3 adaSpawn = Game.instance.GetPlayerProfile().GetCustomSpawnPoint();
            Player bo = Switch(Sleeper("Bo"));
            LieDown(bo, second);

            Assert.Equal(first.m_spawnPoint.position, adaSpawn);
            Assert.Equal(second.m_spawnPoint.position, Game.instance.GetPlayerProfile().GetCustomSpawnPoint());
            Assert.Equal(first.m_spawnPoint.position, ada.transform.position);
            Assert.Equal(second.m_spawnPoint.position, bo.transform.position);
            Assert.True(ada.InBed() && bo.InBed());
            Assert.StartsWith("Ada's bed", first.GetHoverText());
            Assert.StartsWith("Bo's bed", second.GetHoverText());
        }

        [Fact]
        public void OnePlayerOwningBothHalvesSleepsAndSpawnsInTheMiddle()
        {
            using var started = new Started();
            GameObject piece = World();
            Player ada = Sleeper("Ada");
            // One Interact only claims half 1. LieDown then claims half 2 and lies in it, so one
            // player owns both halves.
            Side(piece, 1).Interact(ada, false, false);
            LieDown(ada, Side(piece, 2));
            // When a player owns both halves, they are placed at spawnpoint_both under half 2, and
            // that point becomes their profile's spawn point instead of either half's own.
            Vector3 middle = piece.transform.Find("DoubleBed_side2/spawnpoint_both").position;
            Assert.Equal(middle, ada.transform.position);
            Assert.Equal(middle, Game.instance.GetPlayerProfile().GetCustomSpawnPoint());
        }

        [Fact]
        public void AltUseOnYourHalfUnclaimsIt()
        {
            using var started = new Started();
            GameObject piece = World();
            Bed first = Side(piece, 1);
            Player ada = Sleeper("Ada");
            first.Interact(ada, false, false);
            // Once a half is claimed, its hover text ends with the Unclaim option for its owner;
            // the other, unclaimed half offers none.
            Assert.EndsWith("Unclaim", first.GetHoverText());
            Assert.DoesNotContain("Unclaim", Side(piece, 2).GetHoverText());

            // The third argument set to true is the alternate use. On the player's own half, it
            // gives up the claim, shows a centre message, and clears the custom spawn point from
            // the profile.
            first.Interact(ada, false, true);
            Assert.Contains((MessageHud.MessageType.Center, "Bed unclaimed"), MessageHud.instance.m_shown);
            Assert.StartsWith("Bed (unclaimed)", first.GetHoverText());
            Assert.False(Game.instance.GetPlayerProfile().HaveCustomSpawnPoint());
        }
    }
}
