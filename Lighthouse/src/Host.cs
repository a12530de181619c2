/*
 * Two instances of one client plug-in type play separate parts. The owner account holds the room
 * and sends bans, unbans, kicks and closes; the bot account's room events feed the command parser
 * and the hooks. Sign-on runs as a chain of events: the owner signs on and joins, that join signs
 * the bot on, and the bot's join sets the chat info the send timer waits for. Outgoing text goes
 * through m_Queue, where messages of one type can merge, then m_Sent until its echo returns with
 * the same cookie. Both lists are locked because timer ticks run on a pool thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Timers;
using LighthouseShared;

namespace Lighthouse
{
    /// <summary>
    /// The IPluginHost every plug-in is handed: it loads the plug-ins beside the program, signs
    /// the owner and bot accounts on, routes their chat events to the command parser and the
    /// hooks, and sends the bot's messages one a tick.
    /// </summary>
    public class Host : IPluginHost
    {
        /// <summary>
        /// Binds a callback to the plug-in that registered it. The object itself is the handle that
        /// the Register methods return and that the Unregister methods remove by reference.
        /// </summary>
        private class Hook<T>
        {
            public IPlugin Plugin;
            public T Callback;
        }

        private Settings m_Settings;
        private string m_Folder;
        private IClientPlugin m_ClientOwner, m_ClientCCOM;
        private IChatInfo m_ChatInfoOwner, m_ChatInfoCCOM;
        private ICCOMPlugin m_CCOMPlugin;
        /// <summary>
        /// Every loaded plug-in in load order: both clients, then the parser, then the general
        /// ones. Stop walks the list in that order.
        /// </summary>
        private List<IPlugin> m_Plugins = new List<IPlugin>();
        private List<Hook<ChatMessageCallback>> m_MessageHooks = new List<Hook<ChatMessageCallback>>();
        private List<Hook<ChatUserCallback>> m_JoinHooks = new List<Hook<ChatUserCallback>>();
        private List<Hook<ChatUserCallback>> m_LeaveHooks = new List<Hook<ChatUserCallback>>();
        /// <summary>
        /// Messages waiting for the send timer, oldest first. Both SendChatMessageByType and the
        /// tick lock this list.
        /// </summary>
        private List<MessageItem> m_Queue = new List<MessageItem>();
        /// <summary>
        /// Sent messages whose room echo has not come back yet, matched by their cookie.
        /// </summary>
        private List<MessageItem> m_Sent = new List<MessageItem>();
        private Timer m_SendTimer;

        public MainForm Window;

        public Host(Settings settings, string folder)
        {
            m_Settings = settings;
            m_Folder = folder;
            Window = new MainForm();
            Window.FormClosing += (sender, e) => Stop();
            // Each tick sends at most one message, so the bot sends about one message a second at
            // most.
            m_SendTimer = new Timer(1000);
            m_SendTimer.Elapsed += SendTimer_Elapsed;
        }

        #region Start and stop
        /// <summary>
        /// Loads the plug-ins (the client twice, then the command parser, then the general ones)
        /// and signs the owner on; once the owner is in the room, the bot follows.
        /// </summary>
        public void Start()
        {
            List<Type> clients = new List<Type>(), ccoms = new List<Type>(), generals = new List<Type>();
            // Every DLL beside the program is scanned. An assembly that can't be loaded, or whose
            // types can't be read, is skipped rather than stopping the start.
            foreach (string file in Directory.GetFiles(m_Folder, "*.dll"))
            {
                Type[] types;
                try { types = Assembly.LoadFrom(file).GetTypes(); }
                catch (Exception) { continue; }
                foreach (Type type in types)
                {
                    // Only concrete classes that implement IPlugin qualify. The checks run in
                    // order, so a type that is both a client and a parser counts as a client.
                    if (!type.IsClass || type.IsAbstract || !typeof(IPlugin).IsAssignableFrom(type))
                        continue;
                    if (typeof(IClientPlugin).IsAssignableFrom(type))
                        clients.Add(type);
                    else if (typeof(ICCOMPlugin).IsAssignableFrom(type))
                        ccoms.Add(type);
                    else if (typeof(IGeneralPlugin).IsAssignableFrom(type))
                        generals.Add(type);
                }
            }
            // Only the first client type and the first parser type found are used; further types
            // of those kinds are never loaded.
            if (clients.Count < 1 || ccoms.Count < 1)
                throw new FileNotFoundException("No client or command parser plug-in in " + m_Folder);

            m_ClientOwner = (IClientPlugin)LoadPlugin(clients[0]);
            // A second instance of the same client type, so the bot has its own client object
            // apart from the owner's.
            m_ClientCCOM = (IClientPlugin)LoadPlugin(clients[0]);
            m_CCOMPlugin = (ICCOMPlugin)LoadPlugin(ccoms[0]);
            foreach (Type type in generals)
                LoadPlugin(type);

            m_ClientOwner.OnStatusUpdate += Client_OnStatusUpdate;
            m_ClientOwner.OnSignOnError += Client_OnSignOnError;
            // Each client joins the configured room as soon as it is signed on.
            m_ClientOwner.OnSignedOn += sender => sender.ChatJoin(m_Settings.Room, m_Settings.Exchange);
            m_ClientOwner.OnChatJoin += Owner_OnChatJoin;
            // The owner's ban, unban and kick results reach the parser through Route, so anything
            // the parser throws is only logged.
            m_ClientOwner.OnChatBan += (sender, chat, name) => Route(() => m_CCOMPlugin.HandleBan(name));
            m_ClientOwner.OnChatBanFailed += (sender, chat, name) => Route(() => m_CCOMPlugin.HandleBanFailed(name));
            m_ClientOwner.OnChatUnban += (sender, chat, name) => Route(() => m_CCOMPlugin.HandleUnban(name));
            m_ClientOwner.OnChatUnbanFailed += (sender, chat, name) => Route(() => m_CCOMPlugin.HandleUnbanFailed(name));
            m_ClientOwner.OnChatKick += (sender, chat, name) => Route(() => m_CCOMPlugin.HandleKick(name));
            m_ClientOwner.OnChatKickFailed += (sender, chat, name) => Route(() => m_CCOMPlugin.HandleKickFailed(name));

            m_ClientCCOM.OnStatusUpdate += Client_OnStatusUpdate;
            m_ClientCCOM.OnSignOnError += Client_OnSignOnError;
            m_ClientCCOM.OnSignedOn += sender => sender.ChatJoin(m_Settings.Room, m_Settings.Exchange);
            m_ClientCCOM.OnChatJoin += CCOM_OnChatJoin;
            m_ClientCCOM.OnChatLeave += CCOM_OnChatLeave;
            m_ClientCCOM.OnChatMessage += CCOM_OnChatMessage;
            m_ClientCCOM.OnChatUserJoin += CCOM_OnChatUserJoin;
            m_ClientCCOM.OnChatUserLeave += CCOM_OnChatUserLeave;

            // The timer starts now but sends nothing until the bot's join sets m_ChatInfoCCOM, so
            // messages queued before then wait in order.
            m_SendTimer.Start();
            // Only the owner signs on here; Owner_OnChatJoin starts the bot's sign-on.
            m_ClientOwner.SignOn(m_Settings.OwnerScreenName, m_Settings.OwnerPassword);
        }

        private IPlugin LoadPlugin(Type type)
        {
            IPlugin plugin = (IPlugin)Activator.CreateInstance(type);
            // Plug-ins from one assembly share one settings file named after it, so an assembly
            // Alpha uses Alpha.settings. Both client instances open the same file, which
            // FileShare.ReadWrite allows.
            string settingsfile = Path.Combine(m_Folder, type.Assembly.GetName().Name + ".settings");
            // OpenOrCreate gives a new, empty file on the first run.
            plugin.Load(this, new FileStream(settingsfile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite));
            m_Plugins.Add(plugin);
            Log(LogLevel.Normal, "Loaded " + plugin.Name + " " + plugin.Version);
            return plugin;
        }

        /// <summary>
        /// Saves and unloads every plug-in and signs both accounts off.
        /// </summary>
        public void Stop()
        {
            // The timer stops first, so no tick sends while plug-ins unload and the clients sign
            // off.
            m_SendTimer.Stop();
            foreach (IPlugin plugin in m_Plugins)
            {
                plugin.SaveSettings();
                plugin.Unload();
            }
            // The bot signs off before the owner, the reverse of the sign-on order.
            m_ClientCCOM.SignOff();
            m_ClientOwner.SignOff();
        }
        #endregion

        #region Client events
        private void Client_OnStatusUpdate(IClientPlugin sender, string status)
        {
            Log(LogLevel.Normal, sender.ScreenName + ": " + status);
        }

        private void Client_OnSignOnError(IClientPlugin sender, int code, string description)
        {
            Log(LogLevel.Minimal, sender.ScreenName + ": sign-on refused, error " + code + " " + description);
        }

        private void Owner_OnChatJoin(IClientPlugin sender, IChatInfo chatinfo)
        {
            // The owner's room info is kept for CheckOwner and the Send methods. Only then does
            // the bot start signing on, so it arrives after the owner is in the room.
            m_ChatInfoOwner = chatinfo;
            Log(LogLevel.Normal, sender.ScreenName + " joined " + chatinfo.Name);
            m_ClientCCOM.SignOn(m_Settings.CCOMScreenName, m_Settings.CCOMPassword);
        }

        private void CCOM_OnChatJoin(IClientPlugin sender, IChatInfo chatinfo)
        {
            // Once this is set, the send timer begins sending the queue.
            m_ChatInfoCCOM = chatinfo;
            Log(LogLevel.Normal, sender.ScreenName + " joined " + chatinfo.Name);
            Route(() => m_CCOMPlugin.HandleChatJoin(chatinfo));
        }

        private void CCOM_OnChatLeave(IClientPlugin sender, IChatInfo chatinfo, bool banned, bool closed)
        {
            // A ban wins over a close: with both flags set the reason is Banned, and with neither
            // it is None.
            LeaveReason reason = banned ? LeaveReason.Banned : closed ? LeaveReason.ChatClosed : LeaveReason.None;
            Route(() => m_CCOMPlugin.HandleChatLeave(chatinfo, reason));
        }

        /// <summary>
        /// The echo of the bot's own message (its cookie) stops here. Any other message runs the
        /// hooks in order, which may rewrite it or stop it, then reaches the command parser.
        /// </summary>
        private void CCOM_OnChatMessage(IClientPlugin sender, IChatInfo chatinfo, string screenname, ulong icbmcookie, string message)
        {
            // An incoming message whose cookie matches one the bot sent is the bot's own echo. It
            // is removed so each cookie is matched once, and it reaches neither the hooks nor the
            // parser.
            lock (m_Sent)
            {
                MessageItem echo = m_Sent.Find(item => item.ICBMCookie == icbmcookie);
                if (echo != null)
                {
                    m_Sent.Remove(echo);
                    return;
                }
            }
            Log(LogLevel.Extra, screenname + ": " + message);
            Route(() =>
            {
                // Hooks run in registration order over a copy, so a hook can unregister itself
                // mid-loop. A hook that returns true ends the handling, and the parser never sees
                // the message. Through ref, each hook can change the name and text that later
                // hooks and the parser receive.
                foreach (Hook<ChatMessageCallback> hook in m_MessageHooks.ToArray())
                    if (hook.Callback(chatinfo, ref screenname, ref message))
                        return;
                m_CCOMPlugin.HandleMessage(screenname, message);
            });
        }

        private void CCOM_OnChatUserJoin(IClientPlugin sender, IChatInfo chatinfo, string screenname)
        {
            Route(() =>
            {
                // The parser hears of the join before any hook runs, so hooks' changes to the
                // screen name never reach it.
                m_CCOMPlugin.HandleUserJoin(screenname);
                RunUserHooks(m_JoinHooks, chatinfo, screenname);
            });
        }

        private void CCOM_OnChatUserLeave(IClientPlugin sender, IChatInfo chatinfo, string screenname)
        {
            Route(() =>
            {
                m_CCOMPlugin.HandleUserLeave(screenname);
                RunUserHooks(m_LeaveHooks, chatinfo, screenname);
            });
        }

        /// <summary>
        /// Runs the hooks over a copy, in order, until one returns true. A screen name rewritten by
        /// ref passes only to later hooks, since nothing reads it after the loop.
        /// </summary>
        private static void RunUserHooks(List<Hook<ChatUserCallback>> hooks, IChatInfo chatinfo, string screenname)
        {
            foreach (Hook<ChatUserCallback> hook in hooks.ToArray())
                if (hook.Callback(chatinfo, ref screenname))
                    return;
        }

        /// <summary>
        /// Runs a plug-in's handling of a chat event; what it throws is logged, so one plug-in's
        /// failure does not drop the client's connection.
        /// </summary>
        private void Route(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // Only the exception's type and message are logged, at Minimal, and the event is
                // dropped.
                Log(LogLevel.Minimal, ex.GetType().Name + ": " + ex.Message);
            }
        }
        #endregion

        #region IPluginHost members
        public IClientPlugin ClientCCOM { get { return m_ClientCCOM; } }
        public IClientPlugin ClientOwner { get { return m_ClientOwner; } }
        public IChatInfo ChatInfoCCOM { get { return m_ChatInfoCCOM; } }
        public IChatInfo ChatInfoOwner { get { return m_ChatInfoOwner; } }
        public ICCOMPlugin CCOMPlugin { get { return m_CCOMPlugin; } }

        public void AddUIPanel(IPlugin plugin, LHPanel panel)
        {
            Window.AddPanel(panel);
        }

        public void RemoveUIPanel(IPlugin plugin, LHPanel panel)
        {
            Window.RemovePanel(panel);
        }

        public object RegisterChatMessageHook(IPlugin plugin, ChatMessageCallback callback)
        {
            return AddHook(m_MessageHooks, plugin, callback);
        }

        public void UnregisterChatMessageHook(object handle)
        {
            // Remove compares by reference, so only the exact handle from RegisterChatMessageHook
            // removes anything. An unknown handle of the right type changes nothing; a handle of
            // another hook type fails the cast.
            m_MessageHooks.Remove((Hook<ChatMessageCallback>)handle);
        }

        public object RegisterChatUserJoinHook(IPlugin plugin, ChatUserCallback callback)
        {
            return AddHook(m_JoinHooks, plugin, callback);
        }

        public void UnregisterChatUserJoinHook(object handle)
        {
            m_JoinHooks.Remove((Hook<ChatUserCallback>)handle);
        }

        public object RegisterChatUserLeaveHook(IPlugin plugin, ChatUserCallback callback)
        {
            return AddHook(m_LeaveHooks, plugin, callback);
        }

        public void UnregisterChatUserLeaveHook(object handle)
        {
            m_LeaveHooks.Remove((Hook<ChatUserCallback>)handle);
        }

        private static Hook<T> AddHook<T>(List<Hook<T>> hooks, IPlugin plugin, T callback)
        {
            Hook<T> hook = new Hook<T> { Plugin = plugin, Callback = callback };
            hooks.Add(hook);
            return hook;
        }

        public void SendChatMessageByType(string type, string[] items)
        {
            SendChatMessageByType(type, items, false);
        }

        public void SendChatMessageByType(string type, string item)
        {
            SendChatMessageByType(type, item, false);
        }

        public void SendChatMessageByType(string type, string[] items, bool single)
        {
            foreach (string item in items)
                SendChatMessageByType(type, item, single);
        }

        /// <summary>
        /// Queues the message. One that is not Single joins a waiting message of its type that is
        /// not Single either.
        /// </summary>
        public void SendChatMessageByType(string type, string item, bool single)
        {
            lock (m_Queue)
            {
                // Single messages never merge, and a message that is not Single only joins a
                // waiting one that is not Single either. Example: type Ban with items a, then b,
                // before a tick gives one queued Data "a, b", sent as "Ban » a, b".
                MessageItem waiting = single ? null : m_Queue.Find(m => m.Type == type && !m.Single);
                if (waiting != null)
                {
                    waiting.Data += ", " + item;
                    return;
                }
                MessageItem message = new MessageItem(type);
                message.Data = item;
                message.Single = single;
                m_Queue.Add(message);
            }
        }

        /// <summary>
        /// Sends the first waiting message as "Type » Data" once the bot is in the room, and keeps
        /// its cookie to know the echo.
        /// </summary>
        private void SendTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Nothing is sent before the bot has joined; the queue keeps its messages until then.
            if (m_ChatInfoCCOM == null)
                return;
            MessageItem message;
            lock (m_Queue)
            {
                if (m_Queue.Count < 1)
                    return;
                // The oldest message is taken out under the queue lock and sent outside it, so new
                // messages can still be queued while the send runs.
                message = m_Queue[0];
                m_Queue.RemoveAt(0);
            }
            // Holding the m_Sent lock across the send and the Add stops CCOM_OnChatMessage on
            // another thread, which searches under the same lock, from looking for the echo before
            // its cookie is recorded.
            lock (m_Sent)
            {
                message.ICBMCookie = m_ClientCCOM.ChatMessage(m_ChatInfoCCOM, message.Type + " » " + message.Data);
                m_Sent.Add(message);
            }
        }

        /// <summary>
        /// Throws unless the owner account is signed on, in the room, and owns it.
        /// </summary>
        private void CheckOwner()
        {
            // The checks run in this order, so the first unmet condition decides which exception
            // is thrown. Each Send method calls this first, so a failed check sends nothing.
            if (!m_ClientOwner.SignedOn)
                throw new ClientNotSignedOnException();
            if (m_ChatInfoOwner == null)
                throw new OwnerNotInChatException();
            if (m_ChatInfoOwner.Owner == null)
                throw new NoOwnerException();
            if (!m_ChatInfoOwner.OwnershipAquired)
                throw new OwnershipNotAcquiredException();
        }

        public void SendBan(string screenname)
        {
            CheckOwner();
            m_ClientOwner.ChatBan(m_ChatInfoOwner, screenname);
        }

        public void SendUnban(string screenname)
        {
            CheckOwner();
            m_ClientOwner.ChatUnban(m_ChatInfoOwner, screenname);
        }

        public void SendKick(string screenname)
        {
            CheckOwner();
            m_ClientOwner.ChatKick(m_ChatInfoOwner, screenname);
        }

        public void SendClose()
        {
            CheckOwner();
            m_ClientOwner.ChatClose(m_ChatInfoOwner);
        }

        public ICommandInfo RegisterCommand(string name, string defaulttext, string help, IPlugin plugin, CommandCallback callback)
        {
            return m_CCOMPlugin.RegisterCommand(name, defaulttext, help, plugin, callback);
        }

        public void UnregisterCommand(ICommandInfo commandinfo)
        {
            m_CCOMPlugin.UnregisterCommand(commandinfo);
        }

        public void Log(LogLevel loglevel, string message)
        {
            // A message prints only when its level is at or below the configured LogLevel.
            if (loglevel <= m_Settings.LogLevel)
                Console.WriteLine("[{0}] {1}", loglevel, message);
        }
        #endregion
    }
}
