namespace Dravilia.Network
{
    /// <summary>
    /// Sent as one byte in the reply field; NACK is fixed at 255.
    /// </summary>
    public enum Replies
    {
        InitialMessage,
        ACK,
        NACK = 255,
    }

    /// <summary>
    /// Sent as one byte in the id field; values not listed are still accepted by the cast.
    /// </summary>
    public enum IDs
    {
        BossEngine,
        OPCServer,
        UserInterface1,
        UserInterface2,
        UserInterface3,
        UserInterface4,
        UserInterface5,
        UserInterface6,
        UserInterface7,
        UserInterface8,
        SYNOLIODraviliaModbus,
        OpAppServer,
        CommLayer = 32,
        UnassignedUIID = 0XFF,

    }

    /// <summary>
    /// Response types start at 16, keeping them apart from the request types 0 to 3.
    /// </summary>
    public enum CommandTypes
    {
        Get,
        Set,
        Event,
        Control,
        GetResponse = 16,
        SetResponse,
    }
}
