namespace Dravilia.Network
{
    /// <summary>
    /// Sent as one byte in the reply field; NACK is fixed at 255.
    /// </summary>
    public enum Replies
    {
        InitialMessage,
        ACK,
        OK,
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
        SYNOLIO_DRAVILIA_MODBUS = SYNOLIODraviliaModbus,
        // The eight user-interface ids under the names that the CommUserInterfaceId setting picks.
        PORTATOR_102 = UserInterface1,
        PORTATOR_102_SCALES = UserInterface2,
        PORTATOR_102_REVOLVER = UserInterface3,
        PORTATOR_102_SCALES_REVOLVER = UserInterface4,
        PORTATOR_102_TURNTABLE = UserInterface5,
        PORTATOR_102_SCALES_TURNTABLE = UserInterface6,
        PORTATOR_102_PURGE = UserInterface7,
        PORTATOR_102_PURGE_TURNTABLE = UserInterface8,
        CommLayer = 32,
        UnassignedUIID = 0XFF,

    }

    /// <summary>
    /// Response types start at 16, keeping them apart from the request types 0 to 6.
    /// </summary>
    public enum CommandTypes
    {
        Get,
        Set,
        Event,
        Control,
        NOTIFY,
        SET_ATTR,
        Measurement,
        GetResponse = 16,
        SetResponse,
    }

    /// <summary>
    /// Command fields of the Measurement command type that ask the analyzer to act.
    /// </summary>
    public enum Functions
    {
        DraviliaContinueMeasuring,
    }
}
