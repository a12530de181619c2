/*
 * Builds three panels over one SimpleCCOM plugin. The immunes and bans panels empty and refill
 * their list boxes from the plugin's m_Users and m_Bans on each UpdateUI, so they show only what
 * was there at the last call. The console panel swaps Console.Out at construction for a writer
 * that forwards each character and appends it to a StringBuilder. Its UpdateUI copies the whole
 * builder into a read-only text box under the same lock that writer takes.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using LighthouseShared;

namespace Uccom3ishParser
{
	/// <summary>
	/// Lists the immune and lock immune users.
	/// </summary>
	public class PanelImmunes : LHPanel
	{
		private SimpleCCOM m_CCOMPlugin;
		private System.Windows.Forms.Label labelImmunes;
		private System.Windows.Forms.ListBox listBoxImmunes;
		private System.Windows.Forms.Label labelLockImmunes;
		private System.Windows.Forms.ListBox listBoxLockImmunes;

		public PanelImmunes(SimpleCCOM ccomplugin)
		{
			m_CCOMPlugin = ccomplugin;
			PanelName = "Immunes";
			InitializeComponent();
		}

		public override void UpdateUI()
		{
			base.UpdateUI();
			listBoxImmunes.Items.Clear();
			listBoxLockImmunes.Items.Clear();
			// A user with both Immune and LImmune set is added to both lists, and each item
			// carries the user object along with its screen name.
			foreach (var keypair in m_CCOMPlugin.m_Users)
			{
				if (keypair.Value.Immune) listBoxImmunes.Items.Add(new ListItem(keypair.Value.ScreenName, keypair.Value));
				if (keypair.Value.LImmune) listBoxLockImmunes.Items.Add(new ListItem(keypair.Value.ScreenName, keypair.Value));
			}
		}

		private void InitializeComponent()
		{
			this.labelImmunes = new System.Windows.Forms.Label();
			this.listBoxImmunes = new System.Windows.Forms.ListBox();
			this.labelLockImmunes = new System.Windows.Forms.Label();
			this.listBoxLockImmunes = new System.Windows.Forms.ListBox();
			this.SuspendLayout();
			this.labelImmunes.AutoSize = true;
			this.labelImmunes.Location = new System.Drawing.Point(6, 6);
			this.labelImmunes.Text = "Immunes";
			this.listBoxImmunes.Location = new System.Drawing.Point(9, 22);
			this.listBoxImmunes.Size = new System.Drawing.Size(150, 251);
			this.labelLockImmunes.AutoSize = true;
			this.labelLockImmunes.Location = new System.Drawing.Point(168, 6);
			this.labelLockImmunes.Text = "Lock Immunes";
			this.listBoxLockImmunes.Location = new System.Drawing.Point(171, 22);
			this.listBoxLockImmunes.Size = new System.Drawing.Size(150, 251);
			this.Controls.Add(this.labelImmunes);
			this.Controls.Add(this.listBoxImmunes);
			this.Controls.Add(this.labelLockImmunes);
			this.Controls.Add(this.listBoxLockImmunes);
			this.Name = "PanelImmunes";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}

	/// <summary>
	/// Lists the banned users.
	/// </summary>
	public class PanelBansMisc : LHPanel
	{
		private SimpleCCOM m_CCOMPlugin;
		private System.Windows.Forms.Label labelBans;
		private System.Windows.Forms.ListBox listBoxBans;

		public PanelBansMisc(SimpleCCOM ccomplugin)
		{
			m_CCOMPlugin = ccomplugin;
			PanelName = "Bans";
			InitializeComponent();
		}

		public override void UpdateUI()
		{
			base.UpdateUI();
			listBoxBans.Items.Clear();
			foreach (IUserInfo user in m_CCOMPlugin.m_Bans)
				listBoxBans.Items.Add(new ListItem(user.ScreenName, user));
		}

		private void InitializeComponent()
		{
			this.labelBans = new System.Windows.Forms.Label();
			this.listBoxBans = new System.Windows.Forms.ListBox();
			this.SuspendLayout();
			this.labelBans.AutoSize = true;
			this.labelBans.Location = new System.Drawing.Point(6, 6);
			this.labelBans.Text = "Bans";
			this.listBoxBans.Location = new System.Drawing.Point(9, 22);
			this.listBoxBans.Size = new System.Drawing.Size(150, 251);
			this.Controls.Add(this.labelBans);
			this.Controls.Add(this.listBoxBans);
			this.Name = "PanelBansMisc";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}

	/// <summary>
	/// Shows what the program writes to its console, which still gets every line too.
	/// </summary>
	public class PanelConsole : LHPanel
	{
		private SimpleCCOM m_CCOMPlugin;
		private System.Windows.Forms.TextBox textConsole;
		private StringBuilder m_Text = new StringBuilder();

		public PanelConsole(SimpleCCOM ccomplugin)
		{
			m_CCOMPlugin = ccomplugin;
			PanelName = "Console";
			InitializeComponent();
			// Wraps whatever Console.Out is at this moment, so a second console panel would wrap
			// the first one's writer and both builders would get the text.
			Console.SetOut(new ConsoleCopy(Console.Out, m_Text));
		}

		public override void UpdateUI()
		{
			base.UpdateUI();
			lock (m_Text)
				textConsole.Text = m_Text.ToString();
		}

		private void InitializeComponent()
		{
			this.textConsole = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			this.textConsole.Multiline = true;
			this.textConsole.ReadOnly = true;
			this.textConsole.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.textConsole.Dock = System.Windows.Forms.DockStyle.Fill;
			this.Controls.Add(this.textConsole);
			this.Name = "PanelConsole";
			this.ResumeLayout(false);
		}

		/// <summary>
		/// Passes each character on to the console and keeps a copy for the panel.
		/// </summary>
		private class ConsoleCopy : TextWriter
		{
			private TextWriter m_Console;
			private StringBuilder m_Copy;

			public ConsoleCopy(TextWriter console, StringBuilder copy)
			{
				m_Console = console;
				m_Copy = copy;
			}

			public override Encoding Encoding { get { return m_Console.Encoding; } }

			/// <summary>
			/// Only this overload is overridden: TextWriter's other Write methods break strings and
			/// arrays down into calls to Write(char), so every write arrives here one character at
			/// a time.
			/// </summary>
			public override void Write(char value)
			{
				m_Console.Write(value);
				lock (m_Copy)
					m_Copy.Append(value);
			}
		}
	}
}
