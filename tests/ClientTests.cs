/*
 * Runs the Oscar5Plugin chat client against a ChatServer.Server on loopback and checks sign-on,
 * room joins, ownership, messages with their cookies, and owner-only bans and kicks. The nested
 * Client wraps one Plugin. Its event handlers record each room event as a short text line in Seen,
 * under a lock because the handlers run off the test thread. Tests then poll those lines through
 * Wait.For. Loaded builds a bare plugin for tests that attach their own handlers, and Start builds
 * a server that writes what it prints to a Transcript.
 */
using System.Collections.Generic;
using System.Linq;
using ChatServer;
using LighthouseShared;
using Oscar5Plugin;
using Xunit;

namespace Lighthouse.Tests
{
    /// <summary>
    /// The chat client against the stand-in server on loopback.
    /// </summary>
    public class ClientTests
    {
        /// <summary>
        /// One member of a room. Its constructor returns only after an owner line has been
        /// recorded, so a test holding a Client can rely on the join having happened and the owner
        /// being known.
        /// </summary>
        class Client
        {
            public Plugin Plugin = new Plugin();
            /// <summary>
            /// Set from OnChatJoin; it stays null until that event arrives.
            /// </summary>
            public IChatInfo Chat;
            public List<string> Seen = new List<string>();

            public Client(Server server, string screenname, string room)
            {
                Plugin.Load(null, Wait.Settings(server.AuthPort));
                Plugin.OnStatusUpdate += (sender, status) => { };
                // The room is joined from OnSignedOn, so ChatJoin is called only after the plugin
                // reports that sign-on has finished.
                Plugin.OnSignedOn += sender => sender.ChatJoin(room, 4);
                Plugin.OnChatJoin += (sender, chat) => Chat = chat;
                // Each line starts with a keyword so that Has can match it by prefix; firstone
                // sending "hi" with cookie 7 is recorded as "message firstone 7 hi".
                Plugin.OnChatMessage += (sender, chat, name, cookie, text) => Add("message " + name + " " + cookie + " " + text);
                Plugin.OnChatUserJoin += (sender, chat, name) => Add("join " + name);
                Plugin.OnChatUserLeave += (sender, chat, name) => Add("leave " + name);
                Plugin.OnChatOwnerDetect += (sender, chat, name) => Add("owner " + name);
                Plugin.OnChatBan += (sender, chat, name) => Add("ban " + name);
                Plugin.OnChatBanFailed += (sender, chat, name) => Add("banfailed " + name);
                Plugin.OnChatKick += (sender, chat, name) => Add("kick " + name);
                // SignOn comes after every handler is attached, so no early event goes unrecorded.
                Plugin.SignOn(screenname, "any password");
                // Fails the test if no owner line is recorded within Wait.For's default 20
                // seconds.
                Wait.For(() => Has("owner "), screenname + " in the room");
            }

            void Add(string line) { lock (Seen) Seen.Add(line); }

            /// <summary>
            /// Prefix match: Has("owner ") is true for an owner line naming anyone.
            /// </summary>
            public bool Has(string line) { lock (Seen) return Seen.Exists(s => s.StartsWith(line)); }
        }

        /// <summary>
        /// A plugin that is loaded but not signed on, for tests that need their own handlers before
        /// calling SignOn.
        /// </summary>
        static Plugin Loaded(Server server)
        {
            var plugin = new Plugin();
            plugin.Load(null, Wait.Settings(server.AuthPort));
            plugin.OnStatusUpdate += (sender, status) => { };
            return plugin;
        }

        static Server Start(Transcript transcript)
        {
            // Both port arguments are 0, and clients read server.AuthPort after Start instead of
            // assuming a port number.
            var server = new Server(0, 0, transcript);
            server.Start();
            return server;
        }

        [Fact]
        public void TwoClientsJoinOneRoomAndTheFirstOwnsIt()
        {
            var server = Start(new Transcript());
            // Signs on as "First One", but the asserts below expect "firstone", so the space and
            // capitals are dropped from the stored name.
            var first = new Client(server, "First One", "lobby");
            var second = new Client(server, "secondone", "lobby");

            Assert.True(first.Plugin.SignedOn);
            Assert.Equal("lobby", second.Chat.DisplayName);
            Assert.Equal("firstone", second.Chat.Owner);
            Assert.True(first.Chat.OwnershipAquired);
            Assert.False(second.Chat.OwnershipAquired);
            // Polled, because the second client's join reaches the first client asynchronously.
            Wait.For(() => first.Has("join secondone"), "the first to see the second join");
        }

        [Fact]
        public void AScreenNamesPasswordIsItsFirstOneAndAnotherIsRefused()
        {
            var server = Start(new Transcript());
            new Client(server, "firstone", "lobby");
            // This plugin signs on as "First One", the same name as the "firstone" already signed
            // on, but with a different password; the test expects error 5 through OnSignOnError
            // and no sign-on.
            Plugin again = Loaded(server);
            int code = 0;
            again.OnSignOnError += (sender, error, description) => code = error;

            again.SignOn("First One", "another password");

            Wait.For(() => code == 5, "the refusal");
            Assert.False(again.SignedOn);
        }

        [Fact]
        public void TwoRoomsJoinedAtOnceAreBothJoined()
        {
            var server = Start(new Transcript());
            Plugin client = Loaded(server);
            var joined = new List<string>();
            // Both joins are requested back to back, before either is reported, and the test
            // checks that neither is lost.
            client.OnSignedOn += sender => { sender.ChatJoin("first", 4); sender.ChatJoin("second", 4); };
            client.OnChatJoin += (sender, chat) => { lock (joined) joined.Add(chat.DisplayName); };

            client.SignOn("twice", "pw");

            Wait.For(() => { lock (joined) return joined.Count == 2; }, "both rooms");
            Assert.True(client.SignedOn);
            // Sorted, because the two join events can arrive in either order.
            Assert.Equal(new[] { "first", "second" }, joined.OrderBy(n => n));
        }

        [Fact]
        public void AMessageReachesTheOtherAndItsEchoCarriesItsCookie()
        {
            var server = Start(new Transcript());
            var first = new Client(server, "firstone", "lobby");
            var second = new Client(server, "secondone", "lobby");

            // The cookie that ChatMessage returns is expected in both the copy the other client
            // receives and the echo sent back to the sender.
            ulong cookie = first.Plugin.ChatMessage(first.Chat, "hello there");

            Wait.For(() => second.Has("message firstone " + cookie + " hello there"), "the message");
            Wait.For(() => first.Has("message firstone " + cookie + " hello there"), "the echo");
        }

        [Fact]
        public void OnlyTheOwnerBansAndKicks()
        {
            var transcript = new Transcript();
            var server = Start(transcript);
            var owner = new Client(server, "owner", "lobby");
            var other = new Client(server, "other", "lobby");
            var third = new Client(server, "third", "lobby");

            // other is not the room owner, so its ban is expected to come back through
            // OnChatBanFailed.
            other.Plugin.ChatBan(other.Chat, "third");
            Wait.For(() => other.Has("banfailed third"), "the refused ban");

            owner.Plugin.ChatKick(owner.Chat, "third");
            // The owner is told of the kick, while the other members see it as an ordinary leave.
            Wait.For(() => owner.Has("kick third") && other.Has("leave third"), "the kick");

            owner.Plugin.ChatBan(owner.Chat, "other");
            Wait.For(() => owner.Has("ban other") && owner.Has("leave other"), "the ban");
            // The server's own transcript also has to show the banned user leaving lobby.
            Assert.True(transcript.Has("[lobby] other leaves"));
        }
    }
}
