/*
 * Runs the whole bot, started by Bot, and checks SimpleCCOM's commands as ops type them in the
 * room. Each test makes an op, has users speak through Say, and checks the bot's replies with
 * Hears and the server's logged actions with Prints. It also reads the parser's record of a user
 * through User. Several commands pair with a lock form, and the tests walk each pair: add, lock,
 * fail to remove while locked, unlock, then remove.
 */
using System.Linq;
using Xunit;

namespace Lighthouse.Tests
{
    /// <summary>
    /// SimpleCCOM's commands, typed in the room by an op.
    /// </summary>
    public class CommandTests
    {
        [Fact]
        public void HelpAndInfoAnswerAnOpWithinTheirPermissions()
        {
            using (var bot = new Bot().Start())
            {
                // With false, the op's permissions are only help and info, as the info reply below
                // shows.
                bot.Op("opuser", false);

                bot.Say("opuser", "help");
                // The list holds only the two commands this op is allowed, not every registered
                // command.
                bot.Hears("Command List » help, info");
                bot.Say("opuser", "help info");
                bot.Hears("» Help » Usage: info [user].");
                bot.Say("opuser", "help xban");
                // xban is a real command, used later, yet help reports it as not existing to an op
                // without permission for it.
                bot.Hears("Error", "Command \"xban\" does not exist");
                bot.Say("opuser", "info");
                bot.Hears("Info » opuser » Here, Op (by *Internal*), Permissions: help info");
                // Running the command itself gets a permission error instead.
                bot.Say("opuser", "xban someone");
                bot.Hears("Error", "opuser does not have permission to use xban");

                // Joins straight through the server to see how a name with a space and capitals is
                // stored: under the key "mixedcase".
                bot.Server.Join(bot.ChatRoom, "Mixed Case", null);
                Wait.For(() => bot.Host.CCOMPlugin.List_Users.ContainsKey("mixedcase") && bot.User("mixedcase").Here, "Mixed Case seen");
                bot.Server.Leave(bot.ChatRoom, "Mixed Case", null);
                // After leaving, the user's record is still found by User, but Here turns false
                // and the user drops out of List_UsersHere.
                Wait.For(() => !bot.User("mixedcase").Here, "Mixed Case gone");
                Assert.DoesNotContain(bot.User("mixedcase"), bot.Host.CCOMPlugin.List_UsersHere);
            }
        }

        [Fact]
        public void OpsAreAddedLockedAndRemoved()
        {
            using (var bot = new Bot().Start())
            {
                // With true, opuser can run the op, immune and ban commands used here.
                bot.Op("opuser", true);
                bot.Join("carol");

                bot.Say("opuser", "xop carol");
                bot.Hears("Add Op » carol");
                bot.Say("opuser", "lop carol");
                bot.Hears("Add Lock Op » carol");
                bot.Say("opuser", "xunop carol");
                // While carol is lock opped, xunop is refused; the lock has to be taken off with
                // uop first.
                bot.Hears("Cannot Remove Op", "carol is lock oped");
                bot.Say("opuser", "uop carol");
                bot.Hears("Remove Lock Op » carol");
                bot.Say("opuser", "xunop carol");
                bot.Hears("Remove Op » carol");
                Assert.False(bot.User("carol").Op);

                // "zq" never joined the room. Waiting for the reply to the next xop gives this
                // command time to be handled before the assert checks that zq did not become an
                // op.
                bot.Say("opuser", "xop zq");
                bot.Say("opuser", "xop carol");
                bot.Hears("Add Op » carol");
                Assert.False(bot.User("zq").Op);
            }
        }

        [Fact]
        public void ImmunesAreLockedAndSparedByTheClears()
        {
            using (var bot = new Bot().Start())
            {
                bot.Op("opuser", true);
                bot.Join("carol");

                bot.Say("opuser", "ximm carol");
                bot.Hears("Add Immune » carol");
                bot.Say("opuser", "limm carol");
                // The reply is checked for both parts, which may be separated by other text on the
                // line.
                bot.Hears("Add Lock Immune", "carol");
                bot.Say("opuser", "xunimm carol");
                bot.Hears("Cannot Remove Immune", "carol » is lock immuned");
                bot.Say("opuser", "uimm carol");
                bot.Hears("Remove Lock Immune » carol");
                bot.Say("opuser", "xunimm carol");
                bot.Hears("Remove Immune » carol");
                bot.Say("opuser", "ximm carol");
                bot.Hears("Add Immune » carol");
                // opuser, the owner account and the bot's own account are also made immune, so the
                // clears below have only dave, and later erin, to act on.
                foreach (string name in new[] { "opuser", bot.Owner, bot.Name })
                {
                    bot.Say("opuser", "ximm " + name);
                    bot.Hears("Add Immune » " + name);
                }

                bot.Join("dave");
                bot.Say("opuser", "xclear");
                // xclear kicks through the owner account, and xbclear below bans through it.
                bot.Prints(bot.Owner + " kicks dave");
                bot.Join("erin");
                bot.Say("opuser", "xbclear");
                bot.Prints(bot.Owner + " bans erin");
                bot.Hears("[ Ban » erin");

                // carol, still immune but no longer lock immune, was neither kicked nor banned by
                // either clear.
                Assert.False(Bot.Transcript.Has("[" + bot.Room + "] " + bot.Owner + " kicks carol"));
                Assert.False(Bot.Transcript.Has("[" + bot.Room + "] " + bot.Owner + " bans carol"));
                Assert.True(bot.User("carol").Here);
            }
        }

