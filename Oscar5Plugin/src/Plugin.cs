/*
 * Runs a chat client session over FLAP connections that carry SNAC messages, all fed into one
 * receive handler that dispatches on SNAC family and subtype. SignOn opens the auth connection;
 * its logon reply names the main session (BOS) server and a cookie, and every later connection
 * presents a cookie stored in m_Cookies under its socket. Each service connection runs the same
 * handshake (service ready, capabilities, rate info, client ready), and the socket type then
 * decides whether the session is signed on, queued room joins are sent, or a room join is
 * reported. Joining a room goes from the queue to a chat-navigation connection, then back through
 * BOS for a room connection. Requests are matched to replies by FNAC ids kept in dictionaries that
 * SignOn creates and SignOff drops, so the chat methods need a live sign-on.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using LighthouseShared;

namespace Oscar5Plugin
{
    public class Plugin : IClientPlugin, IPlugin
    {
        /// <summary>
        /// The auth socket lives only until the logon reply, BOS carries the session, and the
        /// chat-navigation socket is opened on the first redirect for service 13.
        /// </summary>
        FLAPSocket m_AuthSocket, m_BOSSocket, m_ChatNavSocket;
        /// <summary>
        /// Rooms waiting for a connected chat-navigation socket; ProcessChatJoinQueue drains them
        /// in order.
        /// </summary>
        Queue<ChatInfo> m_ChatJoinQueue;
        /// <summary>
        /// Rooms whose create request went to chat navigation, keyed by that request's FNAC id;
        /// HandleChatInfo takes an entry out when the reply with the same id arrives.
        /// </summary>
        Dictionary<uint, ChatInfo> m_ChatNavCreateRequests;
        /// <summary>
        /// Rooms whose chat service request went out on BOS, keyed by that request's FNAC id; a
        /// redirect for service 14 with the same id opens the room's socket.
        /// </summary>
        Dictionary<uint, ChatInfo> m_ChatNavRedirectRequests;
        /// <summary>
        /// Each open room connection mapped to its room; every chat handler finds its room through
        /// the socket the packet arrived on.
        /// </summary>
        Dictionary<FLAPSocket, ChatInfo> m_ChatSockets;
        /// <summary>
        /// Target screen names of ban, unban and kick requests, keyed by the FNAC id sent, so
        /// HandleChatError can match the result to the name.
        /// </summary>
        Dictionary<uint, string> m_PendingBans, m_PendingUnbans, m_PendingKicks;

        /// <summary>
        /// m_ScreenName holds the normalized form built in SignOn; m_FormattedScreenName is taken
        /// from TLV 1 of the logon reply.
        /// </summary>
        string m_ScreenName, m_FormattedScreenName, m_Password;
        /// <summary>
        /// Port from the logon reply's BOS address; chat-navigation and room connections reuse it
        /// with the host their redirect names.
        /// </summary>
        int m_BOSPort;
        /// <summary>
        /// One counter shared by every request kind, so ban, kick, create and service request ids
        /// never repeat within a session until the counter wraps.
        /// </summary>
        uint m_LastFNACID;
        bool m_SignedOn;
        /// <summary>
        /// Server and port come from Load and are used by the two-argument SignOn.
        /// </summary>
        string m_Server;
        int m_Port;
        /// <summary>
        /// Kept open from Load until Unload closes it.
        /// </summary>
        FileStream m_SettingsFile;

        // The cookie each new service connection presents; connections to one server can wait
        // at once, so they are told apart by socket.
        Dictionary<FLAPSocket, byte[]> m_Cookies;

        #region IClientplugin members
        /// <summary>
        /// Load falls back to this when the settings have no Server line.
        /// </summary>
        public string DefaultServer
        {
            get { return "login.oscar.aol.com"; }
        }

        public int DefaultPort
        {
            get { return 5190; }
        }
        #endregion

        #region IPlugin Members
        public string Name
        {
            get { return "Oscar5 Client"; }
        }

        public Version Version
        {
            get { return new Version("0.1"); }
        }

        public string Description
        {
            get { return "An AIM/OSCAR client by taldenex, using the protocol as captured from AIM 5.5"; }
        }

        /// <summary>
        /// True from the BOS rate-info exchange in HandleRateInfo until ProcessSignOff.
        /// </summary>
        public bool SignedOn
        {
            get { return m_SignedOn; }
        }

        public string ScreenName
        {
            get { return m_ScreenName; }
        }

        /// <summary>
        /// Relies on Load having set m_Server and m_Port.
        /// </summary>
        public void SignOn(string screenname, string password)
        {
            SignOn(screenname, password, m_Server, m_Port);
        }

        public void SignOn(string screenname, string password, string host, int port)
        {
            // A second sign-on first closes what the first one left open.
            SignOff();
            // SignOff sets these collections to null, so each sign-on builds fresh ones.
            m_Cookies = new Dictionary<FLAPSocket, byte[]>();
            m_ChatNavCreateRequests = new Dictionary<uint, ChatInfo>();
            m_ChatJoinQueue = new Queue<ChatInfo>();
            m_ChatNavRedirectRequests = new Dictionary<uint, ChatInfo>();
            m_ChatSockets = new Dictionary<FLAPSocket, ChatInfo>();
            m_PendingBans = new Dictionary<uint, string>();
            m_PendingUnbans = new Dictionary<uint, string>();
            m_PendingKicks = new Dictionary<uint, string>();

            // For example, "My Name" becomes "myname". The sign-on and logon packets carry this
            // form, and chat owner detection compares against it.
            m_ScreenName = screenname.ToLower().Replace(" ", "");
            m_Password = password;

            if (m_AuthSocket != null)
                m_AuthSocket.Close();

            OnStatusUpdate(this, "Connecting");
            // Only the BOS socket gets a disconnect handler, so losing the auth socket never signs
            // off.
            m_AuthSocket = new FLAPSocket(FLAPSocketType.Auth);
            m_AuthSocket.OnReceivePacket += new FLAPSocket.ReceivePacketHandler(Socket_OnReceivePacket);
            // The sequence continues when the server's Connect-channel packet reaches
            // Socket_OnReceivePacket.
            m_AuthSocket.Connect(host, port);
        }

        // Closing the BOS socket signs off again from its receive thread as well; one at a time.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void SignOff()
        {
            // Each socket is closed and then set to null, so a repeated SignOff skips it.
            if (m_AuthSocket != null)
            {
                m_AuthSocket.Close();
                m_AuthSocket = null;
            }
            if (m_BOSSocket != null)
            {
                m_BOSSocket.Close();
                m_BOSSocket = null;
            }
            if (m_ChatNavSocket != null)
            {
                m_ChatNavSocket.Close();
                m_ChatNavSocket = null;
            }
            // Room sockets are closed before the map is cleared, because clearing drops the only
            // references to them.
            if (m_ChatSockets != null)
            {
                foreach (KeyValuePair<FLAPSocket, ChatInfo> kvp in m_ChatSockets)
                    kvp.Key.Close();
                m_ChatSockets.Clear();
                m_ChatSockets = null;
            }
            if (m_ChatJoinQueue != null)
            {
                m_ChatJoinQueue.Clear();
                m_ChatJoinQueue = null;
            }
            if (m_ChatNavCreateRequests != null)
            {
                m_ChatNavCreateRequests.Clear();
                m_ChatNavCreateRequests = null;
            }
            if (m_ChatNavRedirectRequests != null)
            {
                m_ChatNavRedirectRequests.Clear();
                m_ChatNavRedirectRequests = null;
            }
            if (m_PendingBans != null)
            {
                m_PendingBans.Clear();
                m_PendingBans = null;
            }
            if (m_PendingUnbans != null)
            {
                m_PendingUnbans.Clear();
                m_PendingUnbans = null;
            }
            // OnSignedOff fires only if the session had reached signed-on; a sign-on that fails
            // during authorization raises no sign-off event.
            ProcessSignOff();
        }

        private void ProcessSignOff()
        {
            if (m_SignedOn)
            {
                m_SignedOn = false;
                if (OnSignedOff != null)
                    OnSignedOff(this);
            }
        }

        /// <summary>
        /// The room is always queued first. With chat navigation already connected, the create
        /// request goes out now. Otherwise BOS is asked for service 13, and the queue is drained
        /// when that connection finishes its handshake.
        /// </summary>
        public void ChatJoin(string roomname, ushort exchange)
        {
            ChatInfo chatinfo = new ChatInfo(this, roomname, exchange);
            m_ChatJoinQueue.Enqueue(chatinfo);
            if (m_ChatNavSocket != null && m_ChatNavSocket.RawSocket.Connected)
                ProcessChatJoinQueue();
            else
                m_BOSSocket.SendPacket(PacketBuilder.SNACGeneric.ServiceRequest(13));
        }

        /// <summary>
        /// Closes the room's own connection and forgets it; the leave event is raised with both
        /// flags false.
        /// </summary>
        public void ChatLeave(IChatInfo chatinfo)
        {
            FLAPSocket chatsock = ((ChatInfo)chatinfo).Socket;
            chatsock.Close();
            m_ChatSockets.Remove(chatsock);
            OnChatLeave(this, chatinfo, false, false);
        }

        /// <summary>
        /// Returns the 8-byte cookie at offset 10 of the sent SNAC, the offset HandleChatMessage
        /// reads incoming cookies from, so a caller can match the echo of its own message.
        /// </summary>
        public ulong ChatMessage(IChatInfo chatinfo, string message)
        {
            FLAPSocket chatsock = ((ChatInfo)chatinfo).Socket;
            FLAPPacket packet = PacketBuilder.SNACChat.Message(message);
            chatsock.SendPacket(packet);
            return Tools.GetQword(packet.Data, 10);
        }

        /// <summary>
        /// The name is stored under a fresh FNAC id before sending, so the reply can be matched by
        /// HandleChatError.
        /// </summary>
        public void ChatBan(IChatInfo chatinfo, string screenname)
        {
            FLAPSocket chatsock = ((ChatInfo)chatinfo).Socket;
            uint fnacid = GetNextFNACID();
            m_PendingBans.Add(fnacid, screenname);
            chatsock.SendPacket(PacketBuilder.SNACChat.Ban(screenname, fnacid));
        }

        public void ChatUnban(IChatInfo chatinfo, string screenname)
        {
            FLAPSocket chatsock = ((ChatInfo)chatinfo).Socket;
            uint fnacid = GetNextFNACID();
            m_PendingUnbans.Add(fnacid, screenname);
            chatsock.SendPacket(PacketBuilder.SNACChat.Unban(screenname, fnacid));
        }

        public void ChatKick(IChatInfo chatinfo, string screenname)
        {
            FLAPSocket chatsock = ((ChatInfo)chatinfo).Socket;
            uint fnacid = GetNextFNACID();
            m_PendingKicks.Add(fnacid, screenname);
            chatsock.SendPacket(PacketBuilder.SNACChat.Kick(screenname, fnacid));
        }

        /// <summary>
        /// Unlike ChatLeave, this only sends a request; the room's socket stays open and mapped.
        /// </summary>
        public void ChatClose(IChatInfo chatinfo)
        {
            FLAPSocket chatsock = ((ChatInfo)chatinfo).Socket;
            chatsock.SendPacket(PacketBuilder.SNACChat.Close());
        }

        public event ChatJoinHandler OnChatJoin;
        public event ChatLeaveHandler OnChatLeave;
        public event ChatMessageHandler OnChatMessage;
        public event ChatUserHandler OnChatOwnerDetect, OnChatBan, OnChatBanFailed, OnChatUnban,
            OnChatUnbanFailed, OnChatKick, OnChatKickFailed, OnChatUserJoin, OnChatUserLeave;

        public event SignOnHandler OnSignedOn;

        public event SignOffHandler OnSignedOff;

        public event ErrorCodeHandler OnSignOnError;

        public event StatusUpdateHandler OnStatusUpdate;

        public event RawPacketHandler OnRawPacket;
        #endregion

        #region Packet handling methods
        /// <summary>
        /// Registered only on the BOS socket, so this check decides whether a disconnect ends the
        /// session.
        /// </summary>
        private void Socket_OnDisconnect(FLAPSocket sender)
        {
            if (sender == m_BOSSocket)
                SignOff();
        }

        /// <summary>
        /// Every socket's packets arrive here, and packet.Socket tells them apart. On the Connect
        /// channel, a socket with a waiting cookie is a service connection and presents the cookie
        /// once. A socket without one is taken as the auth connection and sends the hello and
        /// screen name.
        /// </summary>
        private void Socket_OnReceivePacket(FLAPPacket packet)
        {
            switch (packet.Channel)
            {
                case FLAPChannel.Connect:

                    // Cookies are added by the handler of one socket and used on another socket's
                    // receive path, so every access locks the dictionary.
                    lock (m_Cookies)
                    {
                        if (m_Cookies.ContainsKey(packet.Socket))
                        {
                            packet.Socket.SendPacket(PacketBuilder.FLAPCookie(m_Cookies[packet.Socket]));
                            m_Cookies.Remove(packet.Socket);
                        }
                        else
                        {
                            packet.Socket.SendPacket(PacketBuilder.FLAPConnection());
                            packet.Socket.SendPacket(PacketBuilder.SNACSignOn.SignOn(m_ScreenName));
                        }
                    }
                    break;

                case FLAPChannel.SNAC:
                    // A raw-packet subscriber sees every SNAC first and stops normal handling by
                    // returning false.
                    if (OnRawPacket != null)
                    {
                        if (OnRawPacket(this, packet.Data))
                            HandleSNAC(packet);
                    }
                    else
                        HandleSNAC(packet);
                    break;

                // An Error-channel packet closes the socket it came on.
                case FLAPChannel.Error:
                    packet.Socket.Close();
                    break;
            }
        }

        /// <summary>
        /// A SNAC starts with a 10-byte header: family word at 0, subtype word at 2, and the
        /// request id dword at 6, which the redirect, chat-info and chat-error handlers read.
        /// Anything shorter is dropped.
        /// </summary>
        private void HandleSNAC(FLAPPacket packet)
        {
            if (!InBounds(packet.Data, 0, 10))
                return;
            ushort family = Tools.GetWord(packet.Data, 0), subtype = Tools.GetWord(packet.Data, 2);
            switch (family)
            {
                // Family 1 is the generic handshake that every connection type goes through.
                case 0x01:
                    switch (subtype)
                    {
                        case 0x0003: // service ready
                            HandleServerReady(packet);
                            break;
                        case 0x0005: // redirect
                            HandleRedirect(packet);
                            break;
                        case 0x0007:
                            HandleRateInfo(packet);
                            break;
                        case 0x0018:
                            HandleCapabilitiesAck(packet);
                            break;

                    }
                    break;

                case 0x0D:
                    switch (subtype)
                    {
                        case 0x0009: // chat navigation info
                            HandleChatInfo(packet);
                            break;
                    }
                    break;
                case 0x0E:
                    switch (subtype)
                    {
                        case 0x0001:
                            HandleChatError(packet);
                            break;
                        case 0x0003:
                            HandleChatUserJoin(packet);
                            break;
                        case 0x0004:
                            HandleChatUserLeave(packet);
                            break;
                        case 0x0026:
                            HandleChatJoined(packet);
                            break;
                        case 0x0006:
                            HandleChatMessage(packet);
                            break;
                        case 0x0030:
                            HandleChatOwnerDetect(packet);
                            break;
                    }
                    break;

                // Family 0x17 is authorization. Subtype 7 carries a length-prefixed key, for
                // example a length word of 10 at offset 10 followed by 10 bytes at offsets 12 to
                // 21, and the logon packet is built from the password and that key.
                case 0x17:
                    switch (subtype)
                    {
                        case 0x0007:
                            if (!InBounds(packet.Data, 10, 2))
                                break;
                            byte[] authcookie = new byte[Tools.GetWord(packet.Data, 10)];
                            if (!InBounds(packet.Data, 12, authcookie.Length))
                                break;
                            Buffer.BlockCopy(packet.Data, 12, authcookie, 0, authcookie.Length);
                            OnStatusUpdate(this, "Authorizing");
                            packet.Socket.SendPacket(PacketBuilder.SNACSignOn.Logon(m_ScreenName, m_Password, authcookie));
                            break;
                        case 0x0003:
                            HandleLogonReply(packet);
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// The logon reply body after the header is a TLV list: a type word, a length word, then
        /// that many value bytes.
        /// </summary>
        private void HandleLogonReply(FLAPPacket packet)
        {
            string bosinfo = null;
            string bosip = null;
            int bosport = 0;
            byte[] boscookie = null;
            string errorurl = null;
            int errorcode = 0;

            int pos = 10;
            int length = 0, id = 0;

            // For example, a TLV of type 5 and length 16 at pos 10 has its type at 10, its length
            // at 12 and its value at 14 through 29, and pos becomes 30.
            while (pos < packet.Data.Length)
            {
                if (!InBounds(packet.Data, pos, 4))
                    break;
                id = Tools.GetWord(packet.Data, pos);
                pos += 2;
                length = Tools.GetWord(packet.Data, pos);
                pos += 2;
                if (!InBounds(packet.Data, pos, length))
                    break;
                switch (id)
                {
                    case 0x01:
                        m_FormattedScreenName = ASCIIEncoding.ASCII.GetString(packet.Data, pos, length);
                        break;
                    case 0x05:
                        bosinfo = ASCIIEncoding.ASCII.GetString(packet.Data, pos, length);
                        // The server TLV has the form host:port; the port is kept in m_BOSPort for
                        // later service connections.
                        string[] split = bosinfo.Split(":".ToCharArray());
                        bosip = split[0];
                        bosport = Convert.ToInt32(split[1]);
                        break;
                    case 0x06:
                        boscookie = new byte[length];
                        Buffer.BlockCopy(packet.Data, pos, boscookie, 0, length);
                        break;
                    case 0x04:
                        errorurl = ASCIIEncoding.ASCII.GetString(packet.Data, pos, length);
                        break;
                    case 0x08:
                        if (length >= 2)
                            errorcode = Tools.GetWord(packet.Data, pos);
                        break;
                }
                pos += length;
            }

            // A refused sign-on (a wrong password, say) names no server: an error code instead.
            if (bosinfo == null)
            {
                packet.Socket.Close();
                if (OnSignOnError != null)
                    OnSignOnError(this, errorcode, errorurl);
                return;
            }

            // From here the auth connection is finished with a FLAP close, and the session moves
            // to BOS.
            OnStatusUpdate(this, "Authorized");

            packet.Socket.SendPacket(PacketBuilder.FLAPClose());
            packet.Socket.Close();
            m_BOSPort = bosport;

            m_BOSSocket = new FLAPSocket(FLAPSocketType.BOS);
            m_BOSSocket.OnReceivePacket += new FLAPSocket.ReceivePacketHandler(Socket_OnReceivePacket);
            m_BOSSocket.OnDisconnect += new FLAPSocket.DisconnectHandler(Socket_OnDisconnect);
            // The cookie is stored before Connect so that it is already present when the server's
            // Connect-channel packet arrives.
            lock (m_Cookies)
                m_Cookies.Add(m_BOSSocket, boscookie);
            m_BOSSocket.Connect(bosip, bosport);
        }

        /// <summary>
        /// First step of the per-service handshake: the reply is the capability list for this
        /// socket's type.
        /// </summary>
        private void HandleServerReady(FLAPPacket packet)
        {
            packet.Socket.SendPacket(PacketBuilder.SNACGeneric.Capabilities(packet.Socket.SocketType));
        }

        private void HandleCapabilitiesAck(FLAPPacket packet)
        {
            packet.Socket.SendPacket(PacketBuilder.SNACGeneric.RateInfoRequest());
        }

        /// <summary>
        /// Rate info is a class-count word at 10, followed by 30-byte class records whose first 2
        /// bytes are the class id. Only the ids are copied for the acknowledgement. For example, a
        /// count of 3 gives a 6-byte list read from offsets 12, 42 and 72.
        /// </summary>
        private void HandleRateInfo(FLAPPacket packet)
        {
            int pos = 10;
            if (!InBounds(packet.Data, pos, 2))
                return;
            int classcount = Tools.GetWord(packet.Data, pos);
            pos += 2;
            byte[] classlist = new byte[classcount * 2];

            for (int i = 0; i < classcount; i++)
            {
                if (!InBounds(packet.Data, pos, 2))
                    return;
                Buffer.BlockCopy(packet.Data, pos, classlist, i * 2, 2);
                pos += 30;
            }

            packet.Socket.SendPacket(PacketBuilder.SNACGeneric.RateInfoAck(classlist));
            packet.Socket.SendPacket(PacketBuilder.SNACGeneric.ClientReady(packet.Socket.SocketType));

            // The handshake ends here for every connection; what follows depends on the
            // connection's role.
            switch (packet.Socket.SocketType)
            {
                case FLAPSocketType.BOS:
                    m_SignedOn = true;
                    OnStatusUpdate(this, "Signed On");
                    OnSignedOn(this);
                    break;
                case FLAPSocketType.ChatNavigation:
                    ProcessChatJoinQueue();
                    break;
                case FLAPSocketType.Chat:
                    // HandleRedirect put this socket into m_ChatSockets before connecting it, so
                    // the room is found here.
                    OnChatJoin(this, m_ChatSockets[packet.Socket]);
                    break;
            }
        }

        /// <summary>
        /// The request id at offset 6 ties a redirect to the service request that caused it. The
        /// body is a TLV list: 0x0D names the service, 0x05 the server host, and 0x06 the cookie.
        /// </summary>
        private void HandleRedirect(FLAPPacket packet)
        {
            uint requestid = Tools.GetDword(packet.Data, 6);
            int pos = 10;
            ushort tlvid = 0, tlvlen = 0, service = 0;
            string tlvserver = null;
            byte[] tlvcookie = null;


            // A leading word 00 06 at offset 10 is stepped over before the TLVs are parsed.
            if (InBounds(packet.Data, pos, 2) && packet.Data[pos] == 0 && packet.Data[pos + 1] == 6)
                pos += 2;

            while (pos < packet.Data.Length)
            {
                if (!InBounds(packet.Data, pos, 4))
                    break;
                tlvid = Tools.GetWord(packet.Data, pos);
                pos += 2;
                tlvlen = Tools.GetWord(packet.Data, pos);
                pos += 2;
                if (!InBounds(packet.Data, pos, tlvlen))
                    break;
                switch (tlvid)
                {
                    case 0x0001:
                        break;
                    case 0x000D:
                        if (tlvlen >= 2)
                            service = Tools.GetWord(packet.Data, pos);
                        break;
                    case 0x0005:
                        tlvserver = ASCIIEncoding.ASCII.GetString(packet.Data, pos, tlvlen);
                        break;
                    case 0x0006:
                        tlvcookie = new byte[tlvlen];
                        Buffer.BlockCopy(packet.Data, pos, tlvcookie, 0, tlvlen);
                        break;
                }
                pos += tlvlen;
            }

            // Service 13 opens chat navigation and service 14 opens the room from a pending
            // request; any other service is ignored.
            switch (service)
            {
                case 13: // 0x0D
                    // Two quick joins ask for room navigation twice; a live connection serves both.
                    if (m_ChatNavSocket != null && m_ChatNavSocket.RawSocket.Connected)
                        break;
                    m_ChatNavSocket = new FLAPSocket(FLAPSocketType.ChatNavigation);
                    m_ChatNavSocket.OnReceivePacket += new FLAPSocket.ReceivePacketHandler(Socket_OnReceivePacket);
                    lock (m_Cookies)
                        m_Cookies.Add(m_ChatNavSocket, tlvcookie);
                    m_ChatNavSocket.Connect(tlvserver, m_BOSPort);
                    break;
                case 14: // 0x0E
                    // A room redirect whose request id is not pending opens nothing.
                    if (m_ChatNavRedirectRequests.ContainsKey(requestid))
                    {
                        ChatInfo chatinfo = m_ChatNavRedirectRequests[requestid];
                        m_ChatNavRedirectRequests.Remove(requestid);

                        FLAPSocket chatsock = new FLAPSocket(FLAPSocketType.Chat);
                        chatsock.OnReceivePacket += new FLAPSocket.ReceivePacketHandler(Socket_OnReceivePacket);
                        // The room is mapped and given its socket before Connect, because the
                        // handshake end in HandleRateInfo looks it up by socket.
                        m_ChatSockets.Add(chatsock, chatinfo);
                        chatinfo.Socket = chatsock;
                        lock (m_Cookies)
                            m_Cookies.Add(chatsock, tlvcookie);
                        chatsock.Connect(tlvserver, m_BOSPort);
                    }
                    break;
            }
        }

        /// <summary>
        /// The request id at offset 6 must match a pending create request; otherwise the reply is
        /// ignored. TLV 4 holds the room: 2 skipped bytes, a 1-byte name length, the name, a 2-byte
        /// instance, 3 more bytes, and then nested entries laid out as type, length and value.
        /// </summary>
        private void HandleChatInfo(FLAPPacket packet)
        {
            int pos = 6;
            uint requestid = Tools.GetDword(packet.Data, pos);
            pos += 4;

            if (m_ChatNavCreateRequests.ContainsKey(requestid))
            {
                ChatInfo chatinfo = m_ChatNavCreateRequests[requestid];
                m_ChatNavCreateRequests.Remove(requestid);

                while (pos < packet.Data.Length)
                {
                    if (!InBounds(packet.Data, pos, 4))
                        break;
                    int tlvtype = Tools.GetWord(packet.Data, pos);
                    pos += 2;
                    int tlvlen = Tools.GetWord(packet.Data, pos);
                    pos += 2;
                    if (!InBounds(packet.Data, pos, tlvlen))
                        break;
                    switch (tlvtype)
                    {
                        case 0x04:
                            int tlvend = pos + tlvlen;
                            int dataend = pos;
                            dataend += 2; // because it counts from 0x04
                            if (dataend >= tlvend)
                                break;
                            // For example, with a name length of 5 the name takes the next 5
                            // bytes, the instance word follows, and the 3-byte skip brings dataend
                            // to the first nested entry.
                            byte namelen = packet.Data[dataend];
                            dataend++;
                            // Both the name and the instance word after it must fit inside the
                            // TLV.
                            if (namelen + 2 > tlvend - dataend)
                                break;
                            chatinfo.m_FullName = ASCIIEncoding.ASCII.GetString(packet.Data, dataend, namelen);
                            dataend += namelen;
                            chatinfo.m_Instance = Tools.GetWord(packet.Data, dataend);
                            dataend += 2;
                            dataend += 3;


                            while (dataend < pos + tlvlen)
                            {
                                if (4 > tlvend - dataend)
                                    break;
                                int entrytype = Tools.GetWord(packet.Data, dataend);
                                dataend += 2;
                                int entrylen = Tools.GetWord(packet.Data, dataend);
                                dataend += 2;
                                if (entrylen > tlvend - dataend)
                                    break;
                                switch (entrytype)
                                {
                                    // Entries 0x6A and 0xD3 both set the display name, so the
                                    // later one in the packet wins; 0xD1 gives the maximum message
                                    // length.
                                    case 0xD2:
                                        break;
                                    case 0x6A:
                                        chatinfo.m_DisplayName = ASCIIEncoding.ASCII.GetString(packet.Data, dataend, entrylen);
                                        break;
                                    case 0xD1:
                                        if (entrylen >= 2)
                                            chatinfo.m_MaxMessageLength = Tools.GetWord(packet.Data, dataend);
                                        break;
                                    case 0xD3:
                                        chatinfo.m_DisplayName = ASCIIEncoding.ASCII.GetString(packet.Data, dataend, entrylen);
                                        break;
                                }
                                dataend += entrylen;
                            }
                            break;
                    }
                    pos += tlvlen;
                }
                // The room moves from the create map to the redirect map under a new id, and the
                // BOS reply comes back through HandleRedirect as service 14.
                requestid = GetNextFNACID();
                m_ChatNavRedirectRequests.Add(requestid, chatinfo);
                m_BOSSocket.SendPacket(PacketBuilder.SNACGeneric.ChatServiceRequest(chatinfo, requestid));
            }
        }

        private void HandleChatJoined(FLAPPacket packet)
        {
        }

        /// <summary>
        /// The cookie takes 8 bytes at offset 10 and the TLVs start at 20, so the 2 bytes between
        /// them are skipped. TLV 3 carries the sender as a length-prefixed name, and TLV 5 holds
        /// nested TLVs whose type 1 is the text. The event fires even if the sender or the text
        /// stays null.
        /// </summary>
        private void HandleChatMessage(FLAPPacket packet)
        {
            ChatInfo chatinfo = m_ChatSockets[packet.Socket];
            string sender = null, message = null;
            if (!InBounds(packet.Data, 10, 8))
                return;
            ulong icbmcookie = Tools.GetQword(packet.Data, 10);

            int pos = 20;

            while (pos < packet.Data.Length)
            {
                if (!InBounds(packet.Data, pos, 4))
                    break;
                ushort id = Tools.GetWord(packet.Data, pos);
                pos += 2;
                ushort len = Tools.GetWord(packet.Data, pos);
                pos += 2;
                if (!InBounds(packet.Data, pos, len))
                    break;

                switch (id)
                {
                    case 0x03:
                        if (len < 1)
                            break;
                        byte idlen = packet.Data[pos];
                        if (idlen > len - 1)
                            break;
                        sender = ASCIIEncoding.ASCII.GetString(packet.Data, pos + 1, idlen);
                        break;
                    case 0x05:
                        int datapos = pos;
                        // The nested entries are checked against pos + len, the end of the
                        // enclosing TLV, not the packet end.
                        while (datapos < pos + len)
                        {
                            if (4 > pos + len - datapos)
                                break;
                            ushort tlvtype = Tools.GetWord(packet.Data, datapos);
                            datapos += 2;
                            ushort tlvlen = Tools.GetWord(packet.Data, datapos);
                            datapos += 2;
                            if (tlvlen > pos + len - datapos)
                                break;

                            switch (tlvtype)
                            {
                                case 0x01:
                                    message = ASCIIEncoding.ASCII.GetString(packet.Data, datapos, tlvlen);
                                    break;
                                case 0x06:
                                    break;
                            }
                            datapos += tlvlen;
                        }
                        break;
                }
                pos += len;
            }

            if (OnChatMessage != null)
                OnChatMessage(this, chatinfo, sender, icbmcookie, message);
        }

        /// <summary>
        /// The owner is a 1-byte length and a name starting at offset 10. Ownership is set only
        /// when it equals the normalized m_ScreenName exactly, including case.
        /// </summary>
        private void HandleChatOwnerDetect(FLAPPacket packet)
        {
            int pos = 10;
            if (!InBounds(packet.Data, pos, 1))
                return;
            byte len = packet.Data[pos];
            pos += 1;
            if (!InBounds(packet.Data, pos, len))
                return;
            string owner = ASCIIEncoding.ASCII.GetString(packet.Data, pos, len);

            m_ChatSockets[packet.Socket].m_Owner = owner;
            m_ChatSockets[packet.Socket].m_OwnershipAquired = owner == m_ScreenName;

            if (OnChatOwnerDetect != null)
                OnChatOwnerDetect(this, m_ChatSockets[packet.Socket], owner);
        }

        /// <summary>
        /// The request id at 6 and the result word at 10 are checked against the pending bans, then
        /// unbans, then kicks. Result 0 raises the success event and 13 the failed event. Any other
        /// code removes the entry without an event, and an unknown id is ignored.
        /// </summary>
        private void HandleChatError(FLAPPacket packet)
        {
            if (!InBounds(packet.Data, 10, 2))
                return;
            uint fnacid = Tools.GetDword(packet.Data, 6);
            ushort error = Tools.GetWord(packet.Data, 10);

            if (m_PendingBans.ContainsKey(fnacid))
            {
                if (error == 0)
                    OnChatBan(this, m_ChatSockets[packet.Socket], m_PendingBans[fnacid]);
                else if (error == 13)
                    OnChatBanFailed(this, m_ChatSockets[packet.Socket], m_PendingBans[fnacid]);
                m_PendingBans.Remove(fnacid);
            }
            else if (m_PendingUnbans.ContainsKey(fnacid))
            {
                if (error == 0)
                    OnChatUnban(this, m_ChatSockets[packet.Socket], m_PendingUnbans[fnacid]);
                else if (error == 13)
                    OnChatUnbanFailed(this, m_ChatSockets[packet.Socket], m_PendingUnbans[fnacid]);
                m_PendingUnbans.Remove(fnacid);
            }
            else if (m_PendingKicks.ContainsKey(fnacid))
            {
                if (error == 0)
                    OnChatKick(this, m_ChatSockets[packet.Socket], m_PendingKicks[fnacid]);
                else if (error == 13)
                    OnChatKickFailed(this, m_ChatSockets[packet.Socket], m_PendingKicks[fnacid]);
                m_PendingKicks.Remove(fnacid);
            }
        }

        /// <summary>
        /// The body is a run of user records, each a 1-byte name length, the name, 2 skipped bytes,
        /// a TLV count word and that many skipped TLVs. One join event is raised per record. The
        /// namelen + 4 check covers the name, the skipped bytes and the count; for example, with
        /// namelen 4 the count is at pos+6 and the first TLV at pos+8.
        /// </summary>
        private void HandleChatUserJoin(FLAPPacket packet)
        {
            int pos = 10;

            while (pos < packet.Data.Length)
            {
                byte namelen = packet.Data[pos];
                pos += 1;
                if (!InBounds(packet.Data, pos, namelen + 4))
                    return;
                string screenname = ASCIIEncoding.ASCII.GetString(packet.Data, pos, namelen);
                pos += namelen;

                pos += 2; // probably capabilities and flags

                ushort tlvcount = Tools.GetWord(packet.Data, pos);
                pos += 2;

                for (int l = 0; l < tlvcount; l++)
                {
                    if (!InBounds(packet.Data, pos, 4))
                        return;
                    pos += 2; // type id
                    ushort len = Tools.GetWord(packet.Data, pos);
                    pos += 2;
                    if (!InBounds(packet.Data, pos, len))
                        return;

                    pos += len;
                }

                if (OnChatUserJoin != null)
                    OnChatUserJoin(this, m_ChatSockets[packet.Socket], screenname);
            }
        }

        /// <summary>
        /// Uses the same record layout as HandleChatUserJoin, with one leave event per record.
        /// </summary>
        private void HandleChatUserLeave(FLAPPacket packet)
        {
            int pos = 10;

            while (pos < packet.Data.Length)
            {
                byte namelen = packet.Data[pos];
                pos += 1;
                if (!InBounds(packet.Data, pos, namelen + 4))
                    return;
                string screenname = ASCIIEncoding.ASCII.GetString(packet.Data, pos, namelen);
                pos += namelen;

                pos += 2; // probably capabilities and flags

                ushort tlvcount = Tools.GetWord(packet.Data, pos);
                pos += 2;

                for (int l = 0; l < tlvcount; l++)
                {
                    if (!InBounds(packet.Data, pos, 4))
                        return;
                    pos += 2; // type id
                    ushort len = Tools.GetWord(packet.Data, pos);
                    pos += 2;
                    if (!InBounds(packet.Data, pos, len))
                        return;

                    pos += len;
                }

                if (OnChatUserLeave != null)
                    OnChatUserLeave(this, m_ChatSockets[packet.Socket], screenname);
            }
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Called only once chat navigation is connected. Each queued room gets its own request id
        /// and create packet, and the queue ends empty.
        /// </summary>
        private void ProcessChatJoinQueue()
        {
            while (m_ChatJoinQueue.Count > 0)
            {
                uint requestid = GetNextFNACID();
                ChatInfo chatinfo = m_ChatJoinQueue.Dequeue();
                m_ChatNavCreateRequests.Add(requestid, chatinfo);
                m_ChatNavSocket.SendPacket(PacketBuilder.SNACChatNav.Create(chatinfo, requestid));
            }
        }

        /// <summary>
        /// Increments before returning, so the first id is 1; after uint.MaxValue it wraps to 0.
        /// </summary>
        private uint GetNextFNACID()
        {
            if (m_LastFNACID >= uint.MaxValue)
                m_LastFNACID = 0;
            else
                m_LastFNACID++;

            return m_LastFNACID;
        }

        /// <summary>
        /// True when count bytes starting at pos lie inside data. Comparing count with Length - pos
        /// avoids the int overflow that pos + count could cause. For example, with a length of 12
        /// and pos 10, a count of 2 is true and a count of 3 is false; pos equal to Length with a
        /// count of 0 is true.
        /// </summary>
        private static bool InBounds(byte[] data, int pos, int count)
        {
            return pos >= 0 && count >= 0 && pos <= data.Length && count <= data.Length - pos;
        }
        #endregion

        #region Interface implementations

        public void Load(IPluginHost host)
        {
        }

        /// <summary>
        /// Reads "Server=host" and "Port=number" lines; what they leave out stays at
        /// DefaultServer and DefaultPort.
        /// </summary>
        public void Load(IPluginHost host, FileStream settingsfile)
        {
            // Defaults are set first, so lines that follow override them, and a later duplicate
            // line wins over an earlier one.
            m_SettingsFile = settingsfile;
            m_Server = DefaultServer;
            m_Port = DefaultPort;
            StreamReader reader = new StreamReader(settingsfile);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                // The line is split at the first '=' only, so a value may contain '='. Lines
                // without '=' are skipped, key and value are trimmed, and keys are matched
                // case-sensitively.
                string[] pair = line.Split("=".ToCharArray(), 2);
                if (pair.Length < 2)
                    continue;
                if (pair[0].Trim() == "Server")
                    m_Server = pair[1].Trim();
                else if (pair[0].Trim() == "Port")
                    m_Port = Convert.ToInt32(pair[1].Trim());
            }
        }

        public void ShowProperties()
        {
        }

        public void SaveSettings()
        {
        }

        #endregion
        #region IPlugin Members

        public void Unload()
        {
            // Closes the settings stream that Load kept.
            m_SettingsFile.Close();
        }

        public void UpdateUI()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        #endregion
    }
}
