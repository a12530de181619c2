using System;
using System.IO;
using System.Threading;
using ChatServer;
using LighthouseShared;

namespace Lighthouse.Tests
{
    /// <summary>
    /// The program as it starts, in a room of its own on the stand-in server that the shipped
    /// Oscar5Plugin.settings names (127.0.0.1:5190); people in the room are played through the
    /// stand-in's console calls.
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
        public Server Server { get { return Shared.Value; } }
        public Room ChatRoom { get { return Server.GetRoom(Room, 4); } }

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

        /// <summary>
        /// Starts the program and waits until both accounts are in the room.
        /// </summary>
        public Bot Start()
        {
            Server.ToString();
            Host.Start();
            Wait.For(() => Host.ChatInfoCCOM != null && Host.ChatInfoCCOM.Owner != null, "the bot in " + Room);
            return this;
        }

        /// <summary>
        /// A person joins the room at the stand-in's console, and the bot sees them.
        /// </summary>
        public void Join(string screenname)
        {
            Server.Join(ChatRoom, screenname, null);
            Wait.For(() => Host.CCOMPlugin.List_Users.ContainsKey(screenname) && Host.CCOMPlugin.List_Users[screenname].Here, screenname + " seen");
        }

        public void Say(string screenname, string text)
        {
            Server.Say(ChatRoom, screenname, BitConverter.GetBytes(DateTime.Now.Ticks), text);
        }

        /// <summary>
        /// Waits for the bot to say this in the room, as the stand-in prints it.
        /// </summary>
        public void Hears(string text)
        {
            Wait.For(() => Transcript.Has("[" + Room + "] " + Name + ": " + text), "\"" + text + "\" in " + Room);
        }

        public bool Said(string text)
        {
            return Transcript.Has("[" + Room + "] " + Name + ": " + text);
        }

        public void Dispose()
        {
            Host.Stop();
        }
    }
}
