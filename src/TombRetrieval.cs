/*
 * The code lets a player call back their tombstones through a console command. The client sends a
 * routed RPC to the server. The server finds the caller's player ID and position and moves each of
 * their tombstones lying more than 3 m away onto a small ring around them. It replies with a
 * message plus each moved object's ID and new position, and the client snaps its loaded copies to
 * those positions. A static timestamp marks a pending request: Request sets it, OnReply clears it,
 * and Update clears it after eight seconds without a reply. The RPCs are registered only if Active
 * is already true when Game.Start runs.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;

namespace EvleNo
{
    // Lets a player call any of their tombstones back to where they are standing.
    internal static class TombRetrieval
    {
        private const string RequestRpc = "EvleNo_RetrieveTomb";
        private const string ReplyRpc = "EvleNo_RetrieveTombReply";
        private const string TombstonePrefab = "Player_tombstone";

        // A tombstone already this close stays where it is. Anything farther away jumps.
        private const float AlreadyHere = 3f;

        // Several tombstones go to this ring instead of into each other's collider.
        private const float RingRadius = 1.5f;

        // If nothing has answered after this many seconds, the client says so instead of waiting for ever.
        private const float ReplyTimeout = 8f;

        /// <summary>
        /// Maps a player ID to the UTC time of their last retrieval that moved something. A request
        /// that moves nothing starts no cooldown, and the times exist only in this server's memory.
        /// </summary>
        private static readonly Dictionary<long, DateTime> LastUse = new Dictionary<long, DateTime>();

        /// <summary>
        /// A negative value means no request is pending. Otherwise it holds the
        /// realtimeSinceStartup value from when the request was sent.
        /// </summary>
        private static float waitingSince = -1f;

        internal static bool Active;

        internal static void Update()
        {
            // For example, a request sent at 100.0 s times out at 108.1 s, because 8.1 > 8.
            // Resetting the marker also lets a new request through; without calls to Update, a
            // lost reply would block requests for good.
            if (waitingSince >= 0f && Time.realtimeSinceStartup - waitingSince > ReplyTimeout)
            {
                waitingSince = -1f;
                Say("No answer from the server. EvleNo has to be installed on the server too.");
            }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        internal static class RegisterRpcs
        {
            private static void Postfix()
            {
                if (!Active || ZRoutedRpc.instance == null)
                {
                    return;
                }

                // Both handlers are registered on every peer that runs this. The server uses
                // OnRequest and clients use OnReply, while a host uses both.
                ZRoutedRpc.instance.Register(RequestRpc, new Action<long>(OnRequest));
                ZRoutedRpc.instance.Register<ZPackage>(ReplyRpc, new Action<long, ZPackage>(OnReply));
            }
        }

        internal sealed class Command : ConsoleCommand
        {
            private readonly string name;

            public Command(string name)
            {
                this.name = name;
            }

            public override string Name
            {
                get { return name; }
            }

            public override string Help
            {
                get { return "Brings your tombstone(s) to where you are standing."; }
            }

            public override void Run(string[] args)
            {
                Request();
            }
        }

        private static void Request()
        {
            Player me = Player.m_localPlayer;
            // Retrieval needs a living local player and a network session, because the server uses
            // the caller's body position as the target.
            if (me == null || me.IsDead() || ZRoutedRpc.instance == null || ZNet.instance == null)
            {
                Say("You need to be in a world, alive, to retrieve your tombstone.");
                return;
            }

            // Only one request may be pending at a time, until a reply or the timeout clears it.
            if (waitingSince >= 0f)
            {
                Say("Still waiting for the server...");
                return;
            }

            waitingSince = Time.realtimeSinceStartup;
            Say("Looking for your tombstone...");
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), RequestRpc);
        }

        private static long ServerPeerId()
        {
            // On a host, the server is this process, so the RPC goes to its own session ID.
            if (ZNet.instance.IsServer())
            {
                return ZDOMan.GetSessionID();
            }

            ZNetPeer server = ZNet.instance.GetServerPeer();
            // Without a server peer, the request comes back to this non-server peer, where
            // OnRequest ignores it and the timeout reports the failure.
            return server != null ? server.m_uid : ZDOMan.GetSessionID();
        }

        private static void OnReply(long sender, ZPackage package)
        {
            // Any reply ends the wait, error messages included.
            waitingSince = -1f;

            // The read order must match OnRequest's write order: message, count, then ID and
            // position pairs.
            string message = package.ReadString();
            int count = package.ReadInt();
            for (int i = 0; i < count; i++)
            {
                ZDOID id = package.ReadZDOID();
                Vector3 position = package.ReadVector3();

                // Tombstones that this client has not loaded are skipped; for those, only the ZDO
                // data changed by the server moves them.
                GameObject instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
                if (instance != null)
                {
                    Place(instance, position);
                }
            }

            Say(message);
        }

        // Runs on the server, because the tombstone ZDO belongs to the world.
        private static void OnRequest(long sender)
        {
            // Only the server handles requests; other peers drop them silently.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            ZPackage package = new ZPackage();
            List<KeyValuePair<ZDOID, Vector3>> moved = new List<KeyValuePair<ZDOID, Vector3>>();
            string message;

            try
            {
                message = Retrieve(sender, moved);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Retrieving a tombstone failed: " + e);
                message = "Something went wrong on the server. See the server log.";
                // After a failure, the reply carries only the error message and a count of zero,
                // even if some ZDOs were already changed.
                moved.Clear();
            }

            package.Write(message);
            package.Write(moved.Count);
            foreach (KeyValuePair<ZDOID, Vector3> pair in moved)
            {
                package.Write(pair.Key);
                package.Write(pair.Value);
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(sender, ReplyRpc, package);
        }

        private static string Retrieve(long sender, List<KeyValuePair<ZDOID, Vector3>> moved)
        {
            if (!Plugin.TombEnabled.Value)
            {
                return "Tombstone retrieval is turned off on this server.";
            }

            ZDOMan zdos = ZDOMan.instance;
            if (zdos == null)
            {
                return "The world is not ready yet. Try again in a moment.";
            }

            // A remote peer is found through its character ZDO. The host has no peer entry for itself and uses its own player.
            long playerId = 0L;
            Vector3 where = Vector3.zero;
            // GetPeer returns null for the host itself, which is why the host's own player is
            // handled in the else branch below.
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer != null)
            {
                ZDO character = peer.m_characterID.IsNone() ? null : zdos.GetZDO(peer.m_characterID);
                if (character != null)
                {
                    playerId = character.GetLong(ZDOVars.s_playerID, 0L);
                    where = character.GetPosition();
                }
            }
            else if (sender == ZDOMan.GetSessionID() && Player.m_localPlayer != null && !Player.m_localPlayer.IsDead())
            {
                playerId = Player.m_localPlayer.GetPlayerID();
                where = Player.m_localPlayer.transform.position;
            }

            // A player ID of 0 means the sender could not be resolved: a peer without a character
            // ZDO, a dead host, or an unknown sender.
            if (playerId == 0L)
            {
                return "You need to be alive in the world first. Respawn, then try again.";
            }

            int cooldown = Plugin.TombCooldownSeconds.Value;
            DateTime last;
            if (cooldown > 0 && LastUse.TryGetValue(playerId, out last))
            {
                // Example: with a 60 s cooldown and the last use 45.3 s ago, 14.7 s remain and the
                // player is told to wait 15.
                double left = cooldown - (DateTime.UtcNow - last).TotalSeconds;
                if (left > 0)
                {
                    return string.Format("Wait {0:0} more second(s) before trying again.", Math.Ceiling(left));
                }
            }

            // Snapshot first. Moving a ZDO while it is being iterated is not safe.
            List<ZDO> tombs = new List<ZDO>();
            int start = 0;
            // Each call adds a batch and advances start, returning true once the scan is complete.
            // The safety counter caps the loop at a million calls.
            for (int safety = 0; safety < 1000000 && !zdos.GetAllZDOsWithPrefabIterative(TombstonePrefab, tombs, ref start); safety++)
            {
            }

            int mine = 0;
            int alreadyHere = 0;
            float farthest = 0f;

            foreach (ZDO tomb in tombs)
            {
                // Only tombstones whose owner field holds the caller's player ID are counted.
                if (tomb == null || tomb.GetLong(ZDOVars.s_owner, 0L) != playerId)
                {
                    continue;
                }

                mine++;
                // Distance is measured on XZ only, so a tombstone straight above or below the
                // player counts as already here.
                float distance = Utils.DistanceXZ(tomb.GetPosition(), where);
                if (distance <= AlreadyHere)
                {
                    alreadyHere++;
                    continue;
                }

                farthest = Mathf.Max(farthest, distance);

                // Slots advance by 60° per moved tombstone, giving six slots before the seventh
                // lands on the first. For example, the third (Count 2) sits at 120°, offset
                // (-0.75, 0.5, 1.30) from the player.
                float angle = (moved.Count * Mathf.PI / 3f);
                Vector3 target = where + new Vector3(Mathf.Cos(angle) * RingRadius, 0.5f, Mathf.Sin(angle) * RingRadius);

                tomb.SetPosition(target);
                // The spawn point is set too, and ownership passes to the requester. ForceSendZDO
                // pushes the new state to peers right away.
                tomb.Set(ZDOVars.s_spawnPoint, target);
                tomb.SetOwner(sender);
                zdos.ForceSendZDO(tomb.m_uid);

                // The server or host may have the tombstone loaded itself, so its own copy is
                // moved as well.
                ZNetView instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(tomb) : null;
                if (instance != null)
                {
                    Place(instance.gameObject, target);
                }

                moved.Add(new KeyValuePair<ZDOID, Vector3>(tomb.m_uid, target));
            }

            if (mine == 0)
            {
                return "No tombstone of yours exists in this world.";
            }

            // Every owned tombstone lies within 3 m, so nothing moved and no cooldown starts.
            if (moved.Count == 0)
            {
                return "Your tombstone is already right here.";
            }

            // The cooldown starts only when at least one tombstone has moved.
            LastUse[playerId] = DateTime.UtcNow;
            string noun = moved.Count == 1 ? "your tombstone" : (moved.Count + " tombstones");
            Plugin.Log.LogInfo(string.Format("Moved {0} tombstone(s) of player {1} to {2} (farthest {3:0} m).", moved.Count, playerId, where, farthest));
            return string.Format("Brought {0} to you from {1:0} m away.", noun, farthest);
        }

        private static void Place(GameObject instance, Vector3 position)
        {
            instance.transform.position = position;

            Rigidbody body = instance.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = position;
                // Clearing velocity keeps a falling or sliding body from carrying its old motion
                // to the new spot.
                body.linearVelocity = Vector3.zero;
            }

            ZNetView netView = instance.GetComponent<ZNetView>();
            // Only the ZDO owner writes the spawn point; on other peers only the transform and
            // body are moved.
            if (netView != null && netView.IsValid() && netView.IsOwner())
            {
                netView.GetZDO().Set(ZDOVars.s_spawnPoint, position);
            }
        }

        private static void Say(string text)
        {
            // A peer may have no local player or no console, as on a server without a player, so
            // each output is guarded on its own.
            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
            }

            if (Console.instance != null)
            {
                Console.instance.Print("[EvleNo] " + text);
            }
        }
    }
}
