/*
 * Turns chat messages from ops into moderation commands and keeps per-user state for a chat
 * plugin. Load registers each command with a callback. HandleMessage matches an op's message by
 * prefix, checks that the op holds that command in Permissions, and passes the rest of the text to
 * DoCCOMSingleArg or DoCCOMSplitArgs. Those dispatch on the command's Name to the CCOM methods,
 * which change UserInfo flags in m_Users directly or, for bans, unbans and kicks, add names to
 * queues that Banpause_event drains one at a time on a timer. The Handle methods then record
 * outcomes and presence, keying users by screen name lowercased with spaces removed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Timers;
using LighthouseShared;
using SimpleAutoban;

namespace Uccom3ishParser
{
    public class SimpleCCOM : ICCOMPlugin, IPlugin
    {
        /// <summary>
        /// Pause between queued sends in milliseconds, as set by the BanPause command (seconds
        /// times 1000); Status reports it divided by 1000, in seconds.
        /// </summary>
        private double m_UserPause = 1;
        public string Yodle = "chatguest";
        private IPluginHost m_PluginHost;
        /// <summary>
        /// Registered commands in registration order; HandleMessage takes the first enabled one
        /// whose text prefixes the message, so this order decides which command a message runs.
        /// </summary>
        internal List<CommandInfo> m_Commands;
        public SimpleAB Ab;
        /// <summary>
        /// Names waiting for SendBan, filled under lock(this) by CCOMBan and CCOMBanClear and
        /// drained one per tick by Banpause_event, which holds the same lock.
        /// </summary>
        public List<string> m_BanQueue;
        /// <summary>
        /// Names waiting for SendUnban, filled by CCOMUnban; each tick sends these after any kicks
        /// but before any bans.
        /// </summary>
        public List<string> m_UnbanQueue;
        /// <summary>
        /// Names waiting for SendKick, fed by both CCOMKick and CCOMKickClear; these go out first
        /// on each tick.
        /// </summary>
        public List<string> m_KickQueue;
        /// <summary>
        /// Names added by CCOMAddOp and kept alongside the Op flag; CCOMRemoveOp takes out the
        /// first matching entry.
        /// </summary>
        public List<string> ListOps;
        /// <summary>
        /// Names added by CCOMAddLockOp and removed by CCOMRemoveLockOp, alongside the LOp flag.
        /// </summary>
        public List<string> ListLockOps;
        /// <summary>
        /// Names added by CCOMAddImmune and removed by CCOMRemoveImmune, alongside the Immune flag.
        /// </summary>
        public List<string> ListImmunes;
        /// <summary>
        /// Names added by CCOMAddLockImmune and removed by CCOMRemoveLockImmune, alongside the
        /// LImmune flag.
        /// </summary>
        public List<string> ListLockImmunes;
        /// <summary>
        /// Drives Banpause_event; its Interval is the pause between queued sends and is changed by
        /// the BanPause command.
        /// </summary>
        private Timer m_BanPause;
        /// <summary>
        /// Session totals shown by Status: tbans grows in HandleBan and tkicks in HandleKick; this
        /// class never resets either.
        /// </summary>
        private int tbans = 0;
        private int tkicks = 0;
        /// <summary>
        /// Held open from Load until Unload; SaveSettings rewrites it from the start each time.
        /// </summary>
        private FileStream m_SettingsFile;

        /*Autobanning/kicking*/
        public Dictionary<string, string> m_Autobans;
        public Dictionary<string, string> m_PartialAutobans;
        public Dictionary<string, string> m_Autokicks;
        public Dictionary<string, string> m_PartialAutokicks;
        public Dictionary<string, string> m_Wordbans;

        /// <summary>
        /// Every user seen, keyed by screen name lowercased with spaces removed (see GetOrAddUser);
        /// this class never removes entries, so flags such as Op or Banned outlive a user leaving.
        /// </summary>
        internal Dictionary<string, IUserInfo> m_Users;
        /// <summary>
        /// Users present in the chat, in join order; HandleUserJoin adds, HandleUserLeave and
        /// HandleChatLeave remove, and CompleteSN and CompleteSNList search it in this order.
        /// </summary>
        internal List<IUserInfo> m_UsersHere;
        /// <summary>
        /// Copied into each new op's Permissions by CCOMAddOp before Help and UserInfo are added.
        /// </summary>
        internal List<ICommandInfo> m_DefaultPermissions;

        /// <summary>
        /// Users marked banned by HandleBan, each at most once; HandleUnban removes them, and the
        /// Unban command searches here to complete a partial name.
        /// </summary>
        internal List<IUserInfo> m_Bans;
        internal List<IUserInfo> m_Immunes;
        internal List<IUserInfo> m_LImmunes;

        /// <summary>
        /// Creates every list empty and starts the queue timer at once, before the handler is
        /// attached, so ticks that arrive before Load find empty queues and send nothing.
        /// </summary>
        public SimpleCCOM()
        {
            m_BanPause = new Timer();
            m_BanPause.Interval = .001;
            m_BanPause.Start();
            m_BanPause.Elapsed += new ElapsedEventHandler(Banpause_event);
            m_Commands = new List<CommandInfo>();
            m_Users = new Dictionary<string, IUserInfo>();
            m_UsersHere = new List<IUserInfo>();
            m_Bans = new List<IUserInfo>();
            m_Immunes = new List<IUserInfo>();
            m_LImmunes = new List<IUserInfo>();
            m_DefaultPermissions = new List<ICommandInfo>();
            m_BanQueue = new List<string>();
            m_UnbanQueue = new List<string>();
            m_KickQueue = new List<string>();
            ListOps = new List<string>();
            ListLockOps = new List<string>();
            ListImmunes = new List<string>();
            ListLockImmunes = new List<string>();
        }

        public IList<ICommandInfo> List_Commands
        {
            // A List<CommandInfo> is no IList<ICommandInfo>, so this is a copy of the list.
            get { return m_Commands.ConvertAll<ICommandInfo>(c => c); }
        }

        /// <summary>
        /// Returns the dictionary itself, not a copy, so callers see and can change live state.
        /// </summary>
        public IDictionary<string, IUserInfo> List_Users
        {
            get { return m_Users; }
        }

        /// <summary>
        /// The live list, not a copy; it changes as users join and leave.
        /// </summary>
        public IList<IUserInfo> List_UsersHere
        {
            get { return m_UsersHere; }
        }

        public IList<IUserInfo> List_Bans
        {
            get { return m_Bans; }
        }

        public IList<IUserInfo> List_Immunes
        {
            get { return m_Immunes; }
        }

        public IList<IUserInfo> List_LImmunes
        {
            get { return m_LImmunes; }
        }

        public IList<IUserInfo> List_Ops
        {
            get { return m_Immunes; }
        }

        public IList<IUserInfo> List_LOps
        {
            get { return m_LImmunes; }
        }

        public string Name
        {
            get { return "SimpleCCOM"; }
        }
        public string imm
        {
            get;
        }

        public Version Version
        {
            get { return new Version("0.1"); }
        }

        public string Description
        {
            get { return "Command parser similar to Uccom3's"; }
        }

        //uses the custom CommandInfo class to register commands
        public ICommandInfo RegisterCommand(string name, string defaultcommand, string help, IPlugin plugin, CommandCallback callback)
        {
            // check for default command conflicts
            CommandInfo info = new CommandInfo(name, defaultcommand, help, plugin, callback);
            // A command whose text is already taken is still added but disabled, so HandleMessage
            // and Help skip it and the first registration keeps the text; e.g. a second "help"
            // gets a disabled entry.
            foreach (ICommandInfo commandInfo in m_Commands)
            {
                if (commandInfo.Command == info.Command)
                {
                    info.Enabled = false;
                    break;
                }
            }
            // Returned so the caller can later pass it to UnregisterCommand or grant it to a user.
            m_Commands.Add(info);
            return info;
        }

        public void UnregisterCommand(ICommandInfo commandinfo)
        {
            // The cast needs an object made by RegisterCommand; List.Remove does nothing if it is
            // no longer listed.
            m_Commands.Remove((CommandInfo)commandinfo);
        }

        public void UnregisterCommandsByPlugin(IPlugin plugin)
        {
            // create a copy so we can modify the original
            CommandInfo[] tempcommands = m_Commands.ToArray();
            foreach (CommandInfo info in tempcommands)
            {
                // Compared by reference, so only commands registered with this same plugin object
                // are removed.
                if (info.Plugin == plugin)
                { //go through the registered commands and check if the plugin has commands registered
                    m_Commands.Remove(info); //remove them
                }
            }
        }

        //loads stuff when the plugin is started
        public void Load(IPluginHost host, FileStream settingsfile)
        {

            // initialize member vars
            m_SettingsFile = settingsfile;
            // Needed by AddUIPanel below and by every message the class sends afterwards.
            m_PluginHost = host;

            //register commands
            RegisterCommand("Help", "help", "Usage: {0} [command].\r\n Displays information about a command. With no argument, lists commands.", this, DoCCOMSingleArg);
            // Each callback switches on the Name given here, not on the command text, and {0} in
            // the help text is later filled with the command text.
            RegisterCommand("UserInfo", "info", "Usage: {0} [user].\r\n Displays information about a user. With no argument, displays info about yourself.", this, DoCCOMSingleArg);
            // Split-argument commands take a comma-separated list, so "xban bob, al" acts on each
            // name in turn.
            RegisterCommand("Ban", "xban", "Usage: {0} user.\r\n Bans a user from the chat.", this, DoCCOMSplitArgs);
            RegisterCommand("Unban", "xunban", "Usage: {0} user.\r\n Unbans a user from the chat.", this, DoCCOMSplitArgs);
            RegisterCommand("Kick", "xkick", "Usage: {0} user.\r\n Kicks a user from the chat.", this, DoCCOMSplitArgs);
            RegisterCommand("Status", "status", "Usage: {0}.\r\n Displays status.", this, DoCCOMSingleArg);
            RegisterCommand("KickClear", "xclear", "Usage:  user.\r\n Kicks all non-immune users in the chat.", this, DoCCOMSplitArgs);
            RegisterCommand("BanClear", "xbclear", "Usage:  user.\r\n Bans all non-immune users in the chat.", this, DoCCOMSplitArgs);
            RegisterCommand("LockBan", "lban", "Usage: {0} user.\r\n Lock Bans a user from the chat.", this, DoCCOMSplitArgs);
            RegisterCommand("UnLockBan", "uban", "Usage: {0} user.\r\n Removes a Lock Banned user.", this, DoCCOMSplitArgs);
            RegisterCommand("AddOp", "xop", "Usage: {0} user.\r\n Adds a user to the op list and gives them the default permissions.", this, DoCCOMSplitArgs);
            RegisterCommand("AddLockOp", "lop", "Usage: {0} user.\r\n Lock Ops a user.", this, DoCCOMSplitArgs);
            RegisterCommand("RemoveOp", "xunop", "Usage: {0} user.\r\n Removes a user from the op list.", this, DoCCOMSplitArgs);
            RegisterCommand("RemoveLockOp", "uop", "Usage: {0} user.\r\n Removes a user from the lock op list.", this, DoCCOMSplitArgs);
            RegisterCommand("AddImmune", "ximm", "Usage: {0} user.\r\n Adds a user to the immune list.", this, DoCCOMSplitArgs);
            RegisterCommand("AddLockImmune", "limm", "Usage: {0} user.\r\n Adds a user to the lock immune list.", this, DoCCOMSplitArgs);
            RegisterCommand("RemoveImmune", "xunimm", "Usage: {0} user.\r\n Removes a user from the immune list.", this, DoCCOMSplitArgs);
            RegisterCommand("RemoveLockImmune", "uimm", "Usage: {0} user.\r\n Removes a user from the lock immune list.", this, DoCCOMSplitArgs);
            // Routed to DoCCOMSingleArg because its arguments are separated by spaces, which
            // DoCCOMSplitArgs would strip out.
            RegisterCommand("SetPermissions", "xsp", "Usage: {0} user permissions.\r\n Sets the permissions of a user. Permissions should be given in a list separated by a space, with a + or - preceding each permission", this, DoCCOMSingleArg);
            // The value is given in seconds; DoCCOMSplitArgs turns it into milliseconds for the
            // timer.
            RegisterCommand("BanPause", "xbp", "Usage:  \r\n Changes the BanPause for USER SENT BANS/KICKS/UNBANS.", this, DoCCOMSplitArgs);


            // Each panel gets this instance, and with it the same live lists and dictionaries.
            m_PluginHost.AddUIPanel(this, new PanelCCOMs(this));
            m_PluginHost.AddUIPanel(this, new PanelOps(this));
            m_PluginHost.AddUIPanel(this, new PanelImmunes(this));
            m_PluginHost.AddUIPanel(this, new PanelBansMisc(this));
            m_PluginHost.AddUIPanel(this, new PanelConsole(this));

        }
        /// <summary>
        /// Disposing the timer stops further ticks, so anything still queued is not sent; after the
        /// file is closed SaveSettings can no longer write.
        /// </summary>
        public void Unload()
        {
            m_BanPause.Dispose();
            m_SettingsFile.Close();
        }

        public void SaveSettings()
        {
            // Seeking to 0 and cutting the length to 0 make the new text replace the whole file,
            // not just overwrite its front.
            m_SettingsFile.Seek(0, SeekOrigin.Begin);
            m_SettingsFile.SetLength(0);

            StreamWriter sw = new StreamWriter(m_SettingsFile);
            sw.WriteLine("<settings>");

            sw.WriteLine("<user>");
            sw.WriteLine("");
            // The writer is left open with the stream; what it holds is written out now.
            sw.Flush();
        }
        //commands


        private void DoCCOMSingleArg(ICommandInfo commandinfo, IUserInfo userinfo, string args)
        {
            // Lowercased with every space removed, so an argument "X Ban" becomes "xban";
            // SetPermissions splits the raw args again because it needs the spaces.
            string normalizedArgs = args.ToLower().Replace(" ", "");
            // Switches on the command's Name, so a command whose text differs from the default
            // still reaches the right case.
            switch (commandinfo.Name)
            {
                case "Help":
                    {
                        // With no argument, lists the caller's own permitted commands, not every
                        // registered one.
                        if (normalizedArgs.Length < 1)
                        {
                            StringBuilder sb = new StringBuilder();
                            //Append the command list to the message
                            foreach (ICommandInfo command in userinfo.Permissions)
                            {
                                if (command.Enabled) //only print enabled commands
                                    sb.Append(string.Format("{0}, ", command.Command));
                            }
                            // Drops the trailing ", " left by the last entry; e.g. "help, info, "
                            // becomes "help, info".
                            sb.Remove(sb.Length - 2, 2);
                            m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse YCOP Edition » Command List", sb.ToString(), true);
                        }
                        else
                        {
                            //search for command and show it's message
                            foreach (ICommandInfo command in userinfo.Permissions)
                            {
                                // Matches the exact command text; because spaces were removed from
                                // the argument, "x ban" also finds "xban".
                                if (command.Enabled && command.Command == normalizedArgs)
                                {
                                    // {0} in the help text is filled with the command text, e.g.
                                    // "Usage: xban user.".
                                    m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse YCOP Edition » Help", string.Format(command.Help, command.Command), true);
                                    return;
                                }
                            }
                            m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse YCOP Edition » Error", string.Format("Command \"{0}\" does not exist", normalizedArgs), false);
                        }
                        break;
                    }
                case "UserInfo":
                    {
                        // With no argument the caller's own screen name is used.
                        if (normalizedArgs.Length < 1)
                            normalizedArgs = userinfo.ScreenName;
                        if (normalizedArgs.Length > 0)
                        {
                            //complete the sn. search all users here for a substring
                            string uiUser = normalizedArgs;
                            // Takes the first user present whose name contains the fragment, in
                            // join order; e.g. "al" picks whichever of "alice" and "sally" joined
                            // first.
                            foreach (IUserInfo tempuser in m_UsersHere)
                            {
                                if (uiUser == tempuser.ScreenName || tempuser.ScreenName.Contains(uiUser))
                                {
                                    uiUser = tempuser.ScreenName;
                                    break;
                                }
                            }

                            // A user who is not present is looked up by the text as typed, so
                            // their full normalized name is needed.
                            if (m_Users.ContainsKey(uiUser))
                            {
                                IUserInfo user = m_Users[uiUser];
                                // If the found name does not contain the argument, nothing is
                                // sent.
                                if (user.ScreenName == normalizedArgs || user.ScreenName.Contains(normalizedArgs))
                                {
                                    StringBuilder sb = new StringBuilder();
                                    // Builds a comma-separated list of the user's states; a lock
                                    // is shown only together with its base flag, e.g. "Banned (by
                                    // x, locked by y), ".
                                    if (user.Here)
                                        sb.Append("Here, ");
                                    if (!user.LBanned && user.Banned)
                                        sb.AppendFormat("Banned (by {0}), ", user.BannedBy);
                                    if (user.LBanned && user.Banned)
                                        sb.AppendFormat("Banned (by {0}, locked by {1}), ", user.BannedBy, user.LBannedBy);
                                    if (!user.LImmune && user.Immune)
                                        sb.AppendFormat("Immune (by {0}), ", user.ImmunedBy);
                                    if (user.LImmune && user.Immune)
                                        sb.AppendFormat("Immune (by {0}, locked by {1}), ", user.ImmunedBy, user.LImmunedBy);
                                    if (!user.LOp && user.Op)
                                    {
                                        // Any exception while listing permissions is swallowed, so
                                        // the reply still goes out with whatever was appended
                                        // before it.
                                        try
                                        {
                                            sb.AppendFormat("Op (by {0}), ", user.OppedBy);
                                            sb.Append("Permissions: ");
                                            foreach (ICommandInfo temp in user.Permissions)
                                                sb.AppendFormat("{0} ", temp.Command);
                                        }
                                        catch (Exception) { }
                                    }
                                    if (user.LOp && user.Op)
                                    {
                                        try
                                        {
                                            sb.AppendFormat("Op (by {0}, locked by {1}), ", user.OppedBy, user.LOppedBy);
                                            sb.Append("Permissions: ");
                                            foreach (ICommandInfo temp in user.Permissions)
                                                sb.AppendFormat("{0}", temp.Command);
                                        }
                                        catch (Exception) { }
                                    }
                                    // Sent even when no state applies, in which case the body is
                                    // empty.
                                    m_PluginHost.SendChatMessageByType(string.Format("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse YCOP Edition » Info » {0}", user.ScreenName), sb.ToString(), true);
                                    return;
                                }
                                return;
                            }
                            // Names the completed user, or the fragment itself if no one present
                            // matched.
                            m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse YCOP Edition » Error", string.Format("User {0} not found", uiUser), false);
                        }
                        break;
                    }
                case "SetPermissions":
                    {
                        // The normalized text is used here only to reject an empty argument.
                        if (normalizedArgs.Length > 0)
                        {
                            // Splits the lowercased original text on single spaces; e.g. "bob
                            // +xban -xkick" gives "bob", "+xban" and "-xkick".
                            string[] spArgs = args.ToLower().Split(" ".ToCharArray());
                            if (spArgs.Length >= 2)
                            {
                                // Only the target name is completed against users present; the
                                // permission tokens are used as typed.
                                spArgs[0] = CompleteSN(spArgs[0]);

                                // Only ops can hold permissions; a non-op or unknown name gets an
                                // error instead.
                                if (m_Users.ContainsKey(spArgs[0]) && m_Users[spArgs[0]].Op)
                                {
                                    // Tokens are applied left to right, and each sends its own
                                    // reply, so "+all -xban" grants everything and then takes xban
                                    // back.
                                    for (int i = 1; i < spArgs.Length; i++)
                                    {
                                        // "+all" grants every command and "-all" takes every one
                                        // away.
                                        if (spArgs[i].Substring(1) == "all")
                                            CCOMSetPermissions(spArgs[0], spArgs[i][0] == '+');
                                        else if (spArgs[i][0] == '-') CCOMSetPermission(spArgs[0], spArgs[i].Substring(1), false);
                                        else if (spArgs[i][0] == '+') CCOMSetPermission(spArgs[0], spArgs[i].Substring(1), true);
                                    }
                                }
                                else
                                    m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Error » Unable to set permissions", string.Format("{0} is not an op", spArgs[0]), true);
                            }
                            else
                                m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse YCOP Edition » Error", "Unable to set permissions » not enough arguments", false);
                        }
                        break;
                    }
                case "Status":
                    {
                        StringBuilder sb = new StringBuilder();
                        int nbans = 0, nbansl = 0, numOps = 0, numOpsL = 0, numImmunes = 0, numImmunesL = 0;
                        // Counts flags across every known user, present or not; each flag is
                        // counted on its own, so a lock op appears in both the Ops total and its
                        // locked figure.
                        foreach (KeyValuePair<string, IUserInfo> kvp in m_Users)
                        {
                            if (kvp.Value.Op) numOps++;
                            if (kvp.Value.Immune) numImmunes++;
                            if (kvp.Value.Banned) nbans++;
                            if (kvp.Value.LImmune) numImmunesL++;
                            if (kvp.Value.LOp) numOpsL++;
                            if (kvp.Value.LBanned) nbansl++;
                        }
                        sb.AppendFormat("Ops {0} ({1} locked), Immunes {2} ({3} locked), Bans {4} ({5} locked),",
                        numOps, numOpsL, numImmunes, numImmunesL, nbans, nbansl);
                        // m_UserPause is in milliseconds, and dividing by 1000 shows seconds, e.g.
                        // 2000 shows as 2.
                        sb.AppendFormat(" Total Bans {0}, Total Kicks {1}, BanPause {2},", tbans, tkicks, m_UserPause / 1000d);
                        sb.AppendFormat(" Owner: {0}", m_PluginHost.ChatInfoCCOM.Owner);
                        m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse YCOP Edition » Status", sb.ToString(), true);
                        break;
                    }
                default:
                    {
                        // Reached by any command routed here whose Name has no case above.
                        m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse YCOP Edition »Status » Error", "I dunno how to handle that command yet :(", false);
                        break;
                    }
            }
        }

        private void DoCCOMSplitArgs(ICommandInfo commandinfo, IUserInfo userinfo, string args)
        {
            // Lowercases, removes every space and splits on commas: "Bob, Big Al" gives "bob" and
            // "bigal". An empty argument gives one empty string, which the clear commands depend
            // on.
            string[] sns = args.ToLower().Replace(" ", "").Split(",".ToCharArray());
            foreach (string sn in sns)
            {
                // The switch runs once per name, so a command given several names acts on each.
                switch (commandinfo.Name)
                {
                    case "BanPause":
                        {
                            // Seconds become milliseconds: "2" gives 2000 and "0.5" gives 500. A
                            // value that is not a number, or is not above zero, makes the
                            // conversion or the Interval setter throw, and HandleMessage reports
                            // it.
                            m_UserPause = Convert.ToDouble(sn) * 1000;
                            m_BanPause.Interval = m_UserPause;
                            m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse YCOP Edition » Ban Pause", (m_UserPause / 1000) + " second(s)", false);
                            break;
                        }
                    case "Ban":
                        {
                            // A fragment can match several users present and all of them are
                            // queued, e.g. "al" bans both "alice" and "sally"; with no match the
                            // fragment itself is banned, so an absent user can be banned by full
                            // name.
                            if (sn.Length > 0)
                            {
                                string[] tstr = CompleteSNList(sn);
                                foreach (string screenname in tstr)
                                {
                                    // The issuer's screen name is recorded as BannedBy.
                                    CCOMBan(screenname, userinfo.ScreenName);
                                }
                            }
                            break;
                        }
                    case "Unban":
                        {
                            // Completes against the banned list, not against users present, taking
                            // the first banned name that contains the fragment; with no match the
                            // text as typed is queued.
                            bool found = false;
                            foreach (IUserInfo user in m_Bans)
                            {
                                if (user.ScreenName.Contains(sn))
                                {
                                    CCOMUnban(user.ScreenName);
                                    found = true;
                                    break;
                                }
                            }
                            if (!found)
                                CCOMUnban(sn);
                            break;
                        }
                    case "Kick":
                        {
                            if (sn.Length > 0)
                            {
                                string[] tstr = CompleteSNList(sn);
                                foreach (string screenname in tstr)
                                {
                                    CCOMKick(screenname);
                                }
                            }
                            break;
                        }
                    case "KickClear":
                        {
                            // Acts only on an empty argument. CompleteSNList("") matches every
                            // user present, since every string contains "", so each one goes to
                            // CCOMKickClear, which skips immunes.
                            if (sn.Length < 1)
                            {
                                string[] tstr = CompleteSNList(sn);
                                foreach (string screenname in tstr)
                                {
                                    CCOMKickClear(screenname);
                                }
                            }
                            break;
                        }
                    case "BanClear":
                        {
                            // Same as KickClear, but every non-immune user present is queued for a
                            // ban.
                            if (sn.Length < 1)
                            {
                                string[] tstr = CompleteSNList(sn);
                                foreach (string screenname in tstr)
                                {
                                    CCOMBanClear(screenname);
                                }
                            }
                            break;
                        }
                    case "LockBan":
                        {
                            // These commands complete to one user present, the first match, and
                            // otherwise use the text as typed; the issuer's name is recorded where
                            // the method takes one.
                            CCOMLockBan(CompleteSN(sn), userinfo.ScreenName);
                            break;
                        }
                    case "UnLockBan":
                        {
                            CCOMUnLockBan(CompleteSN(sn), userinfo.ScreenName);
                            break;
                        }
                    case "AddOp":
                        {
                            CCOMAddOp(CompleteSN(sn), userinfo.ScreenName);
                            break;
                        }
                    case "AddLockOp":
                        {
                            CCOMAddLockOp(CompleteSN(sn), userinfo.ScreenName);
                            break;
                        }
                    case "RemoveOp":
                        {
                            // Removal commands record no issuer.
                            CCOMRemoveOp(CompleteSN(sn));
                            break;
                        }
                    case "RemoveLockOp":
                        {
                            CCOMRemoveLockOp(CompleteSN(sn));
                            break;
                        }
                    case "AddImmune":
                        {
                            CCOMAddImmune(CompleteSN(sn), userinfo.ScreenName);
                            break;
                        }
                    case "AddLockImmune":
                        {
                            CCOMAddLockImmune(CompleteSN(sn), userinfo.ScreenName);
                            break;
                        }

                    case "RemoveImmune":
                        {
                            CCOMRemoveImmune(CompleteSN(sn));
                            break;
                        }

                    case "RemoveLockImmune":
                        {
                            CCOMRemoveLockImmune(CompleteSN(sn));
                            break;

                        }
                }
            }
        }


        /// <summary>
        /// Does nothing; a failed kick is neither counted nor announced.
        /// </summary>
        public void HandleKickFailed(string screenname)
        {
        }

        public void HandleClearFailed(string screenname)
        {
        }

        /// <summary>
        /// Counts the kick for Status and announces the name.
        /// </summary>
        public void HandleKick(string screenname)
        {
            tkicks += 1;
            m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Kick", screenname, false);
        }

        public void HandleClear(string screenname)
        {
        }

        public void HandleBan(string screenname)
        {
            // Creates the record if needed, so a ban of a name never seen is still tracked.
            UserInfo user = GetOrAddUser(screenname);
            tbans += 1;
            user.m_Banned = true;
            // A user who is banned again stays in m_Bans once, so one unban takes them out.
            if (!m_Bans.Contains(user))
                m_Bans.Add(user);
            // The number shown counts users currently flagged banned, not the session total tbans;
            // e.g. with three banned, unbanning one and banning another shows #3.
            int numBans = 0;
            foreach (KeyValuePair<string, IUserInfo> kvp in m_Users)
            {
                if (kvp.Value.Banned) numBans++;
            }
            m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Ban", string.Format("{0} » #{1}", screenname, numBans), false);
        }

        public void HandleBanFailed(string screenname)
        {
        }

        public void HandleUnban(string screenname)
        {
            // Only known users are updated; an unban for a name with no record sends nothing.
            if (m_Users.ContainsKey(screenname))
            {
                UserInfo user = (UserInfo)m_Users[screenname];
                user.m_Banned = false;
                m_Bans.Remove(m_Users[screenname]);
                m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Unban", screenname, false);
            }
        }

        public void HandleUnbanFailed(string screenname)
        {
            m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse YCOP Edition » Error » Unban failed", screenname, false);
        }

        public void HandleMessage(string screenname, string message)
        {
            // Normalized the same way as the keys of m_Users so the lookup below can match.
            screenname = screenname.ToLower().Replace(" ", "");

            //uses the message handler to scan for commands
            if (!screenname.Equals(m_PluginHost.ClientCCOM.ScreenName) && m_Users.ContainsKey(screenname))
            {
                // Only known users who are ops can run commands, and messages under the client's
                // own screen name are skipped, so the plugin's own replies are never parsed.
                IUserInfo user = m_Users[screenname];
                if (user.Op)
                {
                    //remove any HTML or XML tags
                    message = Regex.Replace(message, "<(.|\\n)*?>", string.Empty);
                    // Tags are stripped first, so a message wrapped in font tags still starts with
                    // the command text.
                    ICommandInfo command = null;
                    //search for the command with a command the matches the beginning of the message
                    foreach (ICommandInfo temp in m_Commands)
                    {
                        // Prefix match on the first enabled command in registration order, with
                        // the length check guarding Substring; e.g. "helpme" matches "help" with
                        // the argument "me".
                        if (temp.Enabled && message.Length >= temp.Command.Length && message.Substring(0, temp.Command.Length) == temp.Command)
                        {
                            command = temp;
                            break;
                        }
                    }
                    if (command != null) //command found?
                    {
                        // An op without this command gets an error naming them and the command.
                        if (user.Permissions.Contains(command)) //user has permission?
                        {
                            // The argument is everything after the command text, with leading
                            // spaces trimmed; e.g. "xban bob, al" gives "bob, al".
                            string args = message.Substring(message.IndexOf(command.Command) + command.Command.Length).TrimStart(" ".ToCharArray()); //get the arg list for the command
                            // Any exception from the callback is caught and reported with the
                            // command text, so message handling carries on.
                            try
                            {
                                command.Callback(command, user, args); //call the command's callback
                            }
                            catch (Exception)
                            { m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse YCOP Edition » Error", string.Format("Exception while executing callback for {0}", command.Command), false); }
                        }
                        else //need permission
                        {
                            m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse YCOP Edition » Error", string.Format("{0} does not have permission to use {1}", screenname, command.Command), false);
                        }
                    }
                }
            }
        }

        public void HandleUserJoin(string screenname)
        {
            // GetOrAddUser normalizes the name, so a join and a later leave reach the same record.
            UserInfo user = GetOrAddUser(screenname);
            user.m_Here = true;
            // A user who joins twice is still listed once, so one leave takes them out.
            try { if (!m_UsersHere.Contains(user)) m_UsersHere.Add(user); }
            catch (Exception) { }
        }

        public void HandleUserLeave(string screenname)
        {
            // Keyed as HandleUserJoin keys it (GetOrAddUser).
            screenname = screenname.ToLower().Replace(" ", "");
            try
            {
                // A leave for a name with no record is ignored.
                if (m_Users.ContainsKey(screenname))
                {
                    UserInfo user = (UserInfo)m_Users[screenname];
                    user.m_Here = false;
                    m_UsersHere.Remove(m_Users[screenname]);
                }
            }
            catch (Exception) { }
        }

        public void HandleChatJoin(IChatInfo chatinfo)
        {
        }

        public void HandleChatLeave(IChatInfo chatinfo, LeaveReason reason)
        {
            // Leaving the chat clears presence: the list, and each user's Here flag.
            foreach (IUserInfo user in m_UsersHere)
                ((UserInfo)user).m_Here = false;
            m_UsersHere.Clear();
        }

        /// <summary>
        /// Lowercases and removes spaces, so "Big Al" becomes "bigal"; the stored ScreenName is
        /// this normalized form, so it also serves as the key.
        /// </summary>
        internal UserInfo GetOrAddUser(string screenname)
        {
            screenname = screenname.ToLower().Replace(" ", "");
            if (m_Users.ContainsKey(screenname))
                return (UserInfo)m_Users[screenname];
            else
            {
                UserInfo user = new UserInfo();
                user.m_ScreenName = screenname;
                m_Users.Add(screenname, user);
                return user;
            }
        }

        /// <summary>
        /// Same normalization as GetOrAddUser, but returns null rather than creating a record.
        /// </summary>
        internal UserInfo GetUser(string screenname)
        {
            screenname = screenname.ToLower().Replace(" ", "");
            if (m_Users.ContainsKey(screenname))
                return (UserInfo)m_Users[screenname];
            else
                return null;
        }

        /// <summary>
        /// Returns the first user present whose name contains the fragment, in join order, else the
        /// fragment unchanged; an empty fragment matches the first user present. The fragment is
        /// not normalized here, so callers pass text already lowercased without spaces.
        /// </summary>
        internal string CompleteSN(string screenname)
        {
            foreach (UserInfo user in m_UsersHere)
            {
                if (user.ScreenName.Contains(screenname)) { return user.ScreenName; }
            }
            return screenname;
        }

        /// <summary>
        /// Like CompleteSN but returns every match, and never an empty array, since the fragment
        /// itself is returned when nothing matches; an empty fragment returns all users present.
        /// </summary>
        internal string[] CompleteSNList(string screenname)
        {
            List<string> tname = new List<string>();
            foreach (UserInfo user in m_UsersHere)
            {
                if (user.ScreenName.Contains(screenname))
                {
                    tname.Add(user.ScreenName);
                }
            }
            if (tname.Count < 1) { tname.Add(screenname); }
            return tname.ToArray();
        }

        /// <summary>
        /// The record is created before the length check, so a name that is turned down still gets
        /// an entry in m_Users.
        /// </summary>
        public void CCOMAddOp(string screenname, string oppedby)
        {
            UserInfo user = GetOrAddUser(screenname);
            // Names under three characters are ignored without a reply.
            if (screenname.Length < 3)
                return;
            else if (user.Op)
                m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse YCOP Edition » Error » Already an Op", string.Format("{0}", user.ScreenName), false);
            else
            {
                ListOps.Add(screenname);
                user.m_Op = true;
                // A new list, so later changes to this op's permissions leave m_DefaultPermissions
                // and other ops untouched.
                user.m_Permissions = new List<ICommandInfo>(m_DefaultPermissions);
                user.m_OppedBy = oppedby;
                foreach (ICommandInfo temp in m_Commands)
                {
                    if (temp.Name == "Help")
                        user.Permissions.Add(temp);
                    if (temp.Name == "UserInfo")
                        user.Permissions.Add(temp);
                }
                m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse YCOP Edition » Add Op", screenname, false);
            }
        }


        /// <summary>
        /// A lock op must already be an op; the lock makes CCOMRemoveOp refuse until
        /// CCOMRemoveLockOp clears it.
        /// </summary>
        public void CCOMAddLockOp(string screenname, string loppedby)
        {
            UserInfo user = GetOrAddUser(screenname);
            if (screenname.Length < 3)
                return;
            else if (!user.Op)
                m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse YCOP Edition » Error » Not an Op", string.Format("{0} ", user.ScreenName), false);
            else if (user.LOp)
                m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse YCOP Edition » Error » Already a Lock Op", string.Format("{0} ", user.ScreenName), false);
            else
            {
                ListLockOps.Add(screenname);
                user.m_LOp = true;
                user.m_LOppedBy = loppedby;
                m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse YCOP Edition » Add Lock Op", screenname, false);
            }
        }

        public void CCOMRemoveOp(string screenname)
        {
            // A lock op cannot be removed until the lock is cleared; the name must match the key
            // exactly.
            if (m_Users.ContainsKey(screenname))
                if (m_Users[screenname].LOp)
                {
                    m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse YCOP Edition » Error » Cannot Remove Op", screenname + " is lock oped", false);
                    return;
                }
            if (m_Users.ContainsKey(screenname) && m_Users[screenname].Op)
            {
                ListOps.Remove(screenname);
                UserInfo user = (UserInfo)m_Users[screenname];
                user.m_Op = false;
                // Permissions stay as they were; CCOMAddOp replaces them if the user is opped
                // again.
                user.m_OppedBy = null;
                m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse YCOP Edition » Remove Op", user.ScreenName, false);
            }
            else
                m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse YCOP Edition » Error » Not an Op", string.Format("{0}", screenname), false);
        }

        public void CCOMRemoveLockOp(string screenname)
        {
            // Clears only the lock; the user stays an op.
            if (m_Users.ContainsKey(screenname) && m_Users[screenname].LOp)
            {
                ListLockOps.Remove(screenname);
                UserInfo user = (UserInfo)m_Users[screenname];
                user.m_LOp = false;
                user.m_LOppedBy = null;
                m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse YCOP Edition » Remove Lock Op", user.ScreenName, false);
            }
            else
                m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse YCOP Edition » Error » Not a Lock Op", string.Format("{0}", screenname), false);
        }

        public void CCOMSetPermission(string screenname, string command, bool allowed)
        {
            // The reply goes out even when nothing changed, with an empty body, as when the
            // command text matches no registered command.
            if (m_Users.ContainsKey(screenname) && m_Users[screenname].Op)
            {
                StringBuilder sb = new StringBuilder();
                UserInfo user = (UserInfo)m_Users[screenname];
                // Finds the command by its text. A '+' adds it if missing, a '-' removes it if
                // present, otherwise it does nothing. The reply lists only what changed.
                foreach (CommandInfo c in m_Commands)
                {
                    if (c.Command == command)
                    {
                        if (allowed && !user.m_Permissions.Contains(c))
                        {
                            user.m_Permissions.Add(c);
                            sb.Append("+" + c.Command + " ");
                            break;
                        }
                        else if (!allowed && user.m_Permissions.Contains(c))
                        {
                            user.m_Permissions.Remove(c);
                            sb.Append("-" + c.Command + " ");
                            break;
                        }
                        break;
                    }
                }
                m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse YCOP Edition » Set Permissions » " + user.ScreenName, sb.ToString(), false);
            }
            else
                m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse YCOP Edition » Error » Cannot set permissions", string.Format("{0} is not an op", screenname), false);
        }

        public void CCOMSetPermissions(string screenname, bool allowed)
        {
            if (m_Users.ContainsKey(screenname) && m_Users[screenname].Op)
            {
                StringBuilder sb = new StringBuilder();
                UserInfo user = (UserInfo)m_Users[screenname];
                // Every command is granted, or every one taken away.
                foreach (CommandInfo c in m_Commands)
                {
                    if (allowed && !user.m_Permissions.Contains(c))
                    {
                        user.m_Permissions.Add(c);
                        sb.Append("+" + c.Command + " ");
                    }
                    else if (!allowed && user.m_Permissions.Contains(c))
                    {
                        user.m_Permissions.Remove(c);
                    }
                }
                // The reply names no commands, only that all were set.
                m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse YCOP Edition", "Set Permissions » All", false);
            }
            else
                m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse YCOP Edition » Error » Cannot set permissions", string.Format("{0} is not an op", screenname), false);
        }

        public void CCOMAddImmune(string screenname, string immunedby)
        {
            // As in CCOMAddOp, the record is created before the three-character check.
            UserInfo user = GetOrAddUser(screenname);
            if (screenname.Length < 3)
                return;
            else if (!user.Immune)
            {
                ListImmunes.Add(screenname);
                user.m_Immune = true;
                user.m_ImmunedBy = immunedby;
                m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse YCOP Edition » Add Immune", user.ScreenName, false);
            }
            else
                m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse YCOP Edition » Error » Already Immune", user.ScreenName, false);
        }

        public void CCOMAddLockImmune(string screenname, string limmunedby)
        {
            // The user must be immune already; the lock makes CCOMRemoveImmune refuse until
            // CCOMRemoveLockImmune clears it.
            UserInfo user = GetOrAddUser(screenname);
            if (screenname.Length < 3)
                return;
            else if (!user.Immune)
                m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse YCOP Edition » Cannot Lock Immune", user.ScreenName + " is not immune", false);
            else if (!user.LImmune && user.Immune)
            {
                ListLockImmunes.Add(screenname);
                user.m_LImmune = true;
                user.m_LImmunedBy = limmunedby;
                m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse YCOP Edition »Add Lock Immune", user.ScreenName, false);
            }
            else
                m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse YCOP Edition »Error » Already Lock Immune", user.ScreenName, false);
        }
        public void CCOMRemoveImmune(string screenname)
        {
            if (m_Users.ContainsKey(screenname))
                if (m_Users[screenname].LImmune)
                {
                    m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse YCOP Edition » Cannot Remove Immune", screenname + " » is lock immuned", false);
                    return;
                }
            // Clears immunity and who granted it; the name must match the key exactly.
            if (m_Users.ContainsKey(screenname) && m_Users[screenname].Immune)
            {
                ListImmunes.Remove(screenname);
                UserInfo user = (UserInfo)m_Users[screenname];
                user.m_Immune = false;
                user.m_ImmunedBy = null;
                m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse YCOP Edition » Remove Immune", user.ScreenName, false);
            }
            else
                m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse YCOP Edition » Error", string.Format("Not Immune » {0}", screenname), false);
        }

        public void CCOMRemoveLockImmune(string screenname)
        {
            // Clears only the lock; the user stays immune.
            if (m_Users.ContainsKey(screenname) && m_Users[screenname].LImmune)
            {
                ListLockImmunes.Remove(screenname);
                UserInfo user = (UserInfo)m_Users[screenname];
                user.m_LImmune = false;
                user.m_LImmunedBy = null;
                m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse YCOP Edition » Remove Lock Immune", user.ScreenName, false);
            }
            else
                m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse YCOP Edition » Error", string.Format("Not Lock Immune » {0}", screenname), false);
        }
        public void CCOMBan(string screenname, string bannedby)
        {
            // Immune users are skipped without a reply. The ban is only queued here; Banned is set
            // when HandleBan runs, so Status and UserInfo show the user as banned only from then
            // on.
            if (m_Users.ContainsKey(screenname) && m_Users[screenname].Immune)
                return;

            UserInfo user = GetOrAddUser(screenname);
            user.m_BannedBy = bannedby;
            // lock(this) is the same monitor that the Synchronized Banpause_event holds, so adding
            // a name never overlaps the timer removing one.
            lock (this) m_BanQueue.Add(screenname);
        }

        public void CCOMUnban(string screenname)
        {
            // A lock-banned user cannot be unbanned; any other name is queued, whether or not it
            // is known to be banned.
            if (m_Users.ContainsKey(screenname) && m_Users[screenname].LBanned)
                m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse YCOP Edition » Cannot unban", screenname + " is lock banned", false);
            else
                lock (this) m_UnbanQueue.Add(screenname);
        }

        public void CCOMKick(string screenname)
        {
            // Immune users are skipped without a reply; others are queued, even if they are not
            // present.
            if (m_Users.ContainsKey(screenname) && m_Users[screenname].Immune)
                return;
            lock (this) m_KickQueue.Add(screenname);
        }

        public void CCOMKickClear(string screenname)
        {
            // Same checks as CCOMKick, feeding the same kick queue.
            if (m_Users.ContainsKey(screenname) && m_Users[screenname].Immune)
                return;
            lock (this) m_KickQueue.Add(screenname);
        }

        public void CCOMBanClear(string screenname)
        {
            // Queues a ban without recording BannedBy, unlike CCOMBan.
            if (m_Users.ContainsKey(screenname) && m_Users[screenname].Immune)
                return;
            lock (this) m_BanQueue.Add(screenname);
        }

        public void CCOMClose()
        {
            // The announcement is sent before SendClose is called.
            m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse YCOP Edition", "Chat Close", false);
            m_PluginHost.SendClose();
        }

        public void CCOMLockBan(string screenname, string lbannedby)
        {
            // Only a user already marked banned can be lock banned; for anyone else nothing
            // happens and no reply is sent.
            UserInfo user = GetOrAddUser(screenname);
            if (user.m_LBanned)
                m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse YCOP Edition » Error » Already lock banned", string.Format("{0}", user.ScreenName), false);
            else if (user.Banned)
            {
                user.m_LBanned = true;
                user.m_LBannedBy = lbannedby;
                m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse YCOP Edition » Add Lock Ban", screenname, false);
            }
        }

        public void CCOMUnLockBan(string screenname, string lbannedby)
        {
            // Clears the lock but leaves the user banned, so an ordinary unban is still needed
            // afterwards.
            UserInfo user = GetOrAddUser(screenname);

            if (user.LBanned)
            {
                user.m_LBanned = false;
                m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse YCOP Edition » Remove Lock Ban", screenname, false);
            }
            else
                m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse YCOP Edition » Cannot Unlock Ban", screenname + " is not lock banned", false);
        }

        /// <summary>
        /// Runs on each timer tick and sends at most one queued action: a kick if any is queued,
        /// else an unban, else a ban. Kicks therefore always go ahead of unbans, and unbans ahead
        /// of bans. Each loop removes its item and returns at once, so the enumerator never
        /// advances past a changed list. Ticks come on pool threads, one millisecond apart at
        /// first, so they run one at a time, or a slow send would see its name again; the
        /// commands that queue names take the same lock.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void Banpause_event(Object source, ElapsedEventArgs e)
        {
            // Acts only on ticks from m_BanPause; a call with any other source does nothing.
            if (source == m_BanPause)
            {
                foreach (string screenname in m_KickQueue)
                {
                    m_PluginHost.SendKick(screenname);
                    m_KickQueue.Remove(screenname);
                    return;
                }
                foreach (string screenname in m_UnbanQueue)
                {
                    m_PluginHost.SendUnban(screenname);
                    m_UnbanQueue.Remove(screenname);
                    return;
                }
                foreach (string screenname in m_BanQueue)
                {
                    m_PluginHost.SendBan(screenname);
                    m_BanQueue.Remove(screenname);
                    return;
                }
            }
        }

        //properties
        public void ShowProperties()
        {

        }
    }
}
