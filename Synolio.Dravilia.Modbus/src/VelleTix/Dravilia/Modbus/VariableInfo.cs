/*
 * Holds the details that PackageDefinition reads for one named variable from its XML definition.
 */
namespace VelleTix.Dravilia.Modbus
{
    public struct VariableInfo
    {
        public string Name;
        public string DataType;
        public string Units;
        public bool Log;
        public string Div;
        public bool Display;
        /// <summary>
        /// Field index × 100, plus the child's one-based index for a part of an "m" field; -1 when
        /// the variable is not found.
        /// </summary>
        public int Position;

        public VariableInfo(string name)
        {
            this.Name = name;
            this.DataType = string.Empty;
            this.Units = string.Empty;
            this.Log = false;
            this.Div = string.Empty;
            this.Display = false;
            this.Position = -1;
        }
        public VariableInfo(string name, string dataType, string units, bool log, string div, bool display, int position)
        {
            this.Name = name;
            this.DataType = dataType;
            this.Units = units;
            this.Log = log;
            this.Div = div;
            this.Display = display;
            this.Position = position;
        }
    }
}
