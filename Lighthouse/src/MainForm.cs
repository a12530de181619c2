/*
 * Shows each plug-in panel as a tab whose Tag holds the panel. Removal finds the page by that
 * reference, and selection calls the panel's UpdateUI. UpdateUI runs when the window first shows
 * and whenever the selected tab changes.
 */
using System;
using System.Windows.Forms;
using LighthouseShared;

namespace Lighthouse
{
    /// <summary>
    /// The main window: one tab for each plug-in panel, named by its PanelName.
    /// </summary>
    public class MainForm : Form
    {
        private TabControl m_Tabs;

        public MainForm()
        {
            m_Tabs = new TabControl();
            m_Tabs.Dock = DockStyle.Fill;
            m_Tabs.SelectedIndexChanged += (sender, e) => UpdateSelected();
            Controls.Add(m_Tabs);
            ClientSize = new System.Drawing.Size(440, 320);
            Text = "Lighthouse";
            Shown += (sender, e) => UpdateSelected();
        }

        public TabControl.TabPageCollection Tabs
        {
            get { return m_Tabs.TabPages; }
        }

        public void AddPanel(LHPanel panel)
        {
            TabPage page = new TabPage(panel.PanelName);
            page.Tag = panel;
            panel.Dock = DockStyle.Fill;
            page.Controls.Add(panel);
            m_Tabs.TabPages.Add(page);
        }

        public void RemovePanel(LHPanel panel)
        {
            foreach (TabPage page in m_Tabs.TabPages)
                if (page.Tag == panel)
                {
                    m_Tabs.TabPages.Remove(page);
                    // Returning at once ends the loop right after the collection changes. A panel
                    // with no page is ignored.
                    return;
                }
        }

        private void UpdateSelected()
        {
            // Every page added by AddPanel has an LHPanel Tag; a page added another way through
            // Tabs needs one too, or this cast throws.
            if (m_Tabs.SelectedTab != null)
                ((LHPanel)m_Tabs.SelectedTab.Tag).UpdateUI();
        }
    }
}
