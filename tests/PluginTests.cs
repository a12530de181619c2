/*
 * Checks SimpleAutoban and TestPlugin through what happens in the room: wordbans, exact and
 * partial autobans, autokicks, bans of users who speak without having joined, the pause command,
 * and TestPlugin's rewrite of a message before the parser sees it. Options finds the Autoban panel
 * as a tab's Tag, the same way the panel tests do.
 */
using System.Linq;
using SimpleAutoban;
using Xunit;

namespace Lighthouse.Tests
{
    /// <summary>
    /// What SimpleAutoban and TestPlugin do, from the room.
    /// </summary>
    public class PluginTests
    {
        static PanelAutoban Options(Bot bot)
        {
            return bot.Host.Window.Tabs.Cast<System.Windows.Forms.TabPage>().Select(t => t.Tag).OfType<PanelAutoban>().Single();
        }

        [Fact]
        public void AWordbanBansTheSender()
        {
            using (var bot = new Bot().Start())
            {
                bot.Op("opuser", true);
                bot.Join("frank");
                // The panel's checkbox is set directly to switch wordbans on for this test.
                Options(bot).checkEnableWordban.Checked = true;

                bot.Say("opuser", "xaw badword");
                bot.Hears("Add Wordban » badword");
                // The match ignores markup and case, since "<b>Bad</b>WORD" still hits "badword".
                bot.Say("frank", "what a <b>Bad</b>WORD");
                bot.Prints(bot.Owner + " bans frank");
                bot.Hears("[ Ban » frank");
                bot.Say("opuser", "xunaw badword");
                bot.Hears("Remove Wordban » badword");
            }
        }

        [Fact]
        public void AutobansAndAutokicksActOnJoin()
        {
            using (var bot = new Bot().Start())
            {
                bot.Op("opuser", true);

                // Adds two entries, separated by a comma; "*spam" is a partial pattern that later
                // catches "myspammer".
                bot.Say("opuser", "xab gina, *spam");
                bot.Hears("Add Autoban » *spam");
                bot.Server.Join(bot.ChatRoom, "gina", null);
                bot.Prints(bot.Owner + " bans gina");
                bot.Server.Join(bot.ChatRoom, "myspammer", null);
                bot.Prints(bot.Owner + " bans myspammer");
                bot.Say("opuser", "xak hank");
                bot.Hears("Add Autokick » hank");
                bot.Server.Join(bot.ChatRoom, "hank", null);
                bot.Prints(bot.Owner + " kicks hank");

                bot.Say("opuser", "xunab gina");
                bot.Hears("Remove Autoban » gina");
                bot.Say("opuser", "xunab *spam");
                bot.Hears("Remove Partial Autoban » *spam");
                bot.Say("opuser", "xunak hank");
                bot.Hears("Remove Autokick » hank");
                // After the autokick is removed, hank is able to join normally.
                bot.Join("hank");
            }
        }

        [Fact]
        public void GhostsAreBannedAtOnceAndEmptyAutobansRefused()
        {
            using (var bot = new Bot().Start())
            {
                bot.Op("opuser", true);

                // "ghost" speaks without ever having joined, and is banned straight away.
                bot.Say("ghost", "boo");
                bot.Prints(bot.Owner + " bans ghost");
                bot.Hears("[ Ban » ghost");
                bot.Say("opuser", "xab *");
                // "*" alone leaves a pattern with nothing in it, which is refused.
                bot.Hears("Error", "Cannot add autoban of 0 length");
                bot.Say("opuser", "xap 0.5");
                bot.Hears("AutoBan Pause » 0.5 second(s)");
            }
        }

        [Fact]
        public void TestPluginRewritesTheMessageBeforeTheParser()
        {
            using (var bot = new Bot().Start())
            {
                bot.Op("opuser", false);

                // The error names a different command word from the one typed, which shows
                // TestPlugin's hook rewrote the text before the parser read it.
                bot.Say("opuser", "help vagina");

                bot.Hears("Error", "Command \"penis\" does not exist");
            }
        }
    }
}
