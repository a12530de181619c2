// Stand-in for the OSCAR chat service, which can't be had: a small server on loopback that
// plays the sign-on (0x17), service setup (0x01), room creation (0x0D) and rooms (0x0E) for the
// client in Oscar5Plugin, as that client sends and parses them. Any screen name signs on; its
// first password is its password from then on, and another one is refused (error code 5). The
// first to join a room owns it; only the owner's ban, unban, kick and close are done
// (0x0E/0x31..0x34, answered by 0x0E/0x01 with code 0, or 13 when refused).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ChatServer
{
    public class Server
    {
        private static readonly Encoding Latin1 = Encoding.GetEncoding("iso-8859-1");
        private readonly TcpListener m_Auth, m_Services;
        private readonly TextWriter m_Out;
        private readonly object m_Lock = new object();
        private readonly Dictionary<string, Ticket> m_Tickets = new Dictionary<string, Ticket>();
        private readonly Dictionary<string, Room> m_Rooms = new Dictionary<string, Room>();
        private readonly Dictionary<string, string> m_Passwords = new Dictionary<string, string>();
        private readonly Random m_Random = new Random();
        private readonly byte[] m_Key;

        public int AuthPort { get { return ((IPEndPoint)m_Auth.LocalEndpoint).Port; } }
        public int ServicePort { get { return ((IPEndPoint)m_Services.LocalEndpoint).Port; } }

        /// <summary>
        /// Sign-on on authport; the services it hands on (BOS, room navigation, rooms) on
        /// serviceport. Port 0 takes any free port. What happens in the rooms goes to output.
        /// </summary>
        public Server(int authport, int serviceport, TextWriter output)
        {
            m_Auth = new TcpListener(IPAddress.Loopback, authport);
            m_Services = new TcpListener(IPAddress.Loopback, serviceport);
            m_Out = output;
            // One key for every MD5 login, so that a password's hash is the same each time.
            m_Key = Latin1.GetBytes(m_Random.Next(100000000, 999999999).ToString());
        }

        public void Start()
        {
            m_Auth.Start();
            m_Services.Start();
            foreach (TcpListener listener in new[] { m_Auth, m_Services })
            {
                TcpListener l = listener;
                new Thread(() => Accept(l)) { IsBackground = true }.Start();
            }
        }

        private void Accept(TcpListener listener)
        {
            while (true)
            {
                Socket socket;
                try { socket = listener.AcceptSocket(); }
                catch (Exception) { return; }
                Connection conn = new Connection(socket);
                new Thread(() => Serve(conn)) { IsBackground = true }.Start();
            }
        }

        private void Serve(Connection conn)
        {
            conn.Send(1, new byte[] { 0, 0, 0, 1 });
            try
            {
                byte[] header;
                while ((header = conn.Read(6)) != null)
                {
                    byte[] data = conn.Read(Word(header, 4));
                    if (data == null)
                        break;
                    if (header[1] == 1 && (conn.Ticket = TakeTicket(data)) != null)
                        conn.SendSNAC(0x01, 0x03, 0, Words(0x01), Words(conn.Ticket.Room != null ? 0x0E : 0x0D));
                    else if (header[1] == 2 && data.Length >= 10)
                        HandleSNAC(conn, data);
                    else if (header[1] == 4)
                        break;
                }
            }
            catch (Exception) { }
            conn.Close();
            if (conn.Ticket != null && conn.Ticket.Room != null)
                Leave(conn.Ticket.Room, conn.Ticket.ScreenName, conn);
        }

        private void HandleSNAC(Connection conn, byte[] data)
        {
            ushort family = Word(data, 0), subtype = Word(data, 2);
            uint requestid = (uint)(Word(data, 6) << 16 | Word(data, 8));
            string screenname = conn.Ticket == null ? null : conn.Ticket.ScreenName;
            switch (family << 16 | subtype)
            {
                case 0x170006: // sign-on: send the key for the MD5 login
                    conn.SendSNAC(0x17, 0x07, requestid, Words(m_Key.Length), m_Key);
                    break;
                case 0x170002: // login: the first password (its hash) is kept; hand on to the services port
                    screenname = TLVString(data, 10, 0x01);
                    string hash = Convert.ToBase64String(FindTLV(data, 10, 0x25) ?? new byte[0]);
                    bool right;
                    lock (m_Lock)
                    {
                        if (!m_Passwords.ContainsKey(screenname))
                            m_Passwords.Add(screenname, hash);
                        right = m_Passwords[screenname] == hash;
                    }
                    if (!right)
                    {
                        conn.SendSNAC(0x17, 0x03, requestid, TLV(0x01, Latin1.GetBytes(screenname)), TLV(0x08, Words(5)));
                        break;
                    }
                    conn.SendSNAC(0x17, 0x03, requestid, TLV(0x01, Latin1.GetBytes(screenname)),
                        TLV(0x05, Latin1.GetBytes(IPAddress.Loopback + ":" + ServicePort)),
                        TLV(0x06, NewTicket(screenname, null)));
                    break;
                case 0x010017: // family versions
                    // Echoes the client's own family and version list back, where the real service
                    // answers with its own list.
                    conn.SendSNAC(0x01, 0x18, requestid, Slice(data, 10, data.Length - 10));
                    break;
                case 0x010006: // rate classes: one class, in the 30-byte steps the client reads
                    // Only the class id (1) is set: the other rate values stay zero and no
                    // families are mapped to the class, while the real service sends nonzero
                    // window and level values.
                    byte[] rateclass = new byte[30];
                    rateclass[1] = 1;
                    conn.SendSNAC(0x01, 0x07, requestid, Words(1), rateclass);
                    break;
                case 0x010002: // client ready: on a room's connection, that is the join
                    if (conn.Ticket.Room != null)
                        Join(conn.Ticket.Room, screenname, conn);
                    break;
                case 0x010004: // service request: 0x0D room navigation, 0x0E a room
                    HandleServiceRequest(conn, data, requestid);
                    break;
                case 0x0D0008: // create (or find) a room
                    HandleCreateRoom(conn, data, requestid);
                    break;
                case 0x0E0005: // a message to the room
                    byte[] info = FindTLV(data, 20, 0x05);
                    string text = info == null ? null : TLVString(info, 0, 0x01);
                    Say(conn.Ticket.Room, screenname, Slice(data, 10, 8), text ?? "");
                    break;
                case 0x0E0031:
                case 0x0E0032:
                case 0x0E0033:
                case 0x0E0034:
                    HandleOwnerRequest(conn.Ticket.Room, screenname, subtype, data, requestid, conn);
                    break;
            }
        }

        private void HandleServiceRequest(Connection conn, byte[] data, uint requestid)
        {
            ushort service = Word(data, 10);
            Room room = null;
            if (service == 0x0E)
            {
                // TLV 0x01: exchange, the room's cookie behind its length, instance
                string fullname = Latin1.GetString(data, 19, data[18]);
                lock (m_Lock)
                    foreach (Room r in m_Rooms.Values)
                        if (r.FullName == fullname)
                            room = r;
                if (room == null || room.Banned.Contains(conn.Ticket.ScreenName))
                {
                    conn.SendSNAC(0x01, 0x01, requestid, Words(0x0E));
                    return;
                }
            }
            conn.SendSNAC(0x01, 0x05, requestid, TLV(0x0D, Words(service)),
                TLV(0x05, Latin1.GetBytes(IPAddress.Loopback.ToString())),
                TLV(0x06, NewTicket(conn.Ticket.ScreenName, room)));
        }

        private void HandleCreateRoom(Connection conn, byte[] data, uint requestid)
        {
            ushort exchange = Word(data, 10);
            int pos = 13 + data[12] + 5;
            string name = TLVString(data, pos, 0xD3);
            Room room = GetRoom(name, exchange);
            byte[] info = Join(Words(exchange), ByteString(room.FullName), Words(0), new byte[] { 2 }, Words(2),
                TLV(0xD3, Latin1.GetBytes(room.Name)), TLV(0xD1, Words(1024)));
            conn.SendSNAC(0x0D, 0x09, requestid, TLV(0x04, info));
        }

        private void HandleOwnerRequest(Room room, string screenname, ushort subtype, byte[] data, uint requestid, Connection conn)
        {
            if (room.Owner != screenname)
            {
                conn.SendSNAC(0x0E, 0x01, requestid, Words(13));
                Print(room, "{0} may not do that: not the owner", screenname);
                return;
            }
            if (subtype == 0x34)
            {
                conn.SendSNAC(0x0E, 0x01, requestid, Words(0));
                Close(room);
                return;
            }
            string target = Latin1.GetString(data, 11, data[10]);
            if (subtype == 0x31)
                lock (m_Lock)
                    room.Banned.Add(target);
            else if (subtype == 0x32)
                lock (m_Lock)
                    room.Banned.Remove(target);
            conn.SendSNAC(0x0E, 0x01, requestid, Words(0));
            Print(room, "{0} {1} {2}", screenname, subtype == 0x31 ? "bans" : subtype == 0x32 ? "unbans" : "kicks", target);
            if (subtype != 0x32)
                Remove(room, target);
        }

        /// <summary>
        /// Finds a room by name, making it when there is none.
        /// </summary>
        public Room GetRoom(string name, ushort exchange)
        {
            lock (m_Lock)
            {
                Room room;
                if (!m_Rooms.TryGetValue(name.ToLower(), out room))
                {
                    room = new Room { Name = name, Exchange = exchange, FullName = "!aol://2719:10-" + exchange + "-" + name.ToLower() };
                    m_Rooms.Add(name.ToLower(), room);
                }
                return room;
            }
        }

        /// <summary>
        /// Someone joins: they get everyone in the room and its owner; the others get them.
        /// Conn is null for a person typed at the console.
        /// </summary>
        public void Join(Room room, string screenname, Connection conn)
        {
            List<Member> others;
            byte[] all;
            lock (m_Lock)
            {
                if (room.Banned.Contains(screenname) || room.Members.Exists(m => m.ScreenName == screenname))
                {
                    conn?.Close();
                    return;
                }
                if (room.Owner == null)
                    room.Owner = screenname;
                others = new List<Member>(room.Members);
                room.Members.Add(new Member { ScreenName = screenname, Connection = conn });
                all = Join(room.Members.ConvertAll(m => UserInfo(m.ScreenName)).ToArray());
            }
            if (conn != null)
            {
                conn.SendSNAC(0x0E, 0x03, 0, all);
                conn.SendSNAC(0x0E, 0x30, 0, ByteString(room.Owner));
            }
            foreach (Member m in others)
                m.Connection?.SendSNAC(0x0E, 0x03, 0, UserInfo(screenname));
            Print(room, "{0} joins{1}", screenname, room.Owner == screenname ? " (owner)" : "");
        }

        public void Leave(Room room, string screenname, Connection conn)
        {
            List<Member> others;
            lock (m_Lock)
            {
                Member member = room.Members.Find(m => m.ScreenName == screenname);
                if (member == null || (conn != null && member.Connection != conn))
                    return;
                room.Members.Remove(member);
                others = new List<Member>(room.Members);
            }
            foreach (Member m in others)
                m.Connection?.SendSNAC(0x0E, 0x04, 0, UserInfo(screenname));
            Print(room, "{0} leaves", screenname);
        }

        /// <summary>
        /// A message goes to everyone in the room, its sender too, with the sender's cookie. A
        /// name typed at the console need not be in the room: it talks as a ghost.
        /// </summary>
        public void Say(Room room, string screenname, byte[] cookie, string text)
        {
            List<Member> members;
            lock (m_Lock)
                members = new List<Member>(room.Members);
            byte[] message = Join(cookie, Words(3), TLV(0x03, UserInfo(screenname)), TLV(0x01, new byte[0]),
                TLV(0x05, TLV(0x01, Latin1.GetBytes(text))));
            foreach (Member m in members)
                m.Connection?.SendSNAC(0x0E, 0x06, 0, message);
            Print(room, "{0}: {1}", screenname, text);
        }

        private void Remove(Room room, string screenname)
        {
            Member member;
            lock (m_Lock)
                member = room.Members.Find(m => m.ScreenName == screenname);
            if (member == null)
                return;
            Leave(room, screenname, member.Connection);
            member.Connection?.Close();
        }

        private void Close(Room room)
        {
            List<Member> members;
            lock (m_Lock)
            {
                m_Rooms.Remove(room.Name.ToLower());
                members = new List<Member>(room.Members);
                room.Members.Clear();
            }
            foreach (Member m in members)
                m.Connection?.Close();
            Print(room, "closed by {0}", room.Owner);
        }

        private void Print(Room room, string format, params object[] args)
        {
            lock (m_Out)
            {
                m_Out.WriteLine("[" + room.Name + "] " + string.Format(format, args));
                m_Out.Flush();
            }
        }

        private byte[] NewTicket(string screenname, Room room)
        {
            byte[] cookie = new byte[16];
            lock (m_Lock)
            {
                m_Random.NextBytes(cookie);
                m_Tickets[Convert.ToBase64String(cookie)] = new Ticket { ScreenName = screenname, Room = room };
            }
            return cookie;
        }

        /// <summary>
        /// The hello (version 1) of a new connection, with TLV 0x06 the cookie of a service
        /// handed on; a sign-on has none.
        /// </summary>
        private Ticket TakeTicket(byte[] data)
        {
            if (data.Length < 8 || Word(data, 4) != 0x06)
                return null;
            string key = Convert.ToBase64String(Slice(data, 8, Word(data, 6)));
            lock (m_Lock)
            {
                Ticket ticket;
                if (m_Tickets.TryGetValue(key, out ticket))
                    m_Tickets.Remove(key);
                return ticket;
            }
        }

        private static byte[] UserInfo(string screenname)
        {
            return Join(ByteString(screenname), Words(0), Words(0));
        }

        /// <summary>
        /// The value of the first TLV of this type from pos on, or null.
        /// </summary>
        private static byte[] FindTLV(byte[] data, int pos, ushort type)
        {
            for (; pos + 4 <= data.Length; pos += 4 + Word(data, pos + 2))
                if (Word(data, pos) == type)
                    return Slice(data, pos + 4, Word(data, pos + 2));
            return null;
        }

        private static string TLVString(byte[] data, int pos, ushort type)
        {
            byte[] value = FindTLV(data, pos, type);
            return value == null ? null : Latin1.GetString(value);
        }

        private static ushort Word(byte[] data, int pos)
        {
            return (ushort)(data[pos] << 8 | data[pos + 1]);
        }

        private static byte[] Words(int value)
        {
            return new[] { (byte)(value >> 8), (byte)value };
        }

        private static byte[] TLV(ushort type, byte[] value)
        {
            return Join(Words(type), Words(value.Length), value);
        }

        private static byte[] ByteString(string value)
        {
            return Join(new[] { (byte)value.Length }, Latin1.GetBytes(value));
        }

        private static byte[] Slice(byte[] data, int pos, int count)
        {
            byte[] part = new byte[count];
            Buffer.BlockCopy(data, pos, part, 0, count);
            return part;
        }

        internal static byte[] Join(params byte[][] parts)
        {
            List<byte> buffer = new List<byte>();
            foreach (byte[] part in parts)
                buffer.AddRange(part);
            return buffer.ToArray();
        }
    }

    public class Room
    {
        public string Name, FullName, Owner;
        public ushort Exchange;
        public List<Member> Members = new List<Member>();
        public HashSet<string> Banned = new HashSet<string>();
    }

    public class Member
    {
        public string ScreenName;
        public Connection Connection;
    }

    internal class Ticket
    {
        public string ScreenName;
        public Room Room;
    }

    /// <summary>
    /// One client connection: FLAP frames in and out.
    /// </summary>
    public class Connection
    {
        private readonly Socket m_Socket;
        private ushort m_Sequence;
        internal Ticket Ticket;

        public Connection(Socket socket)
        {
            m_Socket = socket;
        }

        public byte[] Read(int count)
        {
            byte[] buffer = new byte[count];
            for (int pos = 0; pos < count; )
            {
                int received = m_Socket.Receive(buffer, pos, count - pos, SocketFlags.None);
                if (received == 0)
                    return null;
                pos += received;
            }
            return buffer;
        }

        public void Send(byte channel, byte[] data)
        {
            lock (this)
            {
                byte[] header = { 0x2A, channel, (byte)(m_Sequence >> 8), (byte)m_Sequence, (byte)(data.Length >> 8), (byte)data.Length };
                m_Sequence++;
                try { m_Socket.Send(Server.Join(header, data)); }
                catch (Exception) { }
            }
        }

        public void SendSNAC(ushort family, ushort subtype, uint requestid, params byte[][] parts)
        {
            byte[] header = new byte[10];
            header[0] = (byte)(family >> 8); header[1] = (byte)family;
            header[2] = (byte)(subtype >> 8); header[3] = (byte)subtype;
            header[6] = (byte)(requestid >> 24); header[7] = (byte)(requestid >> 16);
            header[8] = (byte)(requestid >> 8); header[9] = (byte)requestid;
            Send(2, Server.Join(header, Server.Join(parts)));
        }

        public void Close()
        {
            try { m_Socket.Shutdown(SocketShutdown.Both); }
            catch (Exception) { }
            m_Socket.Close();
        }
    }
}
