namespace Oscar5Plugin
{
    /// <summary>
    /// Paces the SNACs queued on one socket: they go out at once while the rate class is clear,
    /// and otherwise wait in its queue for the class's timers to release them.
    /// </summary>
    internal class RateManager
    {
        private RateClass m_RateClass;

        public RateManager(FLAPSocket socket)
        {
            m_RateClass = new RateClass(socket);
            m_RateClass.SetQueue();
        }

        public void SendPacket(FLAPPacket packet)
        {
            lock (m_RateClass.PacketQueue)
            {
                if (m_RateClass.RateState == RateState.None)
                    m_RateClass.Socket.SendPacket(packet);
                else
                    m_RateClass.PacketQueue.Enqueue(packet);
            }
        }
    }
}
