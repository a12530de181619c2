using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Oscar5Plugin
{
    /// <summary>
    /// Builds the FLAP packets the client sends, in the form Plugin's parsers expect back.
    /// </summary>
    internal static class PacketBuilder
    {
        private static readonly Random m_Random = new Random();

        public static FLAPPacket FLAPConnection()
        {
            FLAPPacket packet = new FLAPPacket();
            packet.Channel = FLAPChannel.Connect;
            packet.Data = new byte[] { 0, 0, 0, 1 };
            return packet;
        }

        public static FLAPPacket FLAPCookie(byte[] cookie)
        {
            FLAPPacket packet = FLAPConnection();
            packet.Data = Join(packet.Data, Tools.MakeTLV(0x06, cookie));
            return packet;
        }

        public static FLAPPacket FLAPClose()
        {
            FLAPPacket packet = new FLAPPacket();
            packet.Channel = FLAPChannel.Close;
            packet.Data = new byte[0];
            return packet;
        }

        /// <summary>
        /// A SNAC: the ten-byte header, then the parts one after another.
        /// </summary>
        private static FLAPPacket SNAC(ushort family, ushort subtype, uint requestid, params byte[][] parts)
        {
            byte[] header = new byte[10];
            Tools.PutSNACHeader(header, family, subtype, 0, requestid);
            FLAPPacket packet = new FLAPPacket();
            packet.Data = Join(header, Join(parts));
            return packet;
        }

        private static byte[] Join(params byte[][] parts)
        {
            List<byte> buffer = new List<byte>();
            foreach (byte[] part in parts)
                buffer.AddRange(part);
            return buffer.ToArray();
        }

        private static byte[] Word(ushort value)
        {
            byte[] buffer = new byte[2];
            Tools.PutWord(buffer, 0, value);
            return buffer;
        }

        /// <summary>
        /// A string behind its one-byte length, as room cookies and screen names go.
        /// </summary>
        private static byte[] ByteString(string value)
        {
            return Join(new byte[] { (byte)value.Length }, Encoding.ASCII.GetBytes(value));
        }

        /// <summary>
        /// The families each kind of connection uses, with their versions.
        /// </summary>
        private static ushort[] Families(FLAPSocketType sockettype)
        {
            switch (sockettype)
            {
                case FLAPSocketType.ChatNavigation:
                    return new ushort[] { 0x01, 4, 0x0D, 1 };
                case FLAPSocketType.Chat:
                    return new ushort[] { 0x01, 3, 0x0E, 1 };
                default:
                    return new ushort[] { 0x01, 3, 0x02, 1, 0x03, 1, 0x04, 1, 0x09, 1, 0x13, 3 };
            }
        }

        internal static class SNACSignOn
        {
            public static FLAPPacket SignOn(string screenname)
            {
                return SNAC(0x17, 0x06, 0, Tools.MakeTLV(0x01, screenname));
            }

            /// <summary>
            /// The MD5 login: the hash of the server's key, the password and the client string.
            /// </summary>
            public static FLAPPacket Logon(string screenname, string password, byte[] key)
            {
                byte[] hash = MD5.Create().ComputeHash(Join(key, Encoding.ASCII.GetBytes(password),
                    Encoding.ASCII.GetBytes("AOL Instant Messenger (SM)")));
                return SNAC(0x17, 0x02, 0, Tools.MakeTLV(0x01, screenname), Tools.MakeTLV(0x25, hash));
            }
        }

        internal static class SNACGeneric
        {
            public static FLAPPacket ServiceRequest(ushort family)
            {
                return SNAC(0x01, 0x04, 0, Word(family));
            }

            public static FLAPPacket Capabilities(FLAPSocketType sockettype)
            {
                List<byte> versions = new List<byte>();
                foreach (ushort value in Families(sockettype))
                    versions.AddRange(Word(value));
                return SNAC(0x01, 0x17, 0, versions.ToArray());
            }

            public static FLAPPacket RateInfoRequest()
            {
                return SNAC(0x01, 0x06, 0);
            }

            public static FLAPPacket RateInfoAck(byte[] classlist)
            {
                return SNAC(0x01, 0x08, 0, classlist);
            }

            /// <summary>
            /// Each family with its version, tool id and tool version.
            /// </summary>
            public static FLAPPacket ClientReady(FLAPSocketType sockettype)
            {
                ushort[] families = Families(sockettype);
                List<byte> ready = new List<byte>();
                for (int i = 0; i < families.Length; i += 2)
                {
                    ready.AddRange(Word(families[i]));
                    ready.AddRange(Word(families[i + 1]));
                    ready.AddRange(Word(0x0110));
                    ready.AddRange(Word(0x0739));
                }
                return SNAC(0x01, 0x02, 0, ready.ToArray());
            }

            /// <summary>
            /// Asks the BOS server for the chat service of one room: exchange, room cookie and
            /// instance.
            /// </summary>
            public static FLAPPacket ChatServiceRequest(ChatInfo chatinfo, uint requestid)
            {
                byte[] room = Join(Word(chatinfo.Exchange), ByteString(chatinfo.FullName), Word(chatinfo.Instance));
                return SNAC(0x01, 0x04, requestid, Word(0x0E), Tools.MakeTLV(0x01, room));
            }
        }

        internal static class SNACChatNav
        {
            /// <summary>
            /// Creates, or finds, the room named by chatinfo on its exchange.
            /// </summary>
            public static FLAPPacket Create(ChatInfo chatinfo, uint requestid)
            {
                return SNAC(0x0D, 0x08, requestid, Word(chatinfo.Exchange), ByteString("create"),
                    Word(0xFFFF), new byte[] { 0x01 }, Word(1), Tools.MakeTLV(0xD3, chatinfo.Name));
            }
        }

        /// <summary>
        /// Room messages (0x0E/0x05), and the owner's requests the protocol leaves to this client:
        /// ban 0x0E/0x31, unban 0x0E/0x32, kick 0x0E/0x33 (each a screen name behind its length)
        /// and close 0x0E/0x34. The server answers each with 0x0E/0x01: the request id, and the
        /// code 0 (done) or 13 (refused).
        /// </summary>
        internal static class SNACChat
        {
            /// <summary>
            /// The message's 8-byte cookie comes first; the room's echo carries it back.
            /// </summary>
            public static FLAPPacket Message(string text)
            {
                byte[] cookie = new byte[8];
                lock (m_Random)
                    m_Random.NextBytes(cookie);
                byte[] info = Tools.MakeTLV(0x01, text);
                return SNAC(0x0E, 0x05, 0, cookie, Word(0x03), Tools.MakeTLV(0x01, new byte[0]),
                    Tools.MakeTLV(0x06, new byte[0]), Tools.MakeTLV(0x05, info));
            }

            public static FLAPPacket Ban(string screenname, uint requestid)
            {
                return SNAC(0x0E, 0x31, requestid, ByteString(screenname));
            }

            public static FLAPPacket Unban(string screenname, uint requestid)
            {
                return SNAC(0x0E, 0x32, requestid, ByteString(screenname));
            }

            public static FLAPPacket Kick(string screenname, uint requestid)
            {
                return SNAC(0x0E, 0x33, requestid, ByteString(screenname));
            }

            public static FLAPPacket Close()
            {
                return SNAC(0x0E, 0x34, 0);
            }
        }
    }
}
