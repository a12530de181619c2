/*
 * Windows Forms panels and a dialog that edit one SimpleCCOM instance, which each receives in its
 * constructor and changes directly, so edits take effect at once. PanelOps lists ops and lock ops
 * from the user table and shows the selected op's permissions in a checked list whose ItemCheck
 * events write back to that op. It also saves and loads five text files. PanelCCOMs edits a
 * command's word, help and enabled flag, rejecting blank or clashing words, and FormDefaultPerms
 * edits the default permission list. Every list row is a ListItem whose Tag carries the user or
 * command shown.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.Windows.Forms;
using LighthouseShared;
using SimpleAutoban;

namespace Uccom3ishParser
{
	#region CCOMS Panel
	public class PanelOps : LHPanel
	{
		public ICommandInfo commandinfo;
		/// <summary>
		/// Shared by every handler: the source of users and commands, and the target of the add and
		/// remove calls.
		/// </summary>
		private SimpleCCOM m_CCOMPlugin;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Label labelOps;
		private System.Windows.Forms.ListBox listBoxOps;
		private System.Windows.Forms.ListBox listBoxLockOps;
		private System.Windows.Forms.TextBox textBoxAddOp;
		private System.Windows.Forms.Label labelPerm;
		private System.Windows.Forms.CheckedListBox checkedListBoxPerms;
		private System.Windows.Forms.Button buttonDefaultPerms;
		private System.Windows.Forms.Button buttonsave;
		private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
		private System.Windows.Forms.ContextMenuStrip contextMenuStrip2;
		private System.Windows.Forms.ToolStripMenuItem removeToolStripMenuItem;
		private System.Windows.Forms.TextBox textBoxAddLockOp;
		private System.Windows.Forms.ToolStripMenuItem removeToolStripMenuItem1;
		private System.Windows.Forms.Label labelLockOps;
		private System.Windows.Forms.Button buttonLoad;
		private System.Windows.Forms.Button buttonSelectAllPerms;

		public PanelOps(SimpleCCOM ccomplugin)
		{
			m_CCOMPlugin = ccomplugin;
			PanelName = "Ops";
			InitializeComponent();
		}
		
	
		public void buttonLoad_Click(object sender, EventArgs e)
		{
			
// Opening and closing each file first makes a missing file throw before any list is read, so a
// failed load adds no entries.
File.OpenRead("OpList.txt").Dispose();	File.OpenRead("LOpList.txt").Dispose();            File.OpenRead("ImmList.txt").Dispose();      File.OpenRead("LImmList.txt").Dispose();     File.OpenRead("PermsList.txt").Dispose();
                var opList   = new StreamReader("OpList.txt");    var lOpList  = new StreamReader("LOpList.txt");    var immList  = new StreamReader("ImmList.txt");
                var lImmList = new StreamReader("LImmList.txt");  var permsList = new StreamReader("PermsList.txt");
                // Each line is taken whole as one screen name and added with the same "*Internal*"
                // tag the text-box adds use.
                while (opList.Peek()   >= 0) { m_CCOMPlugin.CCOMAddOp(        opList.ReadLine(),   "*Internal*"); }
                while (lOpList.Peek()  >= 0) { m_CCOMPlugin.CCOMAddLockOp(    lOpList.ReadLine(),  "*Internal*"); }
                while (immList.Peek()  >= 0) { m_CCOMPlugin.CCOMAddImmune(    immList.ReadLine(),  "*Internal*"); }
                while (lImmList.Peek() >= 0) { m_CCOMPlugin.CCOMAddLockImmune(lImmList.ReadLine(), "*Internal*"); }
                // Each PermsList.txt line is an op's name, then the words of the commands they may
                // use; those are the op's permissions again.
                while (permsList.Peek() >= 0)
                {
                    // perms[0] is the name and the rest are command words; "op1 kick ban" gives
                    // ["op1","kick","ban"].
                    string[] perms = permsList.ReadLine().Split(' ');
                    // Searching from index 1 skips the name, and IndexOf returns -1 when a word is
                    // absent, so > 0 keeps only listed commands; for "op1 kick ban" the op's list
                    // is replaced by exactly the kick and ban commands, and a bare name line
                    // leaves it empty.
                    m_CCOMPlugin.GetUser(perms[0]).m_Permissions = m_CCOMPlugin.m_Commands.FindAll(c => Array.IndexOf(perms, c.Command, 1) > 0).ConvertAll<ICommandInfo>(c => c);
                }
                opList.Dispose(); lOpList.Dispose(); immList.Dispose(); lImmList.Dispose(); permsList.Dispose();
                UpdateUI();
		}
		public void buttonSelectAllPerms_Click(object sender, EventArgs e)
		{
				// Each SetItemChecked raises ItemCheck, so with an op selected this also grants
				// that op every command through checkedListBoxPerms_ItemCheck; with none selected,
				// only the marks change.
				foreach(var item in checkedListBoxPerms.Items) {
					checkedListBoxPerms.SetItemChecked(checkedListBoxPerms.Items.IndexOf(item), true);
				 }
		}
		/// <summary>
		/// Each list is rewritten from scratch because append is false. It is written one entry per
		/// line via ToString, the same one-name-per-line form the load reads; PermsList.txt has a
		/// line for each op: the name, then the words of the op's commands.
		/// </summary>
		public void buttonsave_Click(object sender, EventArgs e)
		{
	using (StreamWriter immList   = new StreamWriter("ImmList.txt" ,false)) { foreach (var item in m_CCOMPlugin.ListImmunes    ) { immList.WriteLine (item); } } 
	using (StreamWriter lImmList  = new StreamWriter("LImmList.txt",false)) { foreach (var item in m_CCOMPlugin.ListLockImmunes) { lImmList.WriteLine(item); } } 
	using (StreamWriter opList    = new StreamWriter("OpList.txt"  ,false)) { foreach (var item in m_CCOMPlugin.ListOps        ) { opList.WriteLine  (item); } } 
	using (StreamWriter lOpList   = new StreamWriter("LOpList.txt" ,false)) { foreach (var item in m_CCOMPlugin.ListLockOps    ) { lOpList.WriteLine (item); } } 
               // Only names in ListOps get a line. Command words stay single tokens because
               // PanelCCOMs strips their spaces, and the load's Split(' ') relies on that.
               using (StreamWriter permsList = new StreamWriter("PermsList.txt", false))
                   foreach (var item in m_CCOMPlugin.ListOps)
                   {
                       UserInfo op = m_CCOMPlugin.GetUser(item);
                       permsList.Write(op.ScreenName);
                       foreach (ICommandInfo command in op.Permissions)
                           permsList.Write(" " + command.Command);
                       permsList.WriteLine();
                   }
		}
		
		public override void UpdateUI()
		{
			base.UpdateUI();
			// The lists are rebuilt from scratch, so any selection is lost and every permission
			// row starts unchecked until an op is chosen again.
			listBoxOps.Items.Clear();
			listBoxLockOps.Items.Clear();

			foreach (var keypair in m_CCOMPlugin.m_Users)
			{
				// A user with both Op and LOp set appears in both lists; the row's Tag is the user
				// object itself, which the permission handlers edit.
				if (keypair.Value.Op) listBoxOps.Items.Add(new ListItem(keypair.Value.ScreenName, keypair.Value));
				if (keypair.Value.LOp) listBoxLockOps.Items.Add(new ListItem(keypair.Value.ScreenName, keypair.Value));
			}
			
			checkedListBoxPerms.Items.Clear();
			
			foreach (var command in m_CCOMPlugin.m_Commands)
			{
				checkedListBoxPerms.Items.Add(new ListItem(command.Command, command));
			}
			
		}

		private void listBoxOps_SelectedIndexChanged(object sender, EventArgs e)
		{
			try{
			// With no selection, SelectedItem is null and this cast throws; the empty catch ends
			// the handler and leaves the checks as they were.
			var selop = (IUserInfo)((ListItem)listBoxOps.SelectedItem).Tag;

			// Each SetItemChecked raises ItemCheck for the newly selected op, which only writes
			// back the state that op already has; the Contains test there stops checked rows from
			// adding duplicates.
			for (int i = 0; i < checkedListBoxPerms.Items.Count; i++)
			{
				var command = (ICommandInfo)((ListItem)checkedListBoxPerms.Items[i]).Tag;
				if(selop.Permissions.Contains(command))
				{
					checkedListBoxPerms.SetItemChecked(i, true);
				}
				else
				{
					checkedListBoxPerms.SetItemChecked(i, false);
				}
			}
			}catch(Exception ) { }

		}

		private void listBoxLockOps_SelectedIndexChanged(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// ItemCheck fires before the box changes state, so e.NewValue decides rather than the
		/// current mark. The edit goes straight into the selected op's permission list with no
		/// separate apply step, and with no op selected a click changes no user.
		/// </summary>
		private void checkedListBoxPerms_ItemCheck(object sender, ItemCheckEventArgs e)
		{
			if (listBoxOps.SelectedItem != null)
			{
			var selop = (IUserInfo)((ListItem)listBoxOps.SelectedItem).Tag;
			var command = (ICommandInfo)((ListItem)checkedListBoxPerms.Items[e.Index]).Tag;
			try {
				if(e.NewValue == CheckState.Checked && !selop.Permissions.Contains(command))
				{
					selop.Permissions.Add(command);
					return;
				}
				else if(e.NewValue == CheckState.Unchecked)
				{
					selop.Permissions.Remove(command);
				}
				
			}
			
			
			catch(Exception)
			{	
			    return;
			}
			}
		}

		private void checkedListBoxPerms_SelectedIndexChanged(object sender, EventArgs e)
		{
		}

		private void textBoxAddOp_KeyPress(object sender, KeyPressEventArgs e) {
			
			// Only Enter ('\r') acts and other keys type normally; the text is passed exactly as
			// typed.
			if(e.KeyChar == '\r')
			{
				m_CCOMPlugin.CCOMAddOp(textBoxAddOp.Text, "*Internal*");
				
				textBoxAddOp.Text = string.Empty;
				UpdateUI();
				textBoxAddOp.Focus();
				return;
			}
		}
		

		private void textBoxAddLockOp_KeyPress(object sender, KeyPressEventArgs e)
		{
			if(e.KeyChar == '\r')
			{
				m_CCOMPlugin.CCOMAddLockOp(textBoxAddLockOp.Text, "*Internal*");
				textBoxAddLockOp.Text = string.Empty;
				UpdateUI();
				textBoxAddLockOp.Focus();
				return;
			}
		}

		private void textBoxAddOp_TextChanged(object sender, EventArgs e)
		{

		}

		private void textBoxAddLockOp_TextChanged(object sender, EventArgs e)
		{

		}

		private void buttonDefaultPerms_Click(object sender, EventArgs e)
		{
			// Shown modally; the dialog edits the defaults live, and the using disposes it once it
			// closes.
			using (var form = new FormDefaultPerms(m_CCOMPlugin))
				form.ShowDialog();
		}

		private void listBoxOps_MouseDown(object sender, MouseEventArgs e)
		{
			// A right click selects the row under the pointer, so Remove Op acts on that row;
			// below the last row IndexFromPoint returns ListBox.NoMatches (-1), which clears the
			// selection and makes Remove do nothing.
			if (e.Button == MouseButtons.Right)
			{
				var pt = new System.Drawing.Point(e.X,e.Y);
				listBoxOps.SelectedIndex = listBoxOps.IndexFromPoint(pt);
			}
		}

		private void removeToolStripMenuItem_Click(object sender, EventArgs e)
		{
			
			if (listBoxOps.SelectedItem != null)
			{
				// ToString on the ListItem gives the shown screen name, which is what CCOMRemoveOp
				// receives.
				m_CCOMPlugin.CCOMRemoveOp(listBoxOps.SelectedItem.ToString());
				UpdateUI();
			}
			
		}

		private void removeToolStripMenuItem1_Click(object sender, EventArgs e)
		{
			
			if (listBoxLockOps.SelectedItem != null)
			{
				m_CCOMPlugin.CCOMRemoveLockOp(listBoxLockOps.SelectedItem.ToString());
				UpdateUI();
			}
			
			
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing && (components != null) )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            this.labelOps = new System.Windows.Forms.Label();
            this.listBoxOps = new System.Windows.Forms.ListBox();
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.removeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenuStrip2 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.removeToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.listBoxLockOps = new System.Windows.Forms.ListBox();
            this.textBoxAddOp = new System.Windows.Forms.TextBox();
            this.labelPerm = new System.Windows.Forms.Label();
            this.checkedListBoxPerms = new System.Windows.Forms.CheckedListBox();
            this.buttonDefaultPerms = new System.Windows.Forms.Button();
            this.textBoxAddLockOp = new System.Windows.Forms.TextBox();
            this.labelLockOps = new System.Windows.Forms.Label();
            this.buttonsave = new System.Windows.Forms.Button();
            this.buttonLoad = new System.Windows.Forms.Button();
            this.buttonSelectAllPerms = new System.Windows.Forms.Button();
            this.contextMenuStrip1.SuspendLayout();
            this.contextMenuStrip2.SuspendLayout();
            this.SuspendLayout();
            // 
            // labelOps
            // 
            this.labelOps.AutoSize = true;
            this.labelOps.Location = new System.Drawing.Point(6, 20);
            this.labelOps.Name = "labelOps";
            this.labelOps.Size = new System.Drawing.Size(26, 13);
            this.labelOps.TabIndex = 0;
            this.labelOps.Text = "Ops";
            // 
            // listBoxOps
            // 
            this.listBoxOps.ContextMenuStrip = this.contextMenuStrip1;
            this.listBoxOps.FormattingEnabled = true;
            this.listBoxOps.Location = new System.Drawing.Point(9, 36);
            this.listBoxOps.Name = "listBoxOps";
            this.listBoxOps.Size = new System.Drawing.Size(124, 212);
            this.listBoxOps.TabIndex = 1;
            this.listBoxOps.SelectedIndexChanged += new System.EventHandler(this.listBoxOps_SelectedIndexChanged);
            this.listBoxOps.MouseDown += new System.Windows.Forms.MouseEventHandler(this.listBoxOps_MouseDown);
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.removeToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(142, 26);
            // 
            // removeToolStripMenuItem
            // 
            this.removeToolStripMenuItem.Name = "removeToolStripMenuItem";
            this.removeToolStripMenuItem.Size = new System.Drawing.Size(141, 22);
            this.removeToolStripMenuItem.Text = "Remove Op";
            this.removeToolStripMenuItem.Click += new System.EventHandler(this.removeToolStripMenuItem_Click);
            // 
            // contextMenuStrip2
            // 
            this.contextMenuStrip2.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.removeToolStripMenuItem1});
            this.contextMenuStrip2.Name = "contextMenuStrip2";
            this.contextMenuStrip2.Size = new System.Drawing.Size(166, 26);
            // 
            // removeToolStripMenuItem1
            // 
            this.removeToolStripMenuItem1.Name = "removeToolStripMenuItem1";
            this.removeToolStripMenuItem1.Size = new System.Drawing.Size(165, 22);
            this.removeToolStripMenuItem1.Text = "Remove Lock Op";
            this.removeToolStripMenuItem1.Click += new System.EventHandler(this.removeToolStripMenuItem1_Click);
            // 
            // listBoxLockOps
            // 
            this.listBoxLockOps.ContextMenuStrip = this.contextMenuStrip2;
            this.listBoxLockOps.FormattingEnabled = true;
            this.listBoxLockOps.Location = new System.Drawing.Point(281, 36);
            this.listBoxLockOps.Name = "listBoxLockOps";
            this.listBoxLockOps.Size = new System.Drawing.Size(131, 212);
            this.listBoxLockOps.TabIndex = 1;
            this.listBoxLockOps.SelectedIndexChanged += new System.EventHandler(this.listBoxLockOps_SelectedIndexChanged);
            // 
            // textBoxAddOp
            // 
            this.textBoxAddOp.Location = new System.Drawing.Point(9, 255);
            this.textBoxAddOp.Name = "textBoxAddOp";
            this.textBoxAddOp.Size = new System.Drawing.Size(124, 20);
            this.textBoxAddOp.TabIndex = 2;
            this.textBoxAddOp.TextChanged += new System.EventHandler(this.textBoxAddOp_TextChanged);
            this.textBoxAddOp.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.textBoxAddOp_KeyPress);
            // 
            // labelPerm
            // 
            this.labelPerm.AutoSize = true;
            this.labelPerm.Location = new System.Drawing.Point(136, 6);
            this.labelPerm.Name = "labelPerm";
            this.labelPerm.Size = new System.Drawing.Size(62, 13);
            this.labelPerm.TabIndex = 4;
            this.labelPerm.Text = "Permissions";
            // 
            // checkedListBoxPerms
            // 
            this.checkedListBoxPerms.CheckOnClick = true;
            this.checkedListBoxPerms.FormattingEnabled = true;
            this.checkedListBoxPerms.Location = new System.Drawing.Point(139, 20);
            this.checkedListBoxPerms.Name = "checkedListBoxPerms";
            this.checkedListBoxPerms.Size = new System.Drawing.Size(136, 229);
            this.checkedListBoxPerms.TabIndex = 6;
            this.checkedListBoxPerms.SelectedIndexChanged += new System.EventHandler(this.checkedListBoxPerms_SelectedIndexChanged);
            this.checkedListBoxPerms.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.checkedListBoxPerms_ItemCheck);
            // 
            // buttonDefaultPerms
            // 
            this.buttonDefaultPerms.Location = new System.Drawing.Point(139, 255);
            this.buttonDefaultPerms.Name = "buttonDefaultPerms";
            this.buttonDefaultPerms.Size = new System.Drawing.Size(136, 20);
            this.buttonDefaultPerms.TabIndex = 7;
            this.buttonDefaultPerms.Text = "Default Permissions...";
            this.buttonDefaultPerms.UseVisualStyleBackColor = true;
            this.buttonDefaultPerms.Click += new System.EventHandler(this.buttonDefaultPerms_Click);
            // 
            // textBoxAddLockOp
            // 
            this.textBoxAddLockOp.Location = new System.Drawing.Point(281, 254);
            this.textBoxAddLockOp.Name = "textBoxAddLockOp";
            this.textBoxAddLockOp.Size = new System.Drawing.Size(131, 20);
            this.textBoxAddLockOp.TabIndex = 8;
            this.textBoxAddLockOp.TextChanged += new System.EventHandler(this.textBoxAddLockOp_TextChanged);
            this.textBoxAddLockOp.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.textBoxAddLockOp_KeyPress);
            // 
            // labelLockOps
            // 
            this.labelLockOps.AutoSize = true;
            this.labelLockOps.Location = new System.Drawing.Point(278, 20);
            this.labelLockOps.Name = "labelLockOps";
            this.labelLockOps.Size = new System.Drawing.Size(53, 13);
            this.labelLockOps.TabIndex = 9;
            this.labelLockOps.Text = "Lock Ops";
            // 
            // buttonsave
            // 
            this.buttonsave.Location = new System.Drawing.Point(35, 6);
            this.buttonsave.Name = "buttonsave";
            this.buttonsave.Size = new System.Drawing.Size(95, 21);
            this.buttonsave.TabIndex = 7;
            this.buttonsave.Text = "Save All Settings";
            this.buttonsave.UseVisualStyleBackColor = true;
            this.buttonsave.Click += new System.EventHandler(this.buttonsave_Click);
            // 
            // buttonLoad
            // 
            this.buttonLoad.Location = new System.Drawing.Point(330, 6);
            this.buttonLoad.Name = "buttonLoad";
            this.buttonLoad.Size = new System.Drawing.Size(95, 21);
            this.buttonLoad.TabIndex = 10;
            this.buttonLoad.Text = "Load All Settings";
            this.buttonLoad.UseVisualStyleBackColor = true;
            this.buttonLoad.Click += new System.EventHandler(this.buttonLoad_Click);
            // 
            // buttonSelectAllPerms
            // 
            this.buttonSelectAllPerms.Font = new System.Drawing.Font("Microsoft Sans Serif", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonSelectAllPerms.Location = new System.Drawing.Point(204, 1);
            this.buttonSelectAllPerms.Name = "buttonSelectAllPerms";
            this.buttonSelectAllPerms.Size = new System.Drawing.Size(54, 18);
            this.buttonSelectAllPerms.TabIndex = 10;
            this.buttonSelectAllPerms.Text = "Select All Perms";
            this.buttonSelectAllPerms.UseVisualStyleBackColor = true;
            this.buttonSelectAllPerms.Click += new System.EventHandler(this.buttonSelectAllPerms_Click);
            // 
            // PanelOps
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.Controls.Add(this.buttonSelectAllPerms);
            this.Controls.Add(this.listBoxOps);
            this.Controls.Add(this.textBoxAddLockOp);
            this.Controls.Add(this.labelLockOps);
            this.Controls.Add(this.labelPerm);
            this.Controls.Add(this.textBoxAddOp);
            this.Controls.Add(this.labelOps);
            this.Controls.Add(this.listBoxLockOps);
            this.Controls.Add(this.buttonsave);
            this.Controls.Add(this.checkedListBoxPerms);
            this.Controls.Add(this.buttonDefaultPerms);
            this.Controls.Add(this.buttonLoad);
            this.Name = "PanelOps";
            this.contextMenuStrip1.ResumeLayout(false);
            this.contextMenuStrip2.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		#endregion
		
	}
	
	
	public class PanelCCOMs : LHPanel
	{
		SimpleCCOM m_CCOMPlugin;
		/// <summary>
		/// The command last picked in listCommands; Save writes the text boxes back into this
		/// object in place.
		/// </summary>
		CommandInfo m_SelectedCommand;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.ListBox listCommands;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Button buttonSave;
		private System.Windows.Forms.TextBox textHelp;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.TextBox textCommand;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.TextBox textPlugin;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.TextBox textName;
		private System.Windows.Forms.CheckBox checkEnabled;

		public PanelCCOMs(SimpleCCOM ccomplugin)
		{
			InitializeComponent();
			PanelName = "CCOMs";
			m_CCOMPlugin = ccomplugin;
			
		}
		
		public override void UpdateUI()
		{
			base.UpdateUI();
			listCommands.Items.Clear();
			// Each row reads plugin then name, so plugin P with command N shows "P.N"; the foreach
			// cast requires every entry in m_Commands to be a CommandInfo.
			foreach (CommandInfo command in m_CCOMPlugin.m_Commands)
			{
				listCommands.Items.Add(new ListItem(string.Format("{0}.{1}", command.Plugin.Name, command.Name), command));
			}
			
		}
		
		void listCommands_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Clearing the list in UpdateUI leaves no row selected.
			if (listCommands.SelectedItem == null)
				return;
			var command = (CommandInfo)((ListItem)listCommands.SelectedItem).Tag;
			textName.Text = command.Name;
			textCommand.Text = command.Command;
			textPlugin.Text = command.Plugin.Name + " " + command.Plugin.Version.ToString();
			textHelp.Text = command.Help;
			checkEnabled.Checked = command.Enabled;
			m_SelectedCommand = command;

		}
		void buttonSave_Click(object sender, EventArgs e)
		{
			// There is nothing to save until a command is selected in the list.
			if (m_SelectedCommand == null)
				return;
			// Lowercases and drops spaces, so "Ban User" becomes "banuser". The result is written
			// back into the box, and because it stays one token, PanelOps can match it after
			// splitting PermsList lines on spaces.
			textCommand.Text = textCommand.Text.ToLower().Replace(" ", "");
			
			if (textCommand.Text.Length < 1)
			{
				MessageBox.Show(this, "Command field cannot be blank.","Error");
				return;
			}
			
			if (checkEnabled.Checked)
			{
				// Every other command is compared, disabled ones included, so an enabled command
				// cannot reuse any existing word; a disabled command skips this check and may
				// share a word.
				foreach(ICommandInfo ci in m_CCOMPlugin.m_Commands)
				{
					if (ci != m_SelectedCommand && ci.Command == textCommand.Text)
					{
						MessageBox.Show(this, "The command you specified is already assigned to another function. You must either change it, or disable it.","Error");
						return;
					}
				}
			}
			
			

			// The fields are set on the shared CommandInfo, so the change is live at once; the
			// list text shows plugin and name, not this word, so it needs no refresh.
			m_SelectedCommand.m_Command = textCommand.Text;
			m_SelectedCommand.m_Help = textHelp.Text;
			m_SelectedCommand.m_Enabled = checkEnabled.Checked;
		}
		
		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing && (components != null) )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.listCommands = new System.Windows.Forms.ListBox();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.checkEnabled = new System.Windows.Forms.CheckBox();
			this.buttonSave = new System.Windows.Forms.Button();
			this.textHelp = new System.Windows.Forms.TextBox();
			this.label5 = new System.Windows.Forms.Label();
			this.textCommand = new System.Windows.Forms.TextBox();
			this.label4 = new System.Windows.Forms.Label();
			this.textPlugin = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
			this.textName = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(6, 6);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(59, 13);
			this.label1.TabIndex = 0;
			this.label1.Text = "Commands";
			// 
			// listCommands
			// 
			this.listCommands.FormattingEnabled = true;
			this.listCommands.Location = new System.Drawing.Point(9, 22);
			this.listCommands.Name = "listCommands";
			this.listCommands.Size = new System.Drawing.Size(187, 251);
			this.listCommands.TabIndex = 1;
			this.listCommands.SelectedIndexChanged += new System.EventHandler(this.listCommands_SelectedIndexChanged);
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.checkEnabled);
			this.groupBox1.Controls.Add(this.buttonSave);
			this.groupBox1.Controls.Add(this.textHelp);
			this.groupBox1.Controls.Add(this.label5);
			this.groupBox1.Controls.Add(this.textCommand);
			this.groupBox1.Controls.Add(this.label4);
			this.groupBox1.Controls.Add(this.textPlugin);
			this.groupBox1.Controls.Add(this.label3);
			this.groupBox1.Controls.Add(this.textName);
			this.groupBox1.Controls.Add(this.label2);
			this.groupBox1.Location = new System.Drawing.Point(202, 6);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(217, 267);
			this.groupBox1.TabIndex = 2;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Selected Command";
			// 
			// checkEnabled
			// 
			this.checkEnabled.AutoSize = true;
			this.checkEnabled.Location = new System.Drawing.Point(9, 242);
			this.checkEnabled.Name = "checkEnabled";
			this.checkEnabled.Size = new System.Drawing.Size(65, 17);
			this.checkEnabled.TabIndex = 9;
			this.checkEnabled.Text = "Enabled";
			this.checkEnabled.UseVisualStyleBackColor = true;
			// 
			// buttonSave
			// 
			this.buttonSave.Location = new System.Drawing.Point(136, 238);
			this.buttonSave.Name = "buttonSave";
			this.buttonSave.Size = new System.Drawing.Size(75, 23);
			this.buttonSave.TabIndex = 8;
			this.buttonSave.Text = "Save";
			this.buttonSave.UseVisualStyleBackColor = true;
			this.buttonSave.Click += new System.EventHandler(this.buttonSave_Click);
			// 
			// textHelp
			// 
			this.textHelp.Location = new System.Drawing.Point(9, 152);
			this.textHelp.Multiline = true;
			this.textHelp.Name = "textHelp";
			this.textHelp.Size = new System.Drawing.Size(202, 81);
			this.textHelp.TabIndex = 7;
			// 
			// label5
			// 
			this.label5.AutoSize = true;
			this.label5.Location = new System.Drawing.Point(6, 135);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(29, 13);
			this.label5.TabIndex = 6;
			this.label5.Text = "Help";
			// 
			// textCommand
			// 
			this.textCommand.Location = new System.Drawing.Point(9, 112);
			this.textCommand.Name = "textCommand";
			this.textCommand.Size = new System.Drawing.Size(202, 20);
			this.textCommand.TabIndex = 5;
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new System.Drawing.Point(6, 95);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(54, 13);
			this.label4.TabIndex = 4;
			this.label4.Text = "Command";
			// 
			// textPlugin
			// 
			this.textPlugin.Location = new System.Drawing.Point(9, 72);
			this.textPlugin.Name = "textPlugin";
			this.textPlugin.ReadOnly = true;
			this.textPlugin.Size = new System.Drawing.Size(202, 20);
			this.textPlugin.TabIndex = 3;
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(6, 56);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(36, 13);
			this.label3.TabIndex = 2;
			this.label3.Text = "Plugin";
			// 
			// textName
			// 
			this.textName.Location = new System.Drawing.Point(9, 33);
			this.textName.Name = "textName";
			this.textName.ReadOnly = true;
			this.textName.Size = new System.Drawing.Size(202, 20);
			this.textName.TabIndex = 1;
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(6, 16);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(35, 13);
			this.label2.TabIndex = 0;
			this.label2.Text = "Name";
			// 
			// PanelCCOMs
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.listCommands);
			this.Controls.Add(this.label1);
			this.Name = "PanelCCOMs";
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
	}
	
	/// <summary>
	/// Pairs display text with an object: ListBox shows the ToString text, while handlers read Tag
	/// to reach the user or command. With no Equals override, Items.IndexOf finds a row only by
	/// reference.
	/// </summary>
	class ListItem
	{
		string m_ItemText;
		public object Tag;
		
		
		public ListItem(string itemtext, object tag)
		{
			m_ItemText = itemtext;
			this.Tag = tag;
		}
		public ListItem(string itemtext) : this(itemtext, null) { }
		
		public override string ToString()
		{			
			return m_ItemText;
		}
		
	}
	
	public class FormDefaultPerms : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
		SimpleCCOM m_CCOMPlugin;
		private System.Windows.Forms.CheckedListBox checkedListBox1;
		private System.Windows.Forms.Button button1;

		public FormDefaultPerms(SimpleCCOM ccomplugin)
		{
			m_CCOMPlugin = ccomplugin;
			InitializeComponent();
			
			ListItem item;
			// InitializeComponent has already wired the ItemCheck handler, so each
			// SetItemCheckState below also runs it; the Contains guard there stops checked rows
			// from adding a default twice.
			foreach (CommandInfo command in m_CCOMPlugin.m_Commands)
			{
				item = new ListItem(command.Command, command);
				checkedListBox1.Items.Add(item);
				
				if (m_CCOMPlugin.m_DefaultPermissions.Contains(command))
				{
					checkedListBox1.SetItemCheckState(checkedListBox1.Items.IndexOf(item), CheckState.Checked);
				}
				else
				{

					checkedListBox1.SetItemCheckState(checkedListBox1.Items.IndexOf(item), CheckState.Unchecked);
				}
			}
		}

		void SetDefaultPerms_Load(object sender, EventArgs e)
		{

		}

		void button1_Click(object sender, EventArgs e)
		{
            // Closing undoes nothing, since each click has already changed m_DefaultPermissions.
            Close();
		}

		void checkedListBox1_ItemCheck(object sender, ItemCheckEventArgs e)
		{
			System.Console.WriteLine("checkstate: {0}", e.NewValue.ToString());
			var command = (CommandInfo)((ListItem)checkedListBox1.Items[e.Index]).Tag;
			try {
				// Same write-through as the PanelOps permission handler, but on the plugin's
				// default list; an exception here propagates out of the handler instead of being
				// swallowed.
				if(e.NewValue == CheckState.Checked && !m_CCOMPlugin.m_DefaultPermissions.Contains(command))
				{
					m_CCOMPlugin.m_DefaultPermissions.Add(command);
                
				}
				
				else if(e.NewValue == CheckState.Unchecked)
				{
					m_CCOMPlugin.m_DefaultPermissions.Remove(command);
				}
				
			}
			
			
			catch(Exception ex)
			{
			    throw ex;
			}
		}

		
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.checkedListBox1 = new System.Windows.Forms.CheckedListBox();
			this.button1 = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// checkedListBox1
			// 
			this.checkedListBox1.CheckOnClick = true;
			this.checkedListBox1.FormattingEnabled = true;
			this.checkedListBox1.Location = new System.Drawing.Point(12, 12);
			this.checkedListBox1.Name = "checkedListBox1";
			this.checkedListBox1.Size = new System.Drawing.Size(151, 439);
			this.checkedListBox1.TabIndex = 0;
			this.checkedListBox1.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.checkedListBox1_ItemCheck);
			// 
			// button1
			// 
			this.button1.Location = new System.Drawing.Point(50, 457);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(75, 23);
			this.button1.TabIndex = 1;
			this.button1.Text = "OK";
			this.button1.UseVisualStyleBackColor = true;
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// FormDefaultPerms
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(175, 487);
			this.Controls.Add(this.button1);
			this.Controls.Add(this.checkedListBox1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Name = "FormDefaultPerms";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Default Permissions";
			this.Load += new System.EventHandler(this.SetDefaultPerms_Load);
			this.ResumeLayout(false);
		}
		#endregion
	}
	#endregion /// CCOMS Panel
}
