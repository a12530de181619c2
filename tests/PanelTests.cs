/*
 * Exercises the Ops and CCOMs panels without showing a form. Panel finds a panel as the Tag of one
 * of the window's tabs, Find looks up a child control by name, and Click raises a button's
 * protected OnClick so its handler runs. One test saves the lists to files with one bot and loads
 * them into a fresh one; the other checks when the commands panel saves an edited word.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Uccom3ishParser;
using Xunit;

namespace Lighthouse.Tests
{
    /// <summary>
    /// The Ops and CCOMs panels' buttons that need no dialog.
    /// </summary>
    public class PanelTests
    {
        static T Panel<T>(Bot bot)
        {
            // Single throws unless exactly one tab carries a tag of this type.
            return bot.Host.Window.Tabs.Cast<TabPage>().Select(t => t.Tag).OfType<T>().Single();
        }

        static PanelOps Ops(Bot bot)
        {
            return Panel<PanelOps>(bot);
        }

        static Control Find(Control panel, string name)
        {
            return panel.Controls.Find(name, true).Single();
        }

        static void Click(Control panel, string button)
        {
            // OnClick is protected on Control, so it is reached through reflection.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Find(panel, button), new object[] { EventArgs.Empty });
        }

        [Fact]
        public void SaveThenLoadAllSettingsRestoresTheListsAndSelectAllPermsGrantsEverything()
        {
            // The files the save writes; they are deleted in finally, even when an assert fails,
            // so that later runs start without them.
            string[] files = { "OpList.txt", "LOpList.txt", "ImmList.txt", "LImmList.txt", "PermsList.txt" };
            try
            {
                using (var bot = new Bot().Start())
                {
                    bot.Op("alpha", false);
                    bot.CCOM.CCOMSetPermission("alpha", "xban", true);
                    bot.CCOM.CCOMAddLockOp("alpha", "*Internal*");
                    bot.Join("beta");
                    bot.CCOM.CCOMAddImmune("beta", "*Internal*");
                    bot.CCOM.CCOMAddLockImmune("beta", "*Internal*");
                    // The handler is called directly; it does not use its sender, so null is
                    // enough.
                    Ops(bot).buttonsave_Click(null, EventArgs.Empty);
                }
                // A fresh bot, so the lists it holds after this point can only have come from the
                // load.
                using (var bot = new Bot().Start())
                {
                    PanelOps panel = Ops(bot);
                    panel.buttonLoad_Click(null, EventArgs.Empty);
                    Assert.True(bot.User("alpha").Op && bot.User("alpha").LOp);
                    Assert.True(bot.User("beta").Immune && bot.User("beta").LImmune);
                    // The xban grant plus the help and info every op has.
                    Assert.Equal(new[] { "help", "info", "xban" }, bot.User("alpha").Permissions.Select(c => c.Command).OrderBy(c => c));

                    ((ListBox)Find(panel, "listBoxOps")).SelectedIndex = 0;
                    // With alpha expected as the first entry in listBoxOps, this grants alpha
                    // every registered command.
                    Click(panel, "buttonSelectAllPerms");
                    Assert.Equal(bot.Host.CCOMPlugin.List_Commands.Count, bot.User("alpha").Permissions.Count);
                }
            }
            finally
            {
                foreach (string file in files)
                    File.Delete(file);
            }
        }

        [Fact]
        public void TheCommandsPanelSavesOnlyASelectedCommand()
        {
            using (var bot = new Bot().Start())
            {
                PanelCCOMs panel = Panel<PanelCCOMs>(bot);
                // Fills the panel's list before any command is selected from it.
                panel.UpdateUI();
                Find(panel, "textCommand").Text = "Aid Me";
                // No command is selected yet, so this save changes nothing.
                Click(panel, "buttonSave");

                ((ListBox)Find(panel, "listCommands")).SelectedIndex = 0;
                Find(panel, "textCommand").Text = "Aid Me";
                Click(panel, "buttonSave");
                // Once a command is selected, "Aid Me" is saved as "aidme", lower-cased and
                // without the space.
                Assert.Equal("aidme", bot.Host.CCOMPlugin.List_Commands[0].Command);
            }
        }
    }
}
