/*
 * Kinds of debug event reported through the communicator; SendDraviliaNotification picks one for
 * each outgoing message it describes.
 */
namespace Synolio.Dravilia.Modbus
{
    public enum EventArgsDebugType
    {
        Undefined = 0,
        DraviliaConnect = 1,
        DraviliaMessage = 2,
        MessageToDravilia_PathChange = 3,
        MessageToDravilia_HeatStatusChange = 4,
        MessageToDravilia_MaxMessurementTime = 5,
        MessageToDravilia_Permissive_StopReading = 6,
        MessageToDravilia_Permissive_ReadBothPaths = 7,
        MessageToDravilia_Permissive_ReadMainPath = 8,
    }
}