        [Fact]
        public void BansKicksAndLockBansGoThroughTheOwner()
        {
            using (var bot = new Bot().Start())
            {
                bot.Op("opuser", true);
                bot.Join("dave");
                bot.Join("erin");

                bot.Say("opuser", "xban dave");
                bot.Prints(bot.Owner + " bans dave");
                // The ban reply carries a number, #1 for the first ban in this session.
                bot.Hears("[ Ban » dave » #1");
                bot.Say("opuser", "lban dave");
                bot.Hears("Add Lock Ban » dave");
                bot.Say("opuser", "xunban dave");
                // A lock ban blocks xunban until uban removes the lock.
                bot.Hears("Cannot unban", "dave is lock banned");
                bot.Say("opuser", "uban dave");
                bot.Hears("Remove Lock Ban » dave");
                bot.Say("opuser", "xunban dave");
                bot.Prints(bot.Owner + " unbans dave");
                bot.Hears("[ Unban » dave");
                bot.Say("opuser", "xkick erin");
                bot.Prints(bot.Owner + " kicks erin");
                bot.Hears("[ Kick » erin");

                // Exactly one ban of dave reaches the server, so adding the lock ban on an already
                // banned user sends no second ban.
                Assert.Single(Bot.Transcript.Lines(bot.Room + "] " + bot.Owner + " bans dave"));
            }
        }

        [Fact]
        public void PermissionsStatusAndBanPause()
        {
            using (var bot = new Bot().Start())
            {
                bot.Op("opuser", false);
                bot.Mark();
                // Granted through the plug-in's method rather than the room, and the bot still
                // announces the grant.
                bot.CCOM.CCOMSetPermission("opuser", "xsp", true);
                bot.Hears("Set Permissions » opuser » +xsp");
                bot.Say("opuser", "xsp opuser +status +xbp");
                // Several grants in one command are answered together, separated by " , ".
                bot.Hears("Set Permissions » opuser » +status , +xbp");
                bot.Op("op2", false);
                // Every registered command, across all plug-ins, which +all is expected to grant.
                int all = bot.Host.CCOMPlugin.List_Commands.Count;

                bot.Say("opuser", "xsp op2 +all");
                bot.Hears("Set Permissions » All");
                // Distinct is used so the check is that each command appears, compared against the
                // total count.
                Assert.Equal(all, bot.User("op2").Permissions.Distinct().Count());
                bot.Say("opuser", "xsp op2 -xban");
                bot.Hears("Set Permissions » op2 » -xban");
                bot.Say("opuser", "xsp op2 +xban");
                bot.Hears("Set Permissions » op2 » +xban");
                // Granting xban a second time still leaves it among op2's permissions.
                bot.Say("opuser", "xsp op2 +xban");
                bot.Hears("Set Permissions » op2");
                Assert.Contains(bot.User("op2").Permissions, c => c.Command == "xban");
                bot.Say("opuser", "xsp op2 -all");
                bot.Hears("Set Permissions » All");
                Assert.Empty(bot.User("op2").Permissions);

                bot.Say("opuser", "status");
                // Two ops, opuser and op2.
                bot.Hears("Status » Ops 2 (0 locked), Immunes 0 (0 locked), Bans 0 (0 locked),", "Owner: " + bot.Owner);
                bot.Say("opuser", "xbp 0.5");
                // xbp takes seconds, fractions allowed; "half" is not a number, so the callback
                // throws and the bot reports the exception in the room.
                bot.Hears("Ban Pause » 0.5 second(s)");
                bot.Say("opuser", "xbp half");
                bot.Hears("Exception while executing callback for xbp");
            }
        }
    }
}
