/*
 * Shows one label with the plug-in's name and version under a tab named Test, and keeps the host
 * and plug-in passed in as fields.
 */
using System.Windows.Forms;
using LighthouseShared;

namespace TestPlugin
{
    /// <summary>
    /// The test plug-in's page: it only names the plug-in.
    /// </summary>
    public class PanelTest : LHPanel
    {
        private IPluginHost m_Host;
        private LighthouseShared.IPlugin m_Plugin;
        private Label labelName;

        public PanelTest(IPluginHost host, LighthouseShared.IPlugin plugin)
        {
            m_Host = host;
            m_Plugin = plugin;
            PanelName = "Test";
            labelName = new Label();
            labelName.AutoSize = true;
            labelName.Location = new System.Drawing.Point(9, 9);
            // The text is read once here, so it does not follow later changes to the plug-in's
            // name or version.
            labelName.Text = plugin.Name + " " + plugin.Version;
            Controls.Add(labelName);
        }
    }
}
