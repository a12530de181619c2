/*
 * Moderates a chat room through host hooks: each chat message and each join is checked against
 * rule sets, and any match is either banned at once or queued. A timer drains those queues one
 * kick or ban per tick, with kicks first. Chat commands edit the rule sets, and all rule text and
 * screen names are lowered and stripped of spaces so that lookups line up. The hooks and the timer
 * handler are synchronized on the instance, so queue changes never overlap. Load must run before
 * any hook or command, because it creates the dictionaries and the panel they read. The second
 * namespace adds a bit-flag enum for SNAC header flags.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;
using System.Timers;

using LighthouseShared;
using Oscar5Plugin;

namespace SimpleAutoban {
    /// <summary>
    /// Plug-in object the host loads. The constructor starts the queue timer, Load wires up hooks
    /// and commands, and Unload releases the timer and settings stream.
    /// </summary>
    public class SimpleAB : IPlugin, IGeneralPlugin
    {

        #region Properties

        //publics
        public IPluginHost m_PluginHost;
        /// <summary>
        /// Kept from Load only so that Unload can close it.
        /// </summary>
        public FileStream m_SettingsFile;
        /// <summary>
        /// Each rule dictionary maps a value to itself, so ContainsKey gives a quick duplicate
        /// check. The matching list (ListAutobans, ListPartialAutobans, ListAutokicks, ListWordbans)
        /// is added to and removed from in step with it.
        /// </summary>
        public Dictionary<string, string> m_Autobans;
        public Dictionary<string, string> m_PartialAutobans;
        public Dictionary<string, string> m_Autokicks;
        public Dictionary<string, string> m_PartialAutokicks;
        public Dictionary<string, string> m_Wordbans;
        /// <summary>
        /// These lists hold the same values as the dictionaries, in the order they were added. The
        /// dictionaries give the duplicate check, and removal takes the value out of both.
        /// </summary>
        public List<string> ListAutobans;
        public List<string> ListPartialAutobans;
        public List<string> ListAutokicks;
        public List<string> ListWordbans;

        //refs
        public PanelAutoban m_Panel;

        //IPlugin
        public string Name
        {
            get { return "SimpleAutoban"; }
        }

        public Version Version
        {
            get { return new Version("1.0"); }
        }

        public string Description
        {
            get { return "Basic autobanning plugin. Bans ghosters! :)"; }
        }

        #endregion


        /// <summary>
        /// Creates the queues and rule lists and starts the timer before Load has run. Early ticks
        /// find both queues empty and send nothing.
        /// </summary>
        public SimpleAB()
        {
            BanPause = new System.Timers.Timer();
            // Interval is in milliseconds. This starting value stays in effect until an
            // AutoBanPause command replaces it, and it is not taken from UserPause.
            this.BanPause.Interval = 0.001;
            this.BanPause.Start();
            // The handler is attached after Start. Any tick that elapses before this line has no
            // handler to run.
            this.BanPause.Elapsed += new ElapsedEventHandler(this.Banpause_event);
            this.BanQueue = new List<string>();
            this.KickQueue = new List<string>();
            this.ListAutobans = new List<string>();
            this.ListPartialAutobans = new List<string>();
            this.ListAutokicks = new List<string>();
            this.ListWordbans = new List<string>();
        }

        #region Functions

        /// <summary>
        /// Builds the rule dictionaries, adds the panel, then registers the hooks and commands. The
        /// hooks read m_Panel and the dictionaries, so those are created before registration.
        /// </summary>
        public void Load(IPluginHost host, FileStream settingsfile)
        {
            m_PluginHost = host;
            m_SettingsFile = settingsfile;



            m_Autobans = new Dictionary<string, string>();
            m_PartialAutobans = new Dictionary<string, string>();
            m_Autokicks = new Dictionary<string, string>();
            m_PartialAutokicks = new Dictionary<string, string>();
            m_Wordbans = new Dictionary<string, string>();

            m_Panel = new PanelAutoban(this);
            m_PluginHost.AddUIPanel(this, m_Panel);

            m_PluginHost.RegisterChatMessageHook(this, this.ChatMessage_Callback);
            m_PluginHost.RegisterChatUserJoinHook(this, this.ChatUserJoined_Callback);

            // Wordban commands go to the single-argument handler, so the whole argument is one
            // wordban, commas included.
            m_PluginHost.RegisterCommand("AddWordban", "xaw", "Add wordban", this, DoCCOMSingleArg);
            m_PluginHost.RegisterCommand("RemoveWordban", "xunaw", "Remove wordban", this, DoCCOMSingleArg);

            // Ban, kick and pause commands go to the comma-splitting handler, so one command can
            // carry several names.
            m_PluginHost.RegisterCommand("AddAutoban", "xab", "Add autoban", this, DoCCOMSplitArgs);
            m_PluginHost.RegisterCommand("RemoveAutoban", "xunab", "Remove autoban", this, DoCCOMSplitArgs);

            m_PluginHost.RegisterCommand("AddAutokick", "xak", "Add autokick", this, DoCCOMSplitArgs);
            m_PluginHost.RegisterCommand("RemoveAutokick", "xunak", "Remove autokick", this, DoCCOMSplitArgs);
            m_PluginHost.RegisterCommand("AutoBanPause", "xap", "Usage:  \r\n" +
                                                                    " Changes the BanPause for Autokick and Autoban.", this, DoCCOMSplitArgs);
            

            
        }

        /// <summary>
        /// Passes the raw argument on unchanged. The CCOM methods do their own lowering and space
        /// removal.
        /// </summary>
        void DoCCOMSingleArg(ICommandInfo commandinfo, IUserInfo userinfo, string args)
        {
            switch (commandinfo.Name)
            {
                case "AddWordban":
                    this.CCOMAddWordban(args);
                    break;
                case "RemoveWordban":
                    this.CCOMRemoveWordban(args);
                    break;
            }
        }

        void DoCCOMSplitArgs(ICommandInfo commandinfo, IUserInfo userinfo, string args)
        {
            // Lowers the text, removes every space, then splits on commas. For example, "Bad One,
            // x" becomes "badone" and "x". An empty piece, as in "a,,b", is still passed on, and
            // the add or remove methods report its zero length.
            string[] splargs = args.ToLower().Replace(" ", "").Split(",".ToCharArray());
            // The command name is checked again for every piece, so each comma-separated value is
            // handled on its own.
            foreach (string arg in splargs)
            {
                switch (commandinfo.Name)
                {
                    case "AutoBanPause":

                        // Empty pieces are skipped here, so a trailing comma leaves the interval
                        // as it was.
                        if (arg.Length > 0)
                        {
                            UserPause = Convert.ToDouble(arg) * 1000;
                            BanPause.Interval = UserPause;
                            m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ AutoBan Pause", UserPause / 1000 + " second(s)");
                        }
                        break;

                    case "AddAutoban":
                        this.CCOMAddAutoban(arg);
                        break;
                    case "RemoveAutoban":
                        this.CCOMRemoveAutoban(arg);
                        break;
                    case "AddAutokick":
                        this.CCOMAddAutokick(arg);
                        break;
                    case "RemoveAutokick":
                        this.CCOMRemoveAutokick(arg);
                        break;

                }
            }
        }

        /// <summary>
        /// Runs for every chat message. Absent senders are banned at once without going through the
        /// queue. Wordban matches are queued. It always returns false. It holds the plug-in's lock,
        /// as the timer takes from the queues on other threads.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public bool ChatMessage_Callback(IChatInfo chatinfo, ref string screenname, ref string message)
        {
            
            // Writes the normalized name back through the ref parameter, so the caller also sees
            // it lowered and without spaces.
            screenname = screenname.ToLower().Replace(" ", "");


            IUserInfo uinfo=null;
            // The key uses the same lowered, space-free form as the host's user list lookup here.
            bool found = m_PluginHost.CCOMPlugin.List_Users.TryGetValue(screenname, out uinfo);

            // No user record is found, so the ban is sent straight away rather than queued, and
            // the immunity check is never reached.
            if (found == false)
            {
                this.m_PluginHost.SendBan(screenname); //We didnt find user info which means the user isn't in the room.  Ghosting.
            }
            else if (uinfo.Here == false)
            {
                    // A user who is known but not present is banned only when not immune.
                    if (uinfo.Immune == false)
                    {
                        this.m_PluginHost.SendBan(screenname);
                    }

            }

            if (m_Panel.checkEnableWordban.Checked == true)
            {
                // Removes every tag from < to the nearest >, across newlines, before matching. For
                // example, "<b>spam</b>" becomes "spam". Because message is passed by ref, the
                // stripped text goes back to the caller.
                message = Regex.Replace(message, "<(.|\\n)*?>", string.Empty);

                // If the lookup failed, uinfo is null. The test of found short-circuits before
                // Immune is read, so users not found are never treated as immune.
                if (!(found == true && uinfo.Immune == true))
                {
                    // Wordbans are stored without spaces while the message keeps them. A wordban
                    // added as "two words" is stored as "twowords" and only matches text written
                    // with no space.
                    foreach (string s in this.m_Wordbans.Values)
                    {
                        // Wordbans are kept in lower case, so the message is compared in lower case.
                        if (message.ToLower().Contains(s) == true)
                        {
                            // The break queues the sender once per message. Later messages can
                            // queue the same name again, because the list allows duplicates.
                            this.BanQueue.Add(screenname);
                            break;
                        }
                    }
                }

            }

            // The plug-in always returns false here, whatever it matched.
            return false;
        }

        /// <summary>
        /// Runs when a user joins. It checks rules in a fixed order and queues at most one action,
        /// returning on the first match. Like the message hook, it holds the plug-in's lock.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public bool ChatUserJoined_Callback(IChatInfo chatinfo, ref string screenname)
        {
            
            // Normalizes the name the same way rules are stored, so exact and partial matches
            // compare like with like.
            screenname = screenname.ToLower().Replace(" ", "");

            // Uses the indexer, not TryGetValue. A name missing from the host's user list throws
            // KeyNotFoundException here.
            IUserInfo uinfo = m_PluginHost.CCOMPlugin.List_Users[screenname];

            if (uinfo.Immune == false)
            {
                // Ban-all mode queues every joiner who is not immune and skips all list rules and
                // the numeric check.
                if (m_Panel.radioBanAll.Checked == true)
                {
                    this.BanQueue.Add(screenname);
                    return false;
                }
                else if (m_Panel.radioBanList.Checked == true)
                {
                    // List mode checks in this order: exact autoban, exact autokick, partial
                    // autoban, partial autokick. Because of that order, a name that is both an
                    // exact autokick and an exact autoban is banned.
                    if (m_Autobans.ContainsKey(screenname))
                    {
                        this.BanQueue.Add(screenname);
                        return false;
                    }
                    else if (m_Autokicks.ContainsKey(screenname))
                    {
                        this.KickQueue.Add(screenname);
                        return false;
                    }
                    else
                    {
                        foreach (string s in this.m_PartialAutobans.Values)
                        {
                            // Substring match. The partial "bot" catches "chatbot7". An empty
                            // partial, stored when checkAllowABStar permits it, matches every
                            // name.
                            if (screenname.Contains(s))
                            {
                                this.BanQueue.Add(screenname);
                                return false;
                            }
                        }
                        foreach (string s in this.m_PartialAutokicks.Values)
                        {
                            if (screenname.Contains(s))
                            {
                                this.KickQueue.Add(screenname);
                                return false;
                            }
                        }
                    }
                }

                // This numeric check is reached only if no list rule returned earlier. It runs
                // whether or not either radio button is checked.
                uint icq;
                if (m_Panel.checkBanICQ.Checked == true)
                {
                    // A name made only of digits that fits in a uint is banned. "12345678" parses,
                    // while "123abc" and anything above 4294967295 do not.
                    if (UInt32.TryParse(screenname, out icq) == true)
                    {
                        this.BanQueue.Add(screenname);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// A star marks a partial rule. Every star is removed and the rest goes in the partial set.
        /// Without a star the name goes in the exact set.
        /// </summary>
        public void CCOMAddAutoban(string autoban)
        {
            autoban = autoban.ToLower().Replace(" ", "");
            if (autoban.Contains("*"))
            {
                // "*bad*" and "b*ad" both become "bad". A lone "*" becomes an empty string.
                autoban = autoban.Replace("*", "");
                // An empty partial is accepted only when the panel's checkAllowABStar box is
                // ticked. In the join hook it then matches every name.
                if (autoban.Length > 0 || m_Panel.checkAllowABStar.Checked==true)
                {
                    if (!m_PartialAutobans.ContainsKey(autoban))
                    {
                        this.ListPartialAutobans.Add(autoban);
                        m_PartialAutobans.Add(autoban, autoban);
                        // The echo puts the star back so the reply shows which kind of rule was
                        // added.
                        m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse QUAROVIK Edition » Add Autoban", "*" + autoban,true);
                    }
                    else
                    {
                        m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse QUAROVIK Edition » Error » Cannot add autoban", autoban + " is already an autoban",true);
                    }
                }
                else
                {
                    m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse QUAROVIK Edition » Error", "Cannot add autoban of 0 length");
                }
            }
            else
            {
                // The exact branch always rejects an empty name, whatever the checkbox says.
                if (autoban.Length > 0)
                {
                    if (!m_Autobans.ContainsKey(autoban))
                    {
                        m_Autobans.Add(autoban, autoban);
                        this.ListAutobans.Add(autoban);
                        m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse QUAROVIK Edition » Add Autoban" ,autoban,true);
                    }
                    else
                    {
                        m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse QUAROVIK Edition » Error » Cannot add autoban", autoban + " is already an autoban",true);
                    }
                }
                else
                {
                    m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse QUAROVIK Edition » Error", "Cannot add autoban of 0 length");
                }
            }
            
        }

        /// <summary>
        /// Follows the same normalization and star test as CCOMAddAutoban. Only star-free names are
        /// stored, and starred input gets an error reply on every branch.
        /// </summary>
        public void CCOMAddAutokick(string autokick)
        {
            autokick = autokick.ToLower().Replace(" ", "");
            if (autokick.Contains("*"))
            {
                autokick = autokick.Replace("*", "");
                if (autokick.Length > 0 || m_Panel.checkAllowABStar.Checked==true)
                {
                    if (!m_PartialAutokicks.ContainsKey(autokick))
                    {
                        m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse QUAROVIK Edition » Error", "Cannot Add Partial Autokicks",true);
                    }
                    else
                    {
                        m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse QUAROVIK Edition » Error", "Cannot Add Partial Autokicks",true);
                    }
                }
                else
                {
                    m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse QUAROVIK Edition » Error", "Cannot Add Partial Autokicks");
                }
            }
            else
            {
                if (autokick.Length > 0)
                {
                    // The dictionary check guards the list too, so the two never disagree after an
                    // add.
                    if (!m_Autokicks.ContainsKey(autokick))
                    {
                        m_Autokicks.Add(autokick, autokick);
                        this.ListAutokicks.Add(autokick);
                        m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse QUAROVIK Edition » Add Autokick",autokick,true);
                    }
                    else
                    {
                        m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse QUAROVIK Edition » Error » Cannot add autokick", autokick + " is already an autokick",true);
                    }
                }
                else
                {
                    m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse QUAROVIK Edition » Error", "Cannot add autokick of 0 length");
                }
            }
            
        }        

        /// <summary>
        /// Only looks in the exact autokick set. The name is normalized first, so "Some One"
        /// removes "someone".
        /// </summary>
        public void CCOMRemoveAutokick(string autokick)
        {
            autokick = autokick.ToLower().Replace(" ", "");
            if (autokick.Length > 0)
            {
                if (m_Autokicks.ContainsKey(autokick))
                {
                    m_Autokicks.Remove(autokick);
                    this.ListAutokicks.Remove(autokick);
                    m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse QUAROVIK Edition » Remove Autokick", autokick);
                }
                else
                {
                    m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse QUAROVIK Edition » Error", "Cannot remove partial autokick » not in list",true);
                }
            }
            else
            {
                m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse QUAROVIK Edition » Error", "Cannot remove autokick of 0 length");
            }
            
        }
        /// <summary>
        /// The star decides which set is searched. "bad" removes only the exact rule "bad", and
        /// "*bad" removes only the partial rule "bad".
        /// </summary>
        public void CCOMRemoveAutoban(string autoban)
        {
            autoban = autoban.ToLower().Replace(" ", "");
            if (autoban.Contains("*"))
            {
                autoban = autoban.Replace("*", "");
                // Uses the same empty-partial rule as adding, so a lone "*" can remove the empty
                // partial only while checkAllowABStar is ticked.
                if (autoban.Length > 0 || m_Panel.checkAllowABStar.Checked==true)
                {
                    if (m_PartialAutobans.ContainsKey(autoban))
                    {
                        // Removal goes through both the list and the dictionary, which keeps them
                        // in step.
                        ListPartialAutobans.Remove(autoban);
                        m_PartialAutobans.Remove(autoban);
                        m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse QUAROVIK Edition » Remove Partial Autoban", "*" + autoban);
                    }
                    else
                    {
                        m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse QUAROVIK Edition » Error", "Cannot remove partial autoban » not in list",true);
                    }
                }
                else
                {
                    m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse QUAROVIK Edition » Error", "Cannot remove partial autoban of 0 length");
                }
            }
            else
            {
                if (autoban.Length > 0)
                {
                    if (m_Autobans.ContainsKey(autoban))
                    {
                        ListAutobans.Remove(autoban);
                        m_Autobans.Remove(autoban);
                        m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse QUAROVIK Edition » Remove Autoban", autoban);
                    }
                    else
                    {
                        m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse QUAROVIK Edition » Error", "Cannot remove partial autoban » not in list",true);
                    }
                }
                else
                {
                    m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse QUAROVIK Edition » Error", "Cannot remove autoban of 0 length");
                }
            }
            
        }
        /// <summary>
        /// Spaces are removed before storing, and this affects matching (see ChatMessage_Callback).
        /// Stars have no special meaning for wordbans.
        /// </summary>
        public void CCOMAddWordban(string wordban)
        {
            wordban = wordban.ToLower().Replace(" ", "");
            if (wordban.Length > 0)
            {
                if (!m_Wordbans.ContainsKey(wordban))
                {
                    m_Wordbans.Add(wordban, wordban);
                    this.ListWordbans.Add(wordban);
                    m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse QUAROVIK Edition » Add Wordban", wordban);
                }
                else
                {
                    m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse QUAROVIK Edition » Error » Cannot add wordban", wordban + " is already a wordban");
                }
            }
            else
            {
                m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse QUAROVIK Edition » Error", "Cannot add wordban of 0 length");
            }
            
        }

        /// <summary>
        /// Normalizes like the add, so the text given must match the stored form once lowered and
        /// stripped of spaces.
        /// </summary>
        public void CCOMRemoveWordban(string wordban)
        {
            wordban = wordban.ToLower().Replace(" ", "");
            if (wordban.Length > 0)
            {
                if (m_Wordbans.ContainsKey(wordban))
                {
                    m_Wordbans.Remove(wordban);
                    this.ListWordbans.Remove(wordban);
                    m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse QUAROVIK Edition » Remove Wordban", wordban);
                }
                else
                {
                    m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse QUAROVIK Edition » Error", "Cannot remove wordban » not in list");
                }
            }
            else
            {
                m_PluginHost.SendChatMessageByType("<font face=Verdana color=3333FF size=3><Body bgcolor=CCCCCC>[ Lighthouse QUAROVIK Edition » Error", "Cannot remove wordban of 0 length");
            }
        }

        /// <summary>
        /// The last pause set by AutoBanPause, in milliseconds. Only that command updates it and
        /// reads it back.
        /// </summary>
        private double UserPause = 1.0;
        /// <summary>
        /// Timer driving Banpause_event. Its Interval is the delay between sent actions.
        /// </summary>
        private Timer BanPause;
        /// <summary>
        /// Names waiting to be banned, filled by the hooks and emptied one per tick. The same name
        /// may appear more than once.
        /// </summary>
        public List<string> BanQueue;
        /// <summary>
        /// Names waiting to be kicked. This queue is drained before BanQueue on each tick.
        /// </summary>
        public List<string> KickQueue;
        

        /// <summary>
        /// Each tick sends at most one action, and pending kicks always go before pending bans.
        /// Handled items are removed, so nothing is sent twice; ticks come on pool threads, so
        /// they run one at a time, and the hooks that fill the queues wait for them.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void Banpause_event(object source, ElapsedEventArgs e)
        {

            // Ignores elapsed events raised by any other timer.
            if (source == this.BanPause)
            {
                // The loop only takes the first element. It returns right after Remove, so the
                // enumerator is never advanced over the changed list.
                foreach (string screenname in this.KickQueue)
                {
                    this.m_PluginHost.SendKick(screenname);
                    // Remove drops the first equal entry, which is the one just sent, so later
                    // duplicates stay queued.
                    this.KickQueue.Remove(screenname);
                    return;
                }

                // Reached only when KickQueue is empty. With a 1000 ms interval, KickQueue [a] and
                // BanQueue [b, c] give: kick a, then ban b, then ban c, one second apart.
                foreach (string screenname in this.BanQueue)
                {
                    this.m_PluginHost.SendBan(screenname);
                    this.BanQueue.Remove(screenname);
                    return;
                }
            }
        }
        #endregion




        #region Plugin Overrides
        /// <summary>
        /// Stops the ban-pause timer and closes the settings stream handed over in Load. Load must
        /// have run first, or m_SettingsFile is null.
        /// </summary>
        public void Unload()
        {
            // Disposing stops further ticks, so nothing still queued is sent after unload.
            BanPause.Dispose();
            m_SettingsFile.Close();
        }

        /// <summary>
        /// The host requires this member. It does nothing here.
        /// </summary>
        public void ShowProperties()
        { }



        #endregion

        /// <summary>
        /// Empty. Rules live only in memory and are not written to the settings stream.
        /// </summary>
        public void SaveSettings()
        {
        }

        
    }

}

namespace Oscar5Plugin {

    /// <summary>
    /// Marked Flags so that values combine bit by bit. MoreReplies | TLVBlockInHeader is 0x8001,
    /// and None (0) means no bit is set.
    /// </summary>
    [Flags]
    internal enum SNACFlags
    {
        /// <summary>No flags</summary>
        None = 0x0000,
        /// <summary>SNAC has more replies</summary>
        MoreReplies = 0x0001,
        /// <summary>SNAC header contains a TLV block</summary>
        TLVBlockInHeader = 0x8000,
    }

}
