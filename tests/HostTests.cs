/*
 * Runs the program as one whole: the host, the owner and command accounts, and every plug-in. It
 * checks the startup state, the markup that wraps replies, and how messages queued by type are
 * merged or kept apart. It checks chat message hooks, where a hook can rewrite the text for the
 * hooks after it or stop the message. SendBan throws a different exception depending on whether
 * the owner account is signed on, in the room and owning it.
 */
using System.Collections.Generic;
using System.Linq;
using LighthouseShared;
using Xunit;

namespace Lighthouse.Tests
{
    /// <summary>
    /// The program as one whole: its host, both clients and the plug-ins against the stand-in.
    /// </summary>
    public class HostTests
    {
        [Fact]
        public void StartsWithBothAccountsInTheRoomAndEveryPlugin()
        {
            using (var bot = new Bot().Start())
            {
                // Ownership arrives asynchronously, so it is polled before the transcript is
                // checked.
                Wait.For(() => bot.Host.ChatInfoOwner.OwnershipAquired, "ownership");
                Assert.True(Bot.Transcript.Has("[" + bot.Room + "] " + bot.Owner + " joins (owner)"));
                Assert.Equal(bot.Owner, bot.Host.ChatInfoCCOM.Owner);
                var commands = bot.Host.CCOMPlugin.List_Commands.Select(c => c.Plugin.Name).Distinct();
                // The names of the plug-ins that registered commands, sorted so their order does
                // not matter.
                Assert.Equal(new[] { "SimpleAutoban", "SimpleCCOM", "TestPlugin", "Voteban" }, commands.OrderBy(n => n));
                var tabs = bot.Host.Window.Tabs.Cast<System.Windows.Forms.TabPage>().Select(t => t.Text);
                Assert.Equal(new[] { "Autoban", "Bans", "CCOMs", "Console", "Immunes", "Ops", "Test" }, tabs.OrderBy(t => t));
            }
            // Read after the bot is disposed: the parser's settings file next to the host assembly
            // is expected to exist and to start with a settings element.
            string folder = System.IO.Path.GetDirectoryName(typeof(Host).Assembly.Location);
            Assert.StartsWith("<settings>", System.IO.File.ReadAllText(System.IO.Path.Combine(folder, "Uccom3ishParser.settings")));
        }

        [Fact]
        public void AnOpsCommandIsAnsweredInTheRoom()
        {
            using (var bot = new Bot().Start())
            {
                bot.Op("opuser", false);

                bot.Say("opuser", "help");

                // The exact markup and title that prefix a reply in the room.
                bot.Hears("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse YCOP Edition » Command List » help, info");
            }
        }

        [Fact]
        public void MessagesOfOneTypeMergeWhileSingleOnesDoNot()
        {
            // Not started yet: these messages are queued, and they are only seen once Start runs.
            using (var bot = new Bot())
            {
                bot.Host.SendChatMessageByType("Merged", "one");
                bot.Host.SendChatMessageByType("Merged", new[] { "two", "three" });
                // The third argument true keeps each message separate instead of merging it with
                // others of its type.
                bot.Host.SendChatMessageByType("Alone", "four", true);
                bot.Host.SendChatMessageByType("Alone", "five", true);
                bot.Start();

                // The three queued Merged texts arrive as one line joined by ", ".
                bot.Hears("Merged » one, two, three");
                bot.Hears("Alone » four");
                bot.Hears("Alone » five");
            }
        }

        [Fact]
        public void HooksRewriteAndStopMessages()
        {
            using (var bot = new Bot())
            {
                var seen = new List<string>();
                bot.Host.RegisterChatMessageHook(null, (IChatInfo chat, ref string name, ref string text) =>
                {
                    // Returning true stops the message, so "hush" never reaches the next hook or
                    // the parser, while "please" moves on rewritten as "help".
                    if (text == "please") text = "help";
                    return text == "hush";
                });
                bot.Host.RegisterChatMessageHook(null, (IChatInfo chat, ref string name, ref string text) =>
                {
                    lock (seen) seen.Add(text);
                    return false;
                });
                bot.Start();
                bot.Op("opuser", false);

                bot.Say("opuser", "hush");
                bot.Say("opuser", "please");

                bot.Hears("Command List");
                // The second hook saw only "help": the stopped message never reached it, and the
                // other arrived already rewritten.
                lock (seen)
                    Assert.Equal(new[] { "help" }, seen);
            }
        }

        [Fact]
        public void SendBanRefusesUnlessTheOwnerAccountOwnsTheRoom()
        {
            using (var banned = new Bot())
            {
                // The owner account is banned from the room before start, so it signs on but never
                // gets in, and SendBan throws OwnerNotInChatException.
                banned.ChatRoom.Banned.Add(banned.Owner);
                banned.Host.Start();
                Wait.For(() => banned.Host.ClientOwner.SignedOn, "the owner signed on");
                Assert.Throws<OwnerNotInChatException>(() => banned.Host.SendBan("someone"));
            }

            var late = new Bot();
            // "someone" is already in the room before the bot starts, so the owner account never
            // takes ownership of the room.
            late.Server.Join(late.ChatRoom, "someone", null);
            using (late.Start())
            {
                Assert.Throws<OwnershipNotAcquiredException>(() => late.Host.SendBan("someone"));
            }
            // After disposal the clients are no longer signed on, which gives the third exception.
            Assert.Throws<ClientNotSignedOnException>(() => late.Host.SendBan("someone"));
        }
    }
}
