using System.Collections;
using System.Collections.Generic;
using System.Threading;

using LighthouseShared;

namespace Oscar5Plugin
{
    /// <summary>
    /// Represents a rate class
    /// </summary>
    internal class RateClass
    {
        /// <summary>
        /// FLAPSocket reference
        /// </summary>
        public FLAPSocket Socket;

        /// <summary>
        /// Class ID per the protocol
        /// </summary>
        public ushort ClassID;

        /// <summary>
        /// Window size
        /// </summary>
        public uint WindowSize;

        /// <summary>
        /// Level under which the Rate State must be returned to None
        /// </summary>
        public uint ClearLevel;

        /// <summary>
        /// Level under which the Rate State is Alerted
        /// </summary>
        public uint AlertLevel;

        /// <summary>
        /// Level under wich the Rate State is Limited
        /// </summary>
        public uint LimitLevel;

        /// <summary>
        /// Level under wich the Client must be closed
        /// </summary>
        public uint DisconnectLevel;

        /// <summary>
        /// Current Level
        /// </summary>
        public uint CurrentLevel;

        /// <summary>
        /// Maximum Level observed
        /// </summary>
        public uint MaxLevel;

        /// <summary>
        /// Last Time observed
        /// </summary>
        public uint LastTime;

        /// <summary>
        /// Current State observed
        /// </summary>
        public byte CurrentState;

        /// <summary>
        /// Code indicating current state
        /// </summary>
        public RateCode RateCode;

        /// <summary>
        /// Indicates Rate State
        /// </summary>
        public RateState RateState;

        /// <summary>
        /// Queue for SNAC packets
        /// </summary>
        public Queue<FLAPPacket> PacketQueue;

        /// <summary>
        /// Timer for releasing delayed messages
        /// </summary>
        public Timer PacketTimer;
        public bool PacketTimerEnabled;

        /// <summary>
        /// Timer for forgetting previous messages
        /// </summary>
        public Timer ClearTimer;

        public RateClass(FLAPSocket socket)
        {
            Socket = socket;
        }

        // Returns pause for packet timer (in milliseconds)
        private int GetPause()
        {
            switch (Socket.SocketType)
            {
                case FLAPSocketType.Auth:
                    return 0;
                case FLAPSocketType.BOS:
                    return 2100;
                case FLAPSocketType.Chat:
                    // Chat sockets pace by rate class: class 1 is 2.5 s, class 5 is 7 s, any other
                    // class 10 s.
                    switch (ClassID)
                    {
                        case 1:
                            return 2500;
                        case 5:
                            return 7000;
                        default:
                            return 10000;
                    }
            }

            return 10000;
        }

        public int CalculateTimeToLimitClear()
        {
            // The target level times the window, minus the current level times (window - 1). For
            // example, window 10, clear 100 and current 80 gives 1000 - 720 = 280 ms.
            return (int)((ClearLevel * WindowSize) - (CurrentLevel * (WindowSize - 1)));
        }

        public int CalculateTimeToAlertClear()
        {
            return (int)((AlertLevel * WindowSize) - (CurrentLevel * (WindowSize - 1)));
        }

        public void SetQueue()
        {
            // The queue is created before the lock because it is itself the lock object.
            if (PacketQueue == null)
            {
                PacketQueue = new Queue<FLAPPacket>();
            }

            // Synchroniza since SetQueue is going to change the state
            lock (PacketQueue)
            {
                if (PacketTimer == null)
                {
                    PacketTimer = new Timer(new TimerCallback(PacketTimer_Callback));
                }

                if (ClearTimer == null)
                {
                    ClearTimer = new Timer(new TimerCallback(ClearTimer_Callback));
                }

                // The limit check must come before the alert check: levels below LimitLevel are
                // also below AlertLevel, and Limited is the stricter state.
                if (CurrentLevel < LimitLevel)
                {
                    // We are now limited

                    RateState = RateState.Limited;

                    PacketTimerEnabled = true;

                    // Wait before clearing the rate limit
                    int time_to_clear = CalculateTimeToLimitClear();
                    int pause = GetPause();

                    // When limited, no packet is released until the clear time passes; after that,
                    // one packet goes out every pause.
                    PacketTimer.Change(time_to_clear, pause);
                    ClearTimer.Change(time_to_clear, Timeout.Infinite);
                }
                else if (CurrentLevel < AlertLevel)
                {
                    // We are now alerted

                    RateState = RateState.Alerted;

                    PacketTimerEnabled = true;

                    // Wait before clearing the rate limit
                    int time_to_clear = CalculateTimeToAlertClear();
                    int pause = GetPause();

                    // When alerted, packets start going out after one pause, without waiting for
                    // the level to clear.
                    PacketTimer.Change(pause, pause);
                    ClearTimer.Change(time_to_clear, Timeout.Infinite);
                }
                else
                {
                    RateState = RateState.None;
                }
            }
        }

        private void PacketTimer_Callback(object state)
        {
            lock (PacketQueue)
            {
                // Release a packet
                // Packet is released on the socket, not the client

                if (PacketQueue.Count > 0)
                {
                    // Sends on the socket directly, bypassing QueuePacket, so a released packet is
                    // not queued again.
                    Socket.SendPacket(PacketQueue.Dequeue());
                }
                else
                {
                    // Even with an empty queue, the timer keeps ticking while still limited or
                    // alerted, so packets queued later are still paced.
                    if (RateState == RateState.None)
                    {
                        // Disable timer, nothing to do if we are not limited

                        PacketTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        PacketTimerEnabled = false;
                    }
                }
            }
        }

        private void ClearTimer_Callback(object state)
        {
            lock (PacketQueue)
            {
                // Once the rate is cleared, return to the normal state
                RateState = RateState.None;
            }
        }
    }
}
