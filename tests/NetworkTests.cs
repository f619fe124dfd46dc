/*
 * Exercises the plug-in's request, reply and command packages over real ZRpc links, with the host
 * in both roles. NexusReply parses a reply in its fixed field order. TestClient joins the host
 * through a linked ZRpc pair, registers handlers for replies, target commands, cleanup orders and
 * errors, then sends PeerInfo. NetworkTests runs host frames and then pumps every joined client's
 * Rpc, because a client's handlers only run when its Rpc is updated. TestServer takes the opposite
 * role for ClientTests over a loopback TCP listener, answering PeerInfo and polls itself and
 * queuing every other request until the test replies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using ValheimSpawner.Example;
using Xunit;

namespace ValheimSpawner.Tests
{
    /// <summary>A server's reply as the plug-in lays it out (SN_Nexus_Reply185).</summary>
    public sealed class NexusReply
    {
        /// <summary>
        /// Read fills these in wire order; Extra is the same package left positioned after the
        /// fixed fields, so a test can read the kind-specific data that follows, such as a return
        /// position.
        /// </summary>
        public bool Granted, Ok; public string Message, Weather; public bool RaidsDisabled;
        public List<ZDOID> Ghosts = new List<ZDOID>(), Frozen = new List<ZDOID>();
        public ZPackage Extra;

        /// <summary>
        /// Checks the 185 marker, skips the id and kind ints, then reads granted, ok and the
        /// message, two count-prefixed ZDOID lists, the weather string and the raids flag; a count
        /// of zero or less gives an empty list.
        /// </summary>
        public static NexusReply Read(ZPackage p)
        {
            var r = new NexusReply();
            Assert.Equal(185, p.ReadInt());
            // The two discarded ints are the request id and kind, which TestServer.Reply writes
            // straight after the 185 marker.
            p.ReadInt(); p.ReadInt(); r.Granted = p.ReadBool(); r.Ok = p.ReadBool(); r.Message = p.ReadString();
            for (int n = p.ReadInt(); n > 0; n--) r.Ghosts.Add(p.ReadZDOID());
            for (int n = p.ReadInt(); n > 0; n--) r.Frozen.Add(p.ReadZDOID());
            // Extra is the live package rather than a copy, so each read through Extra advances it
            // and a second read gets the next value.
            r.Weather = p.ReadString(); r.RaidsDisabled = p.ReadBool(); r.Extra = p;
            return r;
        }
    }

    /// <summary>
    /// Plays a client's part against the in-process host: an in-process ZRpc pair added to the host's
    /// ZNet, the handshake, and the plug-in's own request layout (SN_Nexus_Request185).
    /// </summary>
    public sealed class TestClient
    {
        /// <summary>
        /// Request kinds as written into the header by Send; Poll must stay 0 because TestServer
        /// treats kind 0 as a poll.
        /// </summary>
        public const int Poll = 0, Time = 2, Spawn = 3, TeleportPlayerHere = 16, PlayerReturn = 22;
        public readonly ZRpc Rpc;
        public readonly long Uid;
        public readonly ZDOID Character;
        /// <summary>
        /// Handlers append in arrival order, so Last is the newest reply and Skip(1) passes over
        /// the first one.
        /// </summary>
        public readonly List<NexusReply> Replies = new List<NexusReply>();
        public readonly List<ZPackage> Targets = new List<ZPackage>(), Cleanups = new List<ZPackage>();
        /// <summary>
        /// Holds the int from the most recent "Error" package and stays 0 until one arrives; kick
        /// and ban tests read it.
        /// </summary>
        public int ErrorCode;
        /// <summary>
        /// Supplies request ids; Send increments it unless an explicit id is passed, so NextId - 1
        /// is the id of the previous request.
        /// </summary>
        public int NextId = 1;

        public TestClient(ExampleHost host, string name, long uid, Vector3 position)
        {
            // The first out parameter is the host's end and goes to AddPeer; the client keeps the
            // second end as Rpc.
            ZRpc.CreateLinkedPair(host.PlayerName, name, out ZRpc server, out Rpc);
            Uid = uid; Character = new ZDOID(uid, 1u);
            // Handlers are registered before PeerInfo is invoked, so a reply delivered on the
            // first update after joining has a handler waiting.
            Rpc.Register<ZPackage>("SN_Nexus_Reply185", (r, p) => Replies.Add(NexusReply.Read(p)));
            Rpc.Register<ZPackage>("SN_Nexus_Target185", (r, p) => Targets.Add(p));
            Rpc.Register<ZPackage>("SN_Nexus_CleanupOwner185", (r, p) => Cleanups.Add(p));
            Rpc.Register<ZPackage>("Error", (r, p) => ErrorCode = p.ReadInt());
            host.Network.AddPeer(server);
            var info = new ZPackage();
            // PeerInfo carries uid, name, character ZDOID and position in that order; the host's
            // "world" output later shows this position for the peer.
            info.Write(uid); info.Write(name); info.Write(Character); info.Write(position);
            Rpc.Invoke("PeerInfo", info);
        }

        /// <summary>
        /// Writes the 185 marker, the id and the kind, then lets the caller append the payload; an
        /// id of 0 takes NextId and advances it, while a non-zero id resends that id as it is.
        /// </summary>
        public void Send(int kind, Action<ZPackage> write = null, int id = 0)
        {
            var p = new ZPackage();
            p.Write(185); p.Write(id != 0 ? id : NextId++); p.Write(kind);
            write?.Invoke(p);
            Rpc.Invoke("SN_Nexus_Request185", p);
        }

        /// <summary>
        /// Spawn payload order: prefab name "Boar", count, level, custom name, a false flag,
        /// position, and a float 0.
        /// </summary>
        public static Action<ZPackage> SpawnAt(Vector3 at, int count = 1, int level = 1, string name = "") =>
            p => { p.Write("Boar"); p.Write(count); p.Write(level); p.Write(name); p.Write(false); p.Write(at); p.Write(0f); };

        /// <summary>
        /// A poll carries a modes int and two floats of 1; the ghost test passes 128 and gets its
        /// admin ghosted.
        /// </summary>
        public void SendPoll(int modes = 0) => Send(Poll, p => { p.Write(modes); p.Write(1f); p.Write(1f); });

        /// <summary>
        /// Null when nothing has arrived yet.
        /// </summary>
        public NexusReply Last => Replies.LastOrDefault();
    }

    public class NetworkTests : HostTest
    {
        /// <summary>
        /// Every client in this list is pumped after each host frame in Step and after each command
        /// batch in Run.
        /// </summary>
        private readonly List<TestClient> _clients = new List<TestClient>();

        /// <summary>
        /// The 0.3 s Step lets the host process PeerInfo before the test sends its first request.
        /// </summary>
        private TestClient Join(string name, long uid, Vector3 position)
        {
            var client = new TestClient(Host, name, uid, position);
            _clients.Add(client);
            Step();
            return client;
        }

        /// <summary>Typed commands on the host; then the test clients take what the host sent.</summary>
        private new string Run(params string[] commands)
        {
            // The host sends during the typed commands; updating each client afterwards runs their
            // handlers, so Targets, Cleanups and ErrorCode are current when Run returns.
            string output = base.Run(commands);
            foreach (TestClient c in _clients) c.Rpc.Update();
            return output;
        }

        /// <summary>Runs frames on the host, handing what the host sent to the test clients.</summary>
        private void Step(float seconds = 0.3f)
        {
            // One iteration per frame of FrameSeconds until the requested time is reached, with
            // each client updated after every frame, so a reply sent mid-way is handled before the
            // next frame.
            for (float t = 0f; t < seconds; t += ExampleHost.FrameSeconds)
            {
                Host.Frames(1);
                foreach (TestClient c in _clients) c.Rpc.Update();
            }
        }

        [Fact]
        public void AdminClientIsGrantedOthersAreRefusedAndRequestsAreRateLimited()
        {
            // Only the name given to --admin gets rights; the second client polls without them.
            StartEnglish("--admin", "Alice");
            TestClient alice = Join("Alice", 111, new Vector3(20f, 0f, 20f)), bob = Join("Bob", 222, new Vector3(-20f, 0f, 5f));
            Assert.Contains("peer Alice uid 111 at (20.0, 0.0, 20.0)", Run("world"));
            alice.SendPoll(); bob.SendPoll(); Step();
            Assert.True(alice.Last.Granted && alice.Last.Ok);
            Assert.False(bob.Last.Granted || bob.Last.Ok);
            // Bob's refused spawn must leave the world without any boar, which the following
            // "world" check confirms.
            bob.Send(TestClient.Spawn, TestClient.SpawnAt(new Vector3(-20f, 0f, 7f))); Step();
            Assert.Equal("Administrator access required", bob.Last.Message);
            Assert.DoesNotContain("creature Boar", Run("world"));
            // Two actions within 0.25 s: the second is answered "busy"; so is a used id later on.
            alice.Send(TestClient.Time, p => { p.Write(6); p.Write(0); });
            alice.Send(TestClient.Time, p => { p.Write(7); p.Write(0); });
            Step();
            // NextId - 1 is the id already used by the second Time request, so this third request
            // repeats an id and is answered "busy" as well.
            alice.Send(TestClient.Time, p => { p.Write(8); p.Write(0); }, id: alice.NextId - 1); Step();
            // Skip(1) passes over the poll reply; the first Time request succeeds with an empty
            // message, so the world time becomes 06:00.
            Assert.Equal(new[] { "", "busy", "busy" }, alice.Replies.Skip(1).Select(r => r.Message));
            Assert.StartsWith("day 0 06:00", Run("world"));
        }

        [Fact]
        public void ClientAdminActionsRunOnTheServerAtTheClientsPosition()
        {
            StartEnglish("--admin", "Alice");
            TestClient alice = Join("Alice", 111, new Vector3(20f, 0f, 20f));
            alice.SendPoll(); Step();
            // The client's position reaches the server (RefPos every second).
            var moved = new ZPackage(); moved.Write(new Vector3(30f, 0f, 40f)); moved.Write(alice.Character);
            // RefPos carries a position and then the character ZDOID; afterwards the server places
            // Alice at (30, 0, 40), so the spawn point (30, 0, 43) is 3 m away and allowed.
            alice.Rpc.Invoke("RefPos", moved); Step();
            alice.Send(TestClient.Spawn, TestClient.SpawnAt(new Vector3(30f, 0f, 43f), 2, 2, "Pig"));
            Step();
            Assert.True(alice.Last.Ok, alice.Last.Message);
            string world = Run("world");
            // Count 2, level 2 and name "Pig" from SpawnAt must yield exactly two matching
            // creature lines.
            Assert.Equal(2, world.Split('\n').Count(l => l.StartsWith("creature Boar level 2 tamed False name \"Pig\"")));
            Assert.Contains("\"Pig\" health 20 at (30.0, 0.0, 43.0)", world);
            // A spawn point more than 30 m from the requester is refused and changes nothing.
            alice.Send(TestClient.Spawn, TestClient.SpawnAt(Vector3.zero));
            Step();
            Assert.False(alice.Last.Ok);
            Assert.Equal("Invalid action parameters", alice.Last.Message);
            // Time payload is two ints; sending 12 and 0 must leave a world time starting "day 0
            // 12:0".
            alice.Send(TestClient.Time, p => { p.Write(12); p.Write(0); }); Step();
            Assert.True(alice.Last.Ok);
            Assert.StartsWith("day 0 12:0", Run("world"));
        }

        [Fact]
        public void PlayersPageListsPagesAndModeratesClients()
        {
            StartEnglish();
            TestClient bob = Join("Bob", 222, new Vector3(-20f, 0f, 5f));
            // Six extra clients P1–P6 with uids 301–306, plus Bob and the host, make 8 online;
            // page 1 holds six names (Bob, Host, P1–P4) and page 2 holds P5 and P6.
            var others = Enumerable.Range(1, 6).Select(i => Join("P" + i, 300 + i, Vector3.zero)).ToList();
            string page = Run("key F6", "click Admin", "click Players", "wait 0.3", "screen");
            // Buttons appear in square brackets when clickable and in parentheses when not, as ◀
            // on page 1 and the placeholder on page 2 show.
            Assert.Contains("Online players: 8\n[Refresh]\n[Bob]\n[Host]\n[P1]\n[P2]\n[P3]\n[P4]\n(◀)\n1/2\n[▶]", page);
            Assert.Contains("[P5]\n[P6]\n(—)", Run("click ▶", "wait 0.3", "screen"));
            // A player can't target themselves.
            page = Run("click ◀", "click Host", "wait 0.3", "screen");
            Assert.Contains("(Teleport to player)\n(Bring player to me)", page);
            Assert.Contains("(Kick)\n(Permanent ban)", page);

            // The Target package reads as 185, command byte 1 (bring), the target uid, the host's
            // position (0, 1.5, 0) and the sender's name.
            Run("click Bob", "click Bring player to me");
            ZPackage target = bob.Targets.Single();
            Assert.Equal(185, target.ReadInt()); Assert.Equal(1, target.ReadByte()); Assert.Equal(222L, target.ReadLong());
            Assert.Equal(new Vector3(0f, 1.5f, 0f), target.ReadVector3()); Assert.Equal("Host", target.ReadString());

            Assert.Contains("[Bob  ·  FROZEN]", Run("click Freeze selected", "wait 0.3", "screen"));
            // Freezing sends another Target package whose command byte is 2.
            target = bob.Targets.Last(); target.ReadInt(); Assert.Equal(2, target.ReadByte());
            bob.SendPoll(); Step();
            // The next poll reply lists Bob's character ZDOID in Frozen.
            Assert.Equal(new[] { bob.Character }, bob.Last.Frozen);
            Assert.DoesNotContain("FROZEN", Run("click Unfreeze selected", "wait 0.3", "screen"));

            Run("click Kick"); Step();
            // A kick reaches the client as Error code 1; a permanent ban below gives code 2.
            Assert.Equal(1, bob.ErrorCode);
            Assert.DoesNotContain("peer Bob", Run("world"));

            Run("click P1", "click Permanent ban"); Step();
            Assert.Equal(2, others[0].ErrorCode);
            // Rejoining as P1 with a different uid, 401, is still refused with code 2.
            TestClient again = Join("P1", 401, Vector3.zero);
            Assert.Equal(2, again.ErrorCode);
            Assert.DoesNotContain("peer P1", Run("world"));

            // The ban length must lie in 1–8760; 9000 is rejected with that range in the message.
            Assert.Contains("Enter a value in 1–8760", Run("click P2", "type 24 9000", "wait 0.3", "screen"));
            Run("type 24 2", "click Ban 2");
            page = Run("click P2", "wait 0.3", "screen");
            // After a timed ban on P2 and the earlier permanent one on P1 there are two entries,
            // and P2's is not marked permanent.
            Assert.Contains("Banned entries: 2\nP2  ·  ", page);
            Assert.DoesNotContain("P2  ·  permanent", page);
            // The timed ban is written to the plug-in's config file under a TimedBans key starting
            // "v1;".
            Assert.Contains("TimedBans = v1;UDI=,", File.ReadAllText(Path.Combine(Folder, "BepInEx", "config", "com.selnovan.valheimspawner.cfg")));
            // Unbanning P1 removes only that entry; P2 stays banned.
            Run("click P1", "click Unban selected");
            string world = Run("world");
            Assert.DoesNotContain("banned P1", world);
            Assert.Contains("banned P2", world);
        }

        [Fact]
        public void EveryReplyCarriesWeatherRaidsGhostsAndAGhostAdminIsIgnoredByMobs()
        {
            StartEnglish("--admin", "Alice");
            TestClient alice = Join("Alice", 111, new Vector3(5f, 0f, 0f)), bob = Join("Bob", 222, new Vector3(6f, 0f, 0f));
            // The clients' characters as the server has them.
            Player Avatar(TestClient c)
            {
                // Builds a server-side Player whose ZNetView ZDO becomes the avatar.
                var go = new GameObject("Player"); go.AddComponent<ZNetView>();
                var avatar = go.AddComponent<Player>();
                // RefPos ties the client to that avatar's ZDO, so the server can apply the
                // client's poll modes to it.
                var pos = new ZPackage(); pos.Write(new Vector3(5f, 0f, 0f)); pos.Write(avatar.GetComponent<ZNetView>().GetZDO().m_uid);
                c.Rpc.Invoke("RefPos", pos);
                return avatar;
            }
            Player aliceAvatar = Avatar(alice), bobAvatar = Avatar(bob);
            // The host spawns a boar in front of itself and turns raids off before any poll is
            // sent.
            Run("key F6", "click Boar", "click In front", "click Admin", "click ▶", "click Stop raid");
            Character boar = Character.GetAllCharacters().Single(c => !c.IsPlayer());
            // The first round sets the modes; after 1.2 s, past the 0.5 s poll limit, a second
            // round brings replies that reflect them.
            alice.SendPoll(128); bob.SendPoll(128); Step(1.2f);
            alice.SendPoll(128); bob.SendPoll(128); Step();
            foreach (NexusReply reply in new[] { alice.Last, bob.Last })
            {
                Assert.Equal("Clear", reply.Weather);
                Assert.True(reply.RaidsDisabled);
                // Only the admin's avatar is listed as a ghost; Bob sent the same modes but is not
                // an admin.
                Assert.Equal(new[] { aliceAvatar.GetComponent<ZNetView>().GetZDO().m_uid }, reply.Ghosts);
            }
            Assert.True(aliceAvatar.InGhostMode());
            Assert.False(BaseAI.IsEnemy(boar, aliceAvatar));
            Assert.True(BaseAI.IsEnemy(boar, bobAvatar)); // a non-admin's modes count as none
            Step(0.6f); alice.SendPoll(0); Step(); // at most one poll per 0.5 s is answered
            Assert.Empty(alice.Last.Ghosts);
            Assert.True(BaseAI.IsEnemy(boar, aliceAvatar));
        }

        [Fact]
        public void AMovedPlayerGetsTheReturnPromptReturnsOnceOrDismisses()
        {
            StartEnglish("--admin", "Alice");
            TestClient alice = Join("Alice", 111, new Vector3(20f, 0f, 20f)), bob = Join("Bob", 222, new Vector3(-20f, 0f, 5f));
            alice.SendPoll(); Step();
            // The host's own player is the target, so the return prompt shows on the host's
            // screen.
            long hostUid = Host.Player.GetPlayerID();
            // Alice stands at (20, 0, 20), and the teleported host lands at (20, 1.5, 20).
            alice.Send(TestClient.TeleportPlayerHere, p => p.Write(hostUid)); Step();
            Assert.True(alice.Last.Ok, alice.Last.Message);
            Assert.Contains("player Host at (20.0, 1.5, 20.0)", Run("world"));
            string screen = Run("screen");
            Assert.Contains("** You were teleported by Host.", screen);
            Assert.Contains("An admin saved your previous position\n[×]\n[Return to previous position]", screen);
            Run("click Return to previous position");
            // Returning restores the host's earlier position (0, 1, 0); a second click then finds
            // no button because a return is usable once.
            Assert.Contains("player Host at (0.0, 1.0, 0.0)", Run("world"));
            Assert.Contains("No button", Run("click Return to previous position"));
            // Waiting 0.3 s clears the 0.25 s action rate limit before Alice sends again.
            Run("wait 0.3");
            alice.Send(TestClient.TeleportPlayerHere, p => p.Write(hostUid)); Step();
            Assert.Contains("Return to previous position", Run("screen"));
            // × dismisses the prompt without moving the player, who stays at (20, 1.5, 20).
            Assert.DoesNotContain("Return to previous position", Run("click ×", "screen"));
            Assert.Contains("at (20.0, 1.5, 20.0)", Run("world"));

            // A client without admin rights returns through the server, once.
            Run("wait 0.3");
            alice.Send(TestClient.TeleportPlayerHere, p => p.Write(bob.Uid)); Step();
            // The first three reads pass over the marker, command byte and uid, leaving the
            // destination vector.
            ZPackage target = bob.Targets.Single(); target.ReadInt(); target.ReadByte(); target.ReadLong();
            Assert.Equal(new Vector3(20f, 1.5f, 20f), target.ReadVector3());
            // PlayerReturn needs no payload; the reply is ok without admin rights, and Extra holds
            // the saved point (-20, 1, 5) derived from the join position (-20, 0, 5).
            bob.Send(TestClient.PlayerReturn); Step();
            Assert.True(bob.Last.Ok && !bob.Last.Granted);
            Assert.Equal(new Vector3(-20f, 1f, 5f), bob.Last.Extra.ReadVector3());
            Run("wait 0.3");
            bob.Send(TestClient.PlayerReturn); Step();
            // A second return gets this message because the saved point is consumed by the first.
            Assert.Equal("No saved return point", bob.Last.Message);
        }

        [Fact]
        public void KillNearbyOnAClientOwnedCreatureGoesToItsOwner()
        {
            StartEnglish();
            TestClient bob = Join("Bob", 222, new Vector3(6f, 0f, 0f));
            Run("key F6", "click Boar", "click In front");
            ZDO boar = Character.GetAllCharacters().Single(c => !c.IsPlayer()).GetComponent<ZNetView>().GetZDO();
            // With ownership moved to Bob's uid, the cleanup for this boar is sent to Bob's
            // client.
            boar.SetOwner(bob.Uid);
            string screen = Run("click Admin", "click Inventory", "click Kill nearby creatures", "wait 0.3", "screen");
            // One creature is sent for cleanup, and one character, the host's player, is excluded.
            Assert.Contains("Creature cleanup sent: 1. Excluded: 1", screen); // the host's own player is excluded
            ZPackage order = bob.Cleanups.Single();
            // The cleanup order reads as 185, the centre (here the host's position at the origin),
            // a float, two bools, a count and that many ZDOIDs.
            Assert.Equal(185, order.ReadInt()); Assert.Equal(Vector3.zero, order.ReadVector3());
            order.ReadSingle(); order.ReadBool(); order.ReadBool();
            Assert.Equal(1, order.ReadInt()); Assert.Equal(boar.m_uid, order.ReadZDOID());
            // The host only sends the order, so the boar remains in the host's world until its
            // owner removes it.
            Assert.Contains("creature Boar", Run("world")); // only its owner removes it
        }

        [Fact]
        public void TimedBansExpireAndOnlyExpiredOnesAreLifted()
        {
            string config = Path.Combine(Folder, "BepInEx", "config");
            Directory.CreateDirectory(config);
            // Before start-up, the config holds two timed entries: one expiring at the small value
            // 1 and one at a far larger value.
            File.WriteAllText(Path.Combine(config, "com.selnovan.valheimspawner.cfg"),
                "[General]\nDisplayLanguage = English\n[ServerModeration.000000005EED5EED]\nTimedBans = v1;T2xk,1;TGF0ZXI=,99999999999\n");
            // Each --ban name becomes a permanent ban, alongside the two timed entries.
            Start("--ban", "Old", "--ban", "Later", "--ban", "Forever");
            // After 6 s the expired entry is gone from both the ban list and the rewritten
            // TimedBans value, while the later entry and the permanent bans stay.
            string world = Run("wait 6", "world");
            Assert.DoesNotContain("banned Old", world);
            Assert.Contains("banned Later\nbanned Forever", world);
            Assert.Contains("TimedBans = v1;TGF0ZXI=,99999999999\n", File.ReadAllText(Path.Combine(config, "com.selnovan.valheimspawner.cfg")));
        }
    }

    /// <summary>
    /// Plays the server's part for the in-process example started as a client (--connect): it
    /// listens on 127.0.0.1 over the example's TCP socket, answers the handshake and polls, and
    /// replies to other requests only when the test says so.
    /// </summary>
    public sealed class TestServer
    {
        /// <summary>
        /// Port 0 lets the OS choose a free port; Port reads the chosen one from LocalEndpoint
        /// after Start.
        /// </summary>
        public readonly System.Net.Sockets.TcpListener Listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        public ZRpc Rpc;
        /// <summary>
        /// Sets both granted and ok in each poll reply and can be changed between polls.
        /// </summary>
        public bool Grant = true;
        public int Polls;
        /// <summary>
        /// Each non-poll request keeps its package positioned after the kind, so the test reads its
        /// payload next.
        /// </summary>
        public readonly List<(int id, int kind, ZPackage payload)> Requests = new List<(int, int, ZPackage)>();
        public int Port => ((System.Net.IPEndPoint)Listener.LocalEndpoint).Port;

        public TestServer() { Listener.Start(); }

        /// <summary>
        /// AcceptTcpClient blocks until the example connects, so call this only after starting it
        /// with --connect; a second call replaces Rpc for a reconnect.
        /// </summary>
        public void Accept()
        {
            Rpc = new ZRpc(new ZTcpSocket(Listener.AcceptTcpClient(), "Server"));
            Rpc.Register<ZPackage>("PeerInfo", (r, p) =>
            {
                var info = new ZPackage();
                // The reply gives uid 999, name, character ZDOID and position, then a long, a
                // string and a double.
                info.Write(999L); info.Write("Server"); info.Write(new ZDOID(999L, 1u)); info.Write(Vector3.zero);
                info.Write(0x5EED5EEDL); info.Write("Midgard"); info.Write(100.0);
                r.Invoke("PeerInfo", info);
            });
            Rpc.Register<ZPackage>("SN_Nexus_Request185", (r, p) =>
            {
                // The first int is the 185 marker and is discarded.
                p.ReadInt(); int id = p.ReadInt(), kind = p.ReadInt();
                // Polls are counted and answered at once under the current Grant; any other kind
                // waits in Requests for the test to call Reply.
                if (kind == 0) { Polls++; Reply(id, 0, Grant, Grant, ""); } else Requests.Add((id, kind, p));
            });
        }

        public void Reply(int id, int kind, bool granted, bool ok, string message, Action<ZPackage> extra = null)
        {
            var p = new ZPackage();
            // Writes the fields in the order NexusReply.Read expects, then zero-count ghost and
            // frozen lists, an empty weather string and raids false, followed by any extra
            // payload.
            p.Write(185); p.Write(id); p.Write(kind); p.Write(granted); p.Write(ok); p.Write(message);
            p.Write(0); p.Write(0); p.Write(""); p.Write(false); extra?.Invoke(p);
            Rpc.Invoke("SN_Nexus_Reply185", p);
        }

        /// <summary>
        /// Sends an arbitrary command package by name, for example the Target and Cleanup commands
        /// the client must obey.
        /// </summary>
        public void Send(string name, Action<ZPackage> write) { var p = new ZPackage(); write(p); Rpc.Invoke(name, p); }
    }

    public class ClientTests : HostTest
    {
        private readonly TestServer _server = new TestServer();

        /// <summary>Runs frames (real time passes for the TCP socket) until the condition holds.</summary>
        private void Until(Func<bool> condition)
        {
            // Tries up to 400 times, sleeping 5 ms each, so real time passes for the TCP socket;
            // if the condition is still false at the end, the assert fails.
            for (int i = 0; i < 400 && !condition(); i++) { Host.Frames(1); _server.Rpc?.Update(); System.Threading.Thread.Sleep(5); }
            Assert.True(condition());
        }

        [Fact]
        public void ClientFollowsTheServersAnswersAndCommands()
        {
            // The example starts as a client connecting to the listener's port; Accept must follow
            // so the server side answers PeerInfo.
            StartEnglish("--name", "Alice", "--connect", _server.Port.ToString());
            _server.Accept(); _server.Grant = false;
            // More than one poll means the client has received at least one denied reply before
            // the HUD is checked.
            Until(() => _server.Polls > 1);
            Assert.Contains("peer Server uid 999", Run("world"));
            Assert.Contains("Administrator rights are required.", Run("key F6", "screen"));
            _server.Grant = true;
            // Two more polls after access is granted make sure a granted reply has reached the
            // client.
            int polls = _server.Polls; Until(() => _server.Polls > polls + 1);
            Assert.Contains("Waiting for server…", Run("key F6", "click Admin", "click 12:00", "click Set time", "screen"));
            Until(() => _server.Requests.Count == 1);
            var (id, kind, payload) = _server.Requests[0];
            // Kind 2 is Time, and its payload is the 12 and 0 chosen by the "12:00" button.
            Assert.Equal((2, 12, 0), (kind, payload.ReadInt(), payload.ReadInt()));
            // The reply is granted but not ok, and the HUD shows its message.
            _server.Reply(id, kind, true, false, "Wait for the current sleep/time skip to finish");
            Until(() => Run("wait 0.3", "screen").Contains("Wait for the current sleep/time skip to finish"));
            // The legacy tools window shows only the wait message while a request is pending.
            Run("click Tools", "click Legacy tools window", "click Kits", "type ValheimSpawner.KitName Starter", "click New Kit", "click Apply Kit");
            Until(() => _server.Requests.Count == 2);
            Assert.Contains("Waiting for the server. Escape closes the window.", Run("screen"));
            Until(() => Run("screen").Contains("Server request timed out; no automatic retry.")); // after 6 s
            Run("click Back");

            // Commands from the server: teleport (with the return prompt), freeze, kill an owned creature.
            _server.Send("SN_Nexus_Target185", p => { p.Write(185); p.Write((byte)1); p.Write(ZNet.GetUID()); p.Write(new Vector3(50f, 1.5f, 50f)); p.Write("Bob"); });
            Until(() => Host.Player.transform.position.x == 50f);
            Assert.Contains("An admin saved your previous position\n[×]\n[Return to previous position]\n** You were teleported by Bob.", Run("key Escape", "screen"));
            // Command byte 2 freezes; jump, dodge and move attempts then leave the player at (50,
            // 1.5, 50).
            _server.Send("SN_Nexus_Target185", p => { p.Write(185); p.Write((byte)2); p.Write(ZNet.GetUID()); p.Write(Vector3.zero); p.Write("Bob"); });
            Until(() => MessageHud.instance.GetCenterMessage() == "You were frozen by Bob.");
            Host.Player.Jump(); Host.Player.StartDodge(Vector3.forward); Host.Player.SetMoveDir(Vector3.forward); Run("wait 0.5");
            Assert.Contains("player Alice at (50.0, 1.5, 50.0)", Run("world"));
            var boar = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), new Vector3(55f, 0f, 50f), Quaternion.identity);
            _server.Send("SN_Nexus_CleanupOwner185", p =>
            {
                // The centre is (50, 0, 50) with a 30 m radius and the boar 5 m away; listing its
                // ZDOID makes the client, as owner, kill it.
                p.Write(185); p.Write(new Vector3(50f, 0f, 50f)); p.Write(30f); p.Write(false); p.Write(false);
                p.Write(1); p.Write(boar.GetComponent<ZNetView>().GetZDO().m_uid);
            });
            Until(() => boar.GetComponent<Character>().IsDead());
            // A denied poll reply that comes first leaves the pending return in place.
            _server.Grant = false;
            Run("click Return to previous position");
            Until(() => _server.Requests.Count == 3);
            int before = _server.Polls; Until(() => _server.Polls > before); Run("wait 0.1");
            // Kind 22 is PlayerReturn; the extra vector is the destination the client must move to
            // despite the earlier denied poll.
            _server.Reply(_server.Requests[2].id, 22, false, true, "", p => p.Write(new Vector3(-20f, 1f, 5f)));
            Until(() => Host.Player.transform.position.x == -20f);
            _server.Grant = true; before = _server.Polls; Until(() => _server.Polls > before + 1);

            // A reconnect drops access until the new connection's poll is granted.
            // The open HUD closes when access goes with the connection.
            Assert.Contains("NEXUS ADMIN TOOLS", Run("key F6", "screen"));
            // Closing the server's socket drops the client's server peer, and the HUD closes with
            // it.
            _server.Rpc.GetSocket().Close();
            Until(() => Host.Network.GetServerPeer() == null);
            Assert.DoesNotContain("NEXUS ADMIN TOOLS", Run("screen"));
            // Reconnects over a new TCP socket; the fresh connection starts without access until a
            // poll is granted.
            Host.Network.AddPeer(new ZRpc(ZTcpSocket.Connect(_server.Port, "Alice")));
            _server.Accept(); _server.Grant = false;
            Until(() => _server.Polls > 0);
            Assert.Contains("Administrator rights are required.", Run("key F6", "screen"));
            _server.Listener.Stop();
        }
    }
}
