/*
 * Lays out three check boxes and two radio buttons for the autoban options, with list-based
 * banning selected at start. The controls are public so the owning plug-in can read and set them.
 */
using System.Windows.Forms;
using LighthouseShared;

namespace SimpleAutoban
{
	/// <summary>
	/// The autoban options that SimpleAB reads as it works: wordbans on or off, whether a bare
	/// "*" autoban is allowed, banning numeric (ICQ) names, and banning everyone or the list.
	/// </summary>
	public class PanelAutoban : LHPanel
	{
		private SimpleAB m_Plugin;
		public System.Windows.Forms.CheckBox checkEnableWordban;
		public System.Windows.Forms.CheckBox checkAllowABStar;
		public System.Windows.Forms.CheckBox checkBanICQ;
		/// <summary>
		/// The two radio buttons share this panel, so checking one clears the other.
		/// </summary>
		public System.Windows.Forms.RadioButton radioBanAll;
		public System.Windows.Forms.RadioButton radioBanList;

		public PanelAutoban(SimpleAB plugin)
		{
			m_Plugin = plugin;
			PanelName = "Autoban";
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.checkEnableWordban = new System.Windows.Forms.CheckBox();
			this.checkAllowABStar = new System.Windows.Forms.CheckBox();
			this.checkBanICQ = new System.Windows.Forms.CheckBox();
			this.radioBanAll = new System.Windows.Forms.RadioButton();
			this.radioBanList = new System.Windows.Forms.RadioButton();
			this.SuspendLayout();
			// 
			// checkEnableWordban
			// 
			this.checkEnableWordban.AutoSize = true;
			this.checkEnableWordban.Location = new System.Drawing.Point(9, 9);
			this.checkEnableWordban.Name = "checkEnableWordban";
			this.checkEnableWordban.Text = "Enable wordbans";
			// 
			// checkAllowABStar
			// 
			this.checkAllowABStar.AutoSize = true;
			this.checkAllowABStar.Location = new System.Drawing.Point(9, 32);
			this.checkAllowABStar.Name = "checkAllowABStar";
			this.checkAllowABStar.Text = "Allow autoban \"*\"";
			// 
			// checkBanICQ
			// 
			this.checkBanICQ.AutoSize = true;
			this.checkBanICQ.Location = new System.Drawing.Point(9, 55);
			this.checkBanICQ.Name = "checkBanICQ";
			this.checkBanICQ.Text = "Ban ICQ numbers";
			// 
			// radioBanAll
			// 
			this.radioBanAll.AutoSize = true;
			this.radioBanAll.Location = new System.Drawing.Point(9, 84);
			this.radioBanAll.Name = "radioBanAll";
			this.radioBanAll.Text = "Ban everyone who joins";
			// 
			// radioBanList
			// 
			this.radioBanList.AutoSize = true;
			this.radioBanList.Checked = true;
			this.radioBanList.Location = new System.Drawing.Point(9, 107);
			this.radioBanList.Name = "radioBanList";
			this.radioBanList.Text = "Ban by the autoban and autokick lists";
			// 
			// PanelAutoban
			// 
			this.Controls.Add(this.checkEnableWordban);
			this.Controls.Add(this.checkAllowABStar);
			this.Controls.Add(this.checkBanICQ);
			this.Controls.Add(this.radioBanAll);
			this.Controls.Add(this.radioBanList);
			this.Name = "PanelAutoban";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
