/*
 * Kinds of outgoing notification, used as keys in DraviliaClient's store of last-sent values.
 */
namespace Synolio.Dravilia.Modbus
{
    public enum SYNOLIO_DraviliaNotification
    {
        RequestPathChange = 1,
        HeatStatusChange = 2,
        MaxMeasurementTime = 3,
        PermisiveInstructionToRack = 4,
    }
}
