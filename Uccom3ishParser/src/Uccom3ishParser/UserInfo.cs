/*
 * Holds one user's op, lock op, immune, lock immune, ban and lock ban flags, each with the name
 * that set it, plus presence and permitted commands. Code in the assembly writes the internal
 * fields directly, and other code reads them through the IUserInfo properties, which have no
 * setters.
 */
using System.Collections.Generic;
using LighthouseShared;

namespace Uccom3ishParser
{
    /// <summary>
    /// What the parser knows of one screen name, keyed in lower case without spaces.
    /// </summary>
    internal class UserInfo : IUserInfo
    {
        internal string m_ScreenName;
        internal bool m_Here;
        internal bool m_Op, m_LOp, m_Immune, m_LImmune, m_Banned, m_LBanned;
        internal string m_OppedBy, m_LOppedBy, m_ImmunedBy, m_LImmunedBy, m_BannedBy, m_LBannedBy;
        internal List<ICommandInfo> m_Permissions = new List<ICommandInfo>();

        public string ScreenName { get { return m_ScreenName; } }
        public bool Here { get { return m_Here; } }
        public bool Op { get { return m_Op; } }
        public string OppedBy { get { return m_OppedBy; } }
        public bool LOp { get { return m_LOp; } }
        public string LOppedBy { get { return m_LOppedBy; } }
        public bool Immune { get { return m_Immune; } }
        public string ImmunedBy { get { return m_ImmunedBy; } }
        public bool LImmune { get { return m_LImmune; } }
        public string LImmunedBy { get { return m_LImmunedBy; } }
        public bool Banned { get { return m_Banned; } }
        public string BannedBy { get { return m_BannedBy; } }
        public bool LBanned { get { return m_LBanned; } }
        public string LBannedBy { get { return m_LBannedBy; } }
        /// <summary>
        /// Hands out the list itself, so adding through this collection changes the user's
        /// permissions.
        /// </summary>
        public ICollection<ICommandInfo> Permissions { get { return m_Permissions; } }
    }
}
