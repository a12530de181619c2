using System.Windows.Forms;

namespace LighthouseShared
{
	/// <summary>
	/// A plug-in's page in the host's window: the host shows it as a tab named PanelName and calls
	/// UpdateUI when the tab is shown.
	/// </summary>
	public class LHPanel : UserControl
	{
		public string PanelName;

		public virtual void UpdateUI()
		{
		}
	}
}
