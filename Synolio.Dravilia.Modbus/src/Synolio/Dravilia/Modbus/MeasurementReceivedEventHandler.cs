/*
 * Handler signature for each measurement message received from the communicator.
 */
namespace Synolio.Dravilia.Modbus
{
    public delegate void MeasurementReceivedEventHandler(object sender, MessageStructure message);   
}
