/*
 * Runs a chat vote that bans a user once a majority of present users ask for it. A background loop
 * adds 5 seconds of presence to each present user's counter every 5 seconds. The chat hook reads
 * those counters to decide who may vote and counts votes per target. A timed worker ends a vote
 * after two minutes. The loop, the hook and the timer share the vote fields and the counters under
 * the lock on the plug-in instance.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;

using LighthouseShared;

namespace LHVoteban {
    /// <summary>
    /// Voting starts disabled, because m_Enabled starts false, until the registered command turns
    /// it on.
    /// </summary>
    public class Voteban : IPlugin, IGeneralPlugin {
        private IPluginHost m_PluginHost;
        private bool m_Enabled;
        private bool m_Loaded;
        /// <summary>
        /// A name equal to this value cannot be the target of a vote.
        /// </summary>
        private string m_JustVoted;
        private uint m_VotesRequired = 2;
        private uint m_Votes = 0;
                
        /// <summary>
        /// Null while no vote is running; otherwise the lowercased, spaceless name being voted on.
        /// </summary>
        private string m_CurrentVoteUser = null;
        /// <summary>
        /// Holds who has voted in the current vote, so each voter is counted once; it is cleared
        /// when the next vote starts.
        /// </summary>
        private HashSet<string> m_Voters = new HashSet<string>();

        /// <summary>
        /// Milliseconds a user has been seen present, growing in 5000 steps.
        /// </summary>
        private class UserCounter {
           public uint TimeInChat;
        }

        /// <summary>
        /// Keyed by lowercased screen name with spaces removed, the same form the chat hook builds.
        /// </summary>
        private Dictionary<string, UserCounter> m_Counters = new Dictionary<string, UserCounter>();

        public string Description
        {
            get { return "Allows users to vote another user out of the chat"; }
        }

        /// <summary>
        /// Closes the settings file unread, then registers the toggle command and the chat hook
        /// before starting the sampler.
        /// </summary>
        public void Load(IPluginHost host, System.IO.FileStream settingsfile) {
            settingsfile.Close();
            m_PluginHost = host;
            m_PluginHost.RegisterCommand("VotebanEnabled", "votebanenabled", "Enables/disables voteban", this, new CommandCallback(CCOM_Callback));                   
            m_PluginHost.RegisterChatMessageHook(this, new ChatMessageCallback(ChatMessage_Callback));                      
            m_Loaded = true;
            // Background loop runs until Unload clears m_Loaded, sampling present users every 5
            // seconds.
            // The counters are read by ChatMessage_Callback on the chat's thread, so both hold
            // the plug-in's lock; the walk is over a copy, as joins change the list meanwhile.
            ThreadPool.QueueUserWorkItem(new WaitCallback((o) => {
                while (m_Loaded) {
                    foreach(var user in new List<IUserInfo>(m_PluginHost.CCOMPlugin.List_UsersHere)) {
                        // Same normalisation as the chat hook, so sampled names and speaker names
                        // match as keys.
                        string userlower = user.ScreenName.ToLower().Replace(" ", "");
                        lock (this) {
                            if (!m_Counters.ContainsKey(userlower))
                                m_Counters.Add(userlower, new UserCounter());
                            m_Counters[userlower].TimeInChat += 5000;
                        }
                    }
                    Thread.Sleep(5000);
                }
            }));
        }

        /// <summary>
        /// Synchronized locks on the instance, the same lock the sampler and the expiry timer take.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        private bool ChatMessage_Callback(IChatInfo chatinfo, ref string screenname, ref string message) {
            string userlower = screenname.ToLower().Replace(" ", "");
            string cleanMessage = message.ToLower().Replace(" ", "");
            // Tags are stripped after spaces are removed, so "<b>Vote Ban</b> Bob" becomes
            // "votebanbob".
            cleanMessage = Regex.Replace(cleanMessage, "<(.|\\n)*?>", string.Empty);
            if (m_Enabled) {
                // Speakers the sampler has not seen yet are ignored without any reply.
                if (m_Counters.ContainsKey(userlower)) {
                    if (cleanMessage.StartsWith("voteban")) {

                        // Requires more than 60000 ms: 12 samples give exactly 60000 and fail, so
                        // 13 samples are needed.
                        if (m_Counters[userlower].TimeInChat > 60000) {
                            // Exactly "voteban" with no name after it is ignored; "votebanbob"
                            // gives the target "bob".
                            if (cleanMessage.Length > 7) {
                                string sntoban = cleanMessage.Substring(7);
                                if (m_PluginHost.CCOMPlugin.List_Users.ContainsKey(sntoban)) {             

                                    IUserInfo user = m_PluginHost.CCOMPlugin.List_Users[sntoban];
                                    // Absent or immune targets are ignored without any reply.
                                    if (user.Here && !user.Immune) {

                                        // While one vote runs, calls against any other name are
                                        // dropped.
                                        if (m_JustVoted != sntoban && (m_CurrentVoteUser == null || m_CurrentVoteUser == sntoban)) {

                                            if (m_CurrentVoteUser == null) {

                                                m_CurrentVoteUser = sntoban;
                                                m_Votes = 0;
                                                m_Voters.Clear();
                                                // A strict majority by integer division: 7 users
                                                // present need 7/2+1 = 4 votes, and 8 users need 5.
                                                m_VotesRequired = (uint)((m_PluginHost.CCOMPlugin.List_UsersHere.Count / 2) + 1);
                                                m_PluginHost.SendChatMessageByType("Voteban", m_VotesRequired + " votes will be required to ban " + sntoban + ". The vote will expire in 2 minutes.", true);
                                                // The worker captures this call's sntoban, which the
                                                // expiry check compares against.
                                                ThreadPool.QueueUserWorkItem((object o) => {
                                                    Thread.Sleep(120 * 1000);
                                                    // Only clears the vote still aimed at this name; a
                                                    // later vote on a different user is left running.
                                                    // The check holds the lock a passing vote takes.
                                                    lock (this) {
                                                        if (m_CurrentVoteUser == sntoban) {
                                                            m_CurrentVoteUser = null;
                                                            m_PluginHost.SendChatMessageByType("Voteban", "The vote has expired.");
                                                        }
                                                    }
                                                });
                                            }

                                            // HashSet.Add returns false for a repeat voter, so
                                            // that voter adds nothing; the caller who starts a
                                            // vote casts its first vote here.
                                            if (m_Voters.Add(userlower)) {
                                                m_Votes++;

                                                if (m_Votes >= m_VotesRequired) {
                                                    m_PluginHost.SendChatMessageByType("Voteban", "Sorry, " + sntoban + ", you have been voted off the island. Better luck next time!", true);
                                                    m_PluginHost.SendBan(sntoban);
                                                    // Clearing the target stops the expiry timer's
                                                    // message, because its name check then fails.
                                                    m_CurrentVoteUser = null;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else {
                            m_PluginHost.SendChatMessageByType("Error", screenname + " has not been in the chat long enough to use voteban");
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Flips the enabled flag on each call and announces the new state; args and user are not
        /// read.
        /// </summary>
        private void CCOM_Callback(ICommandInfo command, IUserInfo user, string args) {                           
            if (m_Enabled)
            {
                m_Enabled = false;
                m_PluginHost.SendChatMessageByType("Voteban", "Disabled");
            }
            else
            {
                m_Enabled = true;
                m_PluginHost.SendChatMessageByType("Voteban", "Enabled");
            }
        }

        public string Name {
            get { return "Voteban"; }
        }

        public void SaveSettings() { }

        public void ShowProperties() { }

        public void Unload() {            
            // The sampler sees this flag only after its current 5-second sleep, so one more pass
            // may run.
            m_Loaded = false;
        }

        public Version Version {
            get { return new Version("1.0"); }
        }
    }
}
