namespace Oscar5Plugin
{
    /// <summary>
    /// The service a FLAP connection speaks to.
    /// </summary>
    internal enum FLAPSocketType
    {
        Auth,
        BOS,
        ChatNavigation,
        Chat,
    }

    /// <summary>
    /// The FLAP channel numbers, byte 1 of each FLAP header.
    /// </summary>
    internal enum FLAPChannel
    {
        Connect = 1,
        SNAC = 2,
        Error = 3,
        Close = 4,
        KeepAlive = 5,
    }

    /// <summary>
    /// How close a rate class is to its limit.
    /// </summary>
    internal enum RateState
    {
        None,
        Alerted,
        Limited,
    }

    /// <summary>
    /// The code of a rate change notice (SNAC 0x01/0x0A).
    /// </summary>
    internal enum RateCode
    {
        Changed = 1,
        Warning = 2,
        Limit = 3,
        LimitCleared = 4,
    }
}
