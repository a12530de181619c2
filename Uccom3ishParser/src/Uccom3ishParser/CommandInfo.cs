/*
 * Holds one command's registration. The class is internal, so outside its assembly it is seen only
 * through ICommandInfo, while the parser's own code can set the fields directly.
 */
using System.Collections.Generic;
using LighthouseShared;

namespace Uccom3ishParser
{
    /// <summary>
    /// A registered command: Name stays fixed, Command is the word typed in the chat.
    /// </summary>
    internal class CommandInfo : ICommandInfo
    {
        internal string m_Name;
        /// <summary>
        /// Starts as the default text given at registration and can be changed through the setter,
        /// unlike Name.
        /// </summary>
        internal string m_Command;
        internal string m_Help;
        internal IPlugin m_Plugin;
        internal CommandCallback m_Callback;
        /// <summary>
        /// A new command starts enabled.
        /// </summary>
        internal bool m_Enabled = true;

        public CommandInfo(string name, string defaultcommand, string help, IPlugin plugin, CommandCallback callback)
        {
            m_Name = name;
            m_Command = defaultcommand;
            m_Help = help;
            m_Plugin = plugin;
            m_Callback = callback;
        }

        public string Name { get { return m_Name; } }
        public string Command { get { return m_Command; } set { m_Command = value; } }
        public string Help { get { return m_Help; } }
        public CommandCallback Callback { get { return m_Callback; } }
        public IPlugin Plugin { get { return m_Plugin; } }
        public bool Enabled { get { return m_Enabled; } set { m_Enabled = value; } }
    }
}
