using System;
using System.IO;
using System.Linq;
using System.Threading;
using ChatServer;
using LighthouseShared;
using Uccom3ishParser;

namespace Lighthouse.Tests
{
    /// <summary>
    /// The program as it starts, in a room of its own on the stand-in server that the shipped
    /// Oscar5Plugin.settings names (127.0.0.1:5190); the people in the room are played through
    /// the stand-in's console calls.
    /// </summary>
    class Bot : IDisposable
    {
        static readonly Lazy<Server> Shared = new Lazy<Server>(() =>
        {
            var server = new Server(5190, 5191, Transcript);
            server.Start();
            return server;
        });
        public static readonly Transcript Transcript = new Transcript();
        static int s_Count;

        public readonly Host Host;
        public readonly string Room, Owner, Name;
        int m_Mark;

        public Bot()
        {
            int n = Interlocked.Increment(ref s_Count);
            Room = "room" + n + "x" + Environment.TickCount % 100000;
            Owner = "owner" + Room;
            Name = "bot" + Room;
            var settings = new Settings
            {
                OwnerScreenName = Owner, OwnerPassword = "pw", CCOMScreenName = Name, CCOMPassword = "pw",
                Room = Room, Exchange = 4, LogLevel = LogLevel.Minimal,
            };
            Host = new Host(settings, Path.GetDirectoryName(typeof(Host).Assembly.Location));
        }

        public Server Server { get { return Shared.Value; } }
        public Room ChatRoom { get { return Server.GetRoom(Room, 4); } }
        public SimpleCCOM CCOM { get { return (SimpleCCOM)Host.CCOMPlugin; } }

        public IUserInfo User(string screenname)
        {
            return Host.CCOMPlugin.List_Users[screenname];
        }

        /// <summary>
        /// Starts the program and waits until both accounts are in the room.
        /// </summary>
        public Bot Start()
        {
            Server.ToString();
            Host.Start();
            Wait.For(() => Host.ChatInfoCCOM != null && Host.ChatInfoCCOM.Owner != null && Host.ChatInfoOwner.Owner != null, "the bot in " + Room);
            return this;
        }

        /// <summary>
        /// A person joins the room at the stand-in's console, and the bot sees them.
        /// </summary>
        public void Join(string screenname)
        {
            Server.Join(ChatRoom, screenname, null);
            Wait.For(() => Host.CCOMPlugin.List_Users.ContainsKey(screenname) && User(screenname).Here, screenname + " seen");
        }

        /// <summary>
        /// A person joins and is made an op in the Ops panel's way; with all, every command is
        /// ticked for them.
        /// </summary>
        public void Op(string screenname, bool all)
        {
            Join(screenname);
            Mark();
            CCOM.CCOMAddOp(screenname, "*Internal*");
            Hears("Add Op » " + screenname);
            if (all)
            {
                CCOM.CCOMSetPermissions(screenname, true);
                Hears("Set Permissions » All");
            }
        }

        /// <summary>
        /// What the bot says from now on is what Hears waits for.
        /// </summary>
        public void Mark()
        {
            m_Mark = Transcript.Count;
        }

        public void Say(string screenname, string text)
        {
            Mark();
            Server.Say(ChatRoom, screenname, BitConverter.GetBytes(DateTime.Now.Ticks), text);
        }

        /// <summary>
        /// Waits for the bot to say all of these in one line, after the last Say.
        /// </summary>
        public void Hears(params string[] texts)
        {
            Prints(Name + ": ", texts);
        }

        /// <summary>
        /// Waits for the stand-in to print this of the room, after the last Say.
        /// </summary>
        public void Prints(string text, params string[] more)
        {
            string start = "[" + Room + "] " + text;
            string[] all = new[] { start }.Concat(more).ToArray();
            Wait.For(() => Transcript.Has(m_Mark, all), "\"" + text + string.Join(" ", more) + "\" in " + Room);
        }

        public void Dispose()
        {
            Host.Stop();
        }
    }
}
