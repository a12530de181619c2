/*
 * Holds the state of one chat room and exposes it read-only through the IChatInfo properties, each
 * of which just returns its matching field. The constructor sets only the name, exchange and
 * owning plugin. Every other field keeps its default (null, zero or false) until other code
 * assigns it, so the properties can return null or 0 before then.
 */
using System.Collections.Generic;

using System.Threading;

using LighthouseShared;

namespace Oscar5Plugin
{
    internal class ChatInfo : IChatInfo
    {
        /// <summary>
        /// Not set by the constructor, so it stays null until assigned.
        /// </summary>
        internal FLAPSocket Socket;

        /// <summary>
        /// Pending bans and unbans are held in separate maps keyed by uint, and both start empty.
        /// </summary>
        internal Dictionary<uint,BanInfo> m_PendingBans = new Dictionary<uint,BanInfo>();
        internal Dictionary<uint,BanInfo> m_PendingUnbans = new Dictionary<uint,BanInfo>();

        internal Timer m_BanTimer;
        internal Timer m_UnbanTimer;
        internal bool m_BanTimer_Enabled = false;
        internal bool m_UnbanTimer_Enabled = false;

        internal Plugin m_Oscar5;

        internal string m_Name;
        internal ushort m_Exchange;

        // These are set by BOS messages
        internal string m_DisplayName;
        internal ushort m_MaxMessageLength;
        internal string m_FullName;
        internal ushort m_Instance;
        internal string m_Owner;
        /// <summary>
        /// Set by the client when the room's owner is its own screen name.
        /// </summary>
        internal bool m_OwnershipAquired = false;

        public ChatInfo(Plugin oscar5, string name, ushort exchange)
        {
            m_Name = name;
            m_Exchange = exchange;
            m_Oscar5 = oscar5;
        }

        #region IChatInfo Members

        public string DisplayName
        {
            get { return m_DisplayName; }
        }

        public ushort MaxMessageLength
        {
            get { return m_MaxMessageLength; }
        }

        public string FullName
        {
            get { return m_FullName; }
        }

        public ushort Instance
        {
            get { return m_Instance; }
        }

        public string Name
        {
            get { return m_Name; }
        }

        public ushort Exchange
        {
            get { return m_Exchange; }
        }

        public string Owner
        {
            get { return m_Owner; }
        }

        public bool OwnershipAquired
        {
            get { return m_OwnershipAquired; }
        }

        #endregion
    }
}
