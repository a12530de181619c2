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
    /// The Ops panel's buttons that need no dialog.
    /// </summary>
    public class PanelTests
    {
        static PanelOps Ops(Bot bot)
        {
            return bot.Host.Window.Tabs.Cast<TabPage>().Select(t => t.Tag).OfType<PanelOps>().Single();
        }

        static Control Find(Control panel, string name)
        {
            return panel.Controls.Find(name, false).Single();
        }

        [Fact]
        public void SaveThenLoadAllSettingsRestoresTheListsAndSelectAllPermsGrantsEverything()
        {
            string[] files = { "OpList.txt", "LOpList.txt", "ImmList.txt", "LImmList.txt" };
            try
            {
                using (var bot = new Bot().Start())
                {
                    bot.Op("alpha", false);
                    bot.CCOM.CCOMAddLockOp("alpha", "*Internal*");
                    bot.Join("beta");
                    bot.CCOM.CCOMAddImmune("beta", "*Internal*");
                    bot.CCOM.CCOMAddLockImmune("beta", "*Internal*");
                    Ops(bot).buttonsave_Click(null, EventArgs.Empty);
                }
                using (var bot = new Bot().Start())
                {
                    PanelOps panel = Ops(bot);
                    panel.button1_Click(null, EventArgs.Empty);
                    Assert.True(bot.User("alpha").Op && bot.User("alpha").LOp);
                    Assert.True(bot.User("beta").Immune && bot.User("beta").LImmune);

                    ((ListBox)Find(panel, "listBoxOps")).SelectedIndex = 0;
                    typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(Find(panel, "button2"), new object[] { EventArgs.Empty });
                    Assert.Equal(bot.Host.CCOMPlugin.List_Commands.Count, bot.User("alpha").Permissions.Count);
                }
            }
            finally
            {
                foreach (string file in files)
                    File.Delete(file);
            }
        }
    }
}
