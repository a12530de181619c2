/*
 * Lighthouse plugin that, on Load, adds a test panel, registers a "MessageBox"/"mbox" command that
 * pops up the caller's text, and hooks chat to rewrite one word in each message. It holds the
 * settings stream from Load until Unload closes it.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace TestPlugin
{
    public class TestPlugin : LighthouseShared.IPlugin, LighthouseShared.IGeneralPlugin
    {
        public string Name { get { return "TestPlugin"; } }
        public Version Version { get { return new Version("1.3.3.7"); } }
        public string Description {get {return "Some buttplugin";}}
        /// <summary>
        /// Stays null until Load runs, so Unload must come after Load.
        /// </summary>
        public FileStream m_Settings;
        public void Load(LighthouseShared.IPluginHost host, FileStream settingsfile)
        {
            host.AddUIPanel(this, new PanelTest(host, this));
            m_Settings = settingsfile;
            host.RegisterCommand("MessageBox", "mbox", "Usage: {0} text.\r\n Pops up a messagebox on the owner's computer.", this,new LighthouseShared.CommandCallback(HandleMbox));
            host.RegisterChatMessageHook(this, new LighthouseShared.ChatMessageCallback(this.ChatMessage_Callback));
        }
        public void Unload()
        {
            m_Settings.Close();
        }
        /// <summary>
        /// Changes the message through its ref parameter, leaves screenname untouched and always
        /// returns false.
        /// </summary>
        private bool ChatMessage_Callback(LighthouseShared.IChatInfo chatinfo, ref string screenname, ref string message)
        {
            message = message.Replace("vagina", "penis");
            return false;
        }
        public void SaveSettings()
        {
        }
        private void HandleMbox(LighthouseShared.ICommandInfo commandinfo, LighthouseShared.IUserInfo userinfo, string args)
        {
            // For example, user "bob" sending "hi" shows "bob: hi".
            MessageBox.Show(userinfo.ScreenName + ": " + args);
        }
        public void ShowProperties()
        {
        }
    }
}
