/*
 * Frames and moves FLAP packets over one TCP socket. Connect opens the connection, creates the
 * rate manager and starts an asynchronous receive loop. That loop gathers the six-byte header,
 * reads the payload, raises OnReceivePacket and re-arms itself. Outgoing packets pass through
 * QueuePacket to the rate manager, which decides when SendPacket adds the header and writes the
 * frame. A socket failure on send or receive closes the socket and raises OnDisconnect through
 * ProcessDisconnect.
 */
using System;
using System.Net.Sockets;

using LighthouseShared;

namespace Oscar5Plugin
{
    /// <summary>
    /// Wrapper around a FLAP socket, manages connecting, receiving and sending, partly static
    /// This class also conatins the RateManager instance that manages the SNAC flow
    /// </summary>
    internal class FLAPSocket
    {
        private Socket m_Socket;

        private byte[] m_RecvBuffer;
        private int m_RecvOffset;

        private ushort m_ClientSequence = 0;

        private FLAPSocketType m_SocketType;

        private bool m_Connected = false;
        private uint m_LastFNACID = 0;

        private RateManager m_RateManager;

        public delegate void ReceivePacketHandler(FLAPPacket packet);
        public event ReceivePacketHandler OnReceivePacket;

        public delegate void DisconnectHandler(FLAPSocket sender);
        public event DisconnectHandler OnDisconnect;

        public FLAPSocketType SocketType
        {
            get { return m_SocketType; }
        }

        public Socket RawSocket
        {
            get { return m_Socket; }
        }

        public RateManager RateManager
        {
            get { return m_RateManager; }
        }

        public FLAPSocket(FLAPSocketType type)
        {
            m_SocketType = type;

            m_Socket = new Socket(AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, ProtocolType.Tcp);
            // Sized to the six-byte FLAP header; each payload is read into its own array, sized
            // from that header.
            m_RecvBuffer = new byte[6];
        }
        
        public void Connect(string host, int port)
        {
            m_Socket.Connect(host, port);
            m_Connected = true;

            // The rate manager is created only here, so QueuePacket must not be called before
            // Connect.
            m_RateManager = new RateManager(this);

            Socket_BeginReceive();
        }

        private void ProcessDisconnect()
        {
            // The flag makes the disconnect event fire at most once per connection, even when
            // Close and an error path both reach here.
            if (m_Connected)
            {
                m_Connected = false;

                if (OnDisconnect != null)
                    OnDisconnect(this);
            }
        }

        public void Close()
        {
            m_Socket.Close();

            ProcessDisconnect();
        }

        public void QueuePacket(FLAPPacket packet)
        {
            m_RateManager.SendPacket(packet);
        }

        // Use this to bypass rate manager
        public void SendPacket(FLAPPacket packet)
        {
            byte[] flap_buffer = new byte[6];

            // Header layout: byte 0 is the signature, byte 1 the channel, bytes 2-3 the sequence
            // and bytes 4-5 the payload length, each word written big-endian.
            flap_buffer[0] = 42; // FLAP signiture
            flap_buffer[1] = (byte)packet.Channel;
            Tools.PutWord(flap_buffer, 2, m_ClientSequence);
            Tools.PutWord(flap_buffer, 4, (ushort)packet.Data.Length);

            // The sequence is written before it is incremented, so the first packet carries 0;
            // after 65535 it wraps to 0.
            if (m_ClientSequence < ushort.MaxValue)
                m_ClientSequence++;
            else
                m_ClientSequence = 0;

            byte[] buffer = new byte[flap_buffer.Length + packet.Data.Length];
            Buffer.BlockCopy(flap_buffer, 0, buffer, 0, flap_buffer.Length);
            Buffer.BlockCopy(packet.Data, 0, buffer, flap_buffer.Length, packet.Data.Length);

            Socket_Send(buffer);
        }

        private void Socket_Send(byte[] buffer)
        {
            try
            {
                int pos = 0;

                // Send may accept fewer bytes than asked, so the loop continues from pos until the
                // whole frame is written.
                while (pos < buffer.Length)
                {
                    pos += m_Socket.Send(buffer, pos, buffer.Length - pos, SocketFlags.None);
                }
            }
            catch (Exception)
            {
                // A send failure closes the socket and reports the disconnect instead of
                // rethrowing.
                try
                {
                    m_Socket.Close();
                }
                finally
                {
                    ProcessDisconnect();
                }
            }
        }

        public uint GetNextFNACID()
        {
            // Incremented before returning, so the first ID is 1; after uint.MaxValue the next is
            // 0.
            if (m_LastFNACID < uint.MaxValue)
                m_LastFNACID++;
            else
                m_LastFNACID = 0;

            return m_LastFNACID;
        }

        private void Socket_BeginReceive()
        {
            try
            {
                // Reads only into the unfilled part of the header buffer, so a header split across
                // several reads is assembled in place.
                m_Socket.BeginReceive(m_RecvBuffer, m_RecvOffset, m_RecvBuffer.Length - m_RecvOffset, SocketFlags.None, new AsyncCallback(Socket_EndReceive), null);
            }
            catch (Exception)
            {
                try
                {
                    m_Socket.Close();
                }
                finally
                {
                    ProcessDisconnect();
                }
            }
        }

        private void Socket_EndReceive(IAsyncResult result)
        {
            try
            {
                int size = m_Socket.EndReceive(result);

                // A zero-byte read means the peer closed the connection.
                if (size == 0)
                {
                    Close();
                    return;
                }

                m_RecvOffset += size;

                // Below six bytes the header is incomplete, so control falls through to another
                // BeginReceive that continues at m_RecvOffset; reads of 4 and then 2 bytes yield
                // one header.
                if (m_RecvOffset >= 6)
                {
                    FLAPPacket packet = new FLAPPacket();

                    packet.Socket = this;
                    packet.Channel = (FLAPChannel)(m_RecvBuffer[1]);
                    // The payload length comes from header bytes 4-5: bytes 0x01 0x2C give
                    // 1*256+44 = 300 bytes.
                    packet.Data = new byte[Tools.GetWord(m_RecvBuffer, 4)];

                    int pos = 0;

                    // The payload is read synchronously on the callback thread, looping because
                    // Receive can return fewer bytes than requested.
                    while (pos < packet.Data.Length)
                    {
                        int received = m_Socket.Receive(packet.Data, pos, packet.Data.Length - pos, SocketFlags.None);

                        if (received == 0)
                        {
                            Close();
                            return;
                        }

                        pos += received;
                    }

                    // Handlers run on this callback thread before the next receive starts, so no
                    // further packet is read until they return.
                    if (OnReceivePacket != null)
                        OnReceivePacket(packet);

                    m_RecvOffset = 0;
                }

                Socket_BeginReceive();
            }
            catch (Exception)
            {
                try
                {
                    m_Socket.Close();
                }
                finally
                {
                    ProcessDisconnect();
                }
            }
        }
    }

    internal class FLAPPacket
    {
        public FLAPSocket Socket;

        public FLAPChannel Channel = FLAPChannel.SNAC;
        public ushort Sequence = 0;

        public byte[] Data;
        public int Offset = 0;

        public FLAPPacket()
        {
        }
    }
}
