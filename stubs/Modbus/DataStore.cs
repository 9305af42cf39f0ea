// Stand-in for a Modbus library's data store (no Modbus library is served here): the holding
// registers that ModbusServer fills and that the Modbus TCP slave in ModbusSlave.cs serves.
namespace Modbus.Data
{
    public class DataStore
    {
        private readonly object _syncRoot = new object();
        private readonly RegisterCollection _holdingRegisters = new RegisterCollection();

        /// <summary>
        /// Lock taken by every reader and writer of the registers, the slave's masters included.
        /// </summary>
        public object SyncRoot { get { return _syncRoot; } }

        public RegisterCollection HoldingRegisters { get { return _holdingRegisters; } }
    }

    public static class DataStoreFactory
    {
        public static DataStore CreateDefaultDataStore()
        {
            return new DataStore();
        }
    }

    /// <summary>
    /// One slot for each of the 65536 protocol addresses, 1-based: slot n holds address n - 1 and
    /// slot 0 is unused.
    /// </summary>
    public class RegisterCollection
    {
        private readonly ushort[] _slots = new ushort[ushort.MaxValue + 2];

        public int Count { get { return _slots.Length; } }

        public ushort this[int slot]
        {
            get { return _slots[slot]; }
            set { _slots[slot] = value; }
        }

        public void CopyTo(ushort[] array, int index)
        {
            _slots.CopyTo(array, index);
        }
    }
}
