// Stand-in for the OSCAR chat service (see ChatServer.cs). Its console stands in for the other
// people in the rooms: each typed line makes a named user join, say something or leave.
using System;
using System.Threading;

namespace ChatServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int authport = args.Length > 0 ? Convert.ToInt32(args[0]) : 5190;
            int serviceport = args.Length > 1 ? Convert.ToInt32(args[1]) : authport + 1;
            Server server = new Server(authport, serviceport, Console.Out);
            server.Start();
            Console.WriteLine("Chat server stand-in: sign-on on 127.0.0.1:{0}, services on 127.0.0.1:{1}", server.AuthPort, server.ServicePort);
            Console.WriteLine("Type: join ROOM NAME | say ROOM NAME TEXT | leave ROOM NAME");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Trim().Split(new[] { ' ' }, 4, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length < 3)
                    continue;
                Room room = server.GetRoom(words[1], 4);
                string screenname = words[2].ToLower();
                switch (words[0])
                {
                    case "join":
                        server.Join(room, screenname, null);
                        break;
                    case "say":
                        server.Say(room, screenname, BitConverter.GetBytes(DateTime.Now.Ticks), words.Length > 3 ? words[3] : "");
                        break;
                    case "leave":
                        server.Leave(room, screenname, null);
                        break;
                }
            }
            // With no console left (run in the background), serve until stopped.
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
