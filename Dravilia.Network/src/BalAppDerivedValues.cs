/*
 * Carries temperature, O2, CO and H2O statistics plus a zone name, and packs them into or unpacks
 * them from the data of an OpAppMessage event Message. GenerateMessageFromValues writes the 24
 * nullable doubles in GetValues order, each as a presence flag and a double, then the stripped and
 * original zone names as optional strings. ExtractValuesFromMessage reads them back in that same
 * order and hands the doubles to SetValues. GetValues, SetValues, ValueCount and the write and
 * read order must stay in step, or fields shift on the receiving side.
 */
using System;
using System.IO;

namespace Dravilia.Network
{
    [Serializable]
    public class BalAppDerivedValues
    {
        // Temperature values
        public double? TempAvg;
        public double? TempLow;
        public double? TempHigh;
        public double? TempSpread;
        public double? TempVertBal;
        public double? TempHorizBal;

        // O2 values
        public double? O2Avg;
        public double? O2Low;
        public double? O2High;
        public double? O2Spread;
        public double? O2VertBal;
        public double? O2HorizBal;

        // CO values
        public double? COAvg;
        public double? COLow;
        public double? COHigh;
        public double? COSpread;
        public double? COVertBal;
        public double? COHorizBal;

        // H2O values
        public double? H2OAvg;
        public double? H2OLow;
        public double? H2OHigh;
        public double? H2OSpread;
        public double? H2OVertBal;
        public double? H2OHorizBal;

        // Zone
        private string _zoneName;
        public string ZoneName
        {
            get { return _zoneName; }
            set
            {
                // The stored ZoneName has spaces, dots and underscores removed, e.g. "Zone 1.A_b"
                // becomes "Zone1Ab", while PureZoneName keeps the text as given; both names are
                // serialized.
                _zoneName = value.Replace(" ", "").Replace(".", "").Replace("_", "");
                _pureZoneName = value;
            }
        }

        private string _pureZoneName;
        public string PureZoneName { get { return _pureZoneName; } }

        public Message GenerateMessage(IDs id)
        {
            return GenerateMessageFromValues(id, this);
        }

        public static Message GenerateMessageFromValues(IDs id, BalAppDerivedValues values)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                // Each field takes 9 bytes, a one-byte flag and an 8-byte double with 0 written
                // for nulls, so the 24 fields fill the first 216 bytes of the data.
                foreach (var value in values.GetValues())
                {
                    writer.Write(value.HasValue);
                    writer.Write(value.GetValueOrDefault());
                }
                // The names go after the fields through WriteString, so a null name comes back as
                // null rather than as an empty string.
                WriteString(writer, values._zoneName);
                WriteString(writer, values._pureZoneName);
                writer.Flush();
                return new Message(Replies.InitialMessage, id, CommandTypes.Event, (Byte)CommandFields.Events.OpAppMessage, stream.ToArray());
            }
        }

        public static BalAppDerivedValues ExtractValuesFromMessage(Message message)
        {
            using (var stream = new MemoryStream(message.Data))
            using (var reader = new BinaryReader(stream))
            {
                var result = new BalAppDerivedValues();
                // ValueCount fixes how many flag-and-double pairs are read, so it must equal the
                // length of the array GetValues returns.
                var fields = new double?[ValueCount];
                for (var i = 0; i < fields.Length; i++)
                {
                    var hasValue = reader.ReadBoolean();
                    var value = reader.ReadDouble();
                    // The double is read even when the flag is false, which keeps the reader
                    // aligned with the 9-byte layout.
                    fields[i] = hasValue ? value : (double?)null;
                }
                result.SetValues(fields);
                // The fields are set directly, bypassing the ZoneName setter, so the received
                // stripped name is not stripped again and the pure name is not overwritten.
                result._zoneName = ReadString(reader);
                result._pureZoneName = ReadString(reader);
                return result;
            }
        }

        private const int ValueCount = 24;

        /// <summary>
        /// The array order here is the wire order; SetValues must use the same indexes.
        /// </summary>
        private double?[] GetValues()
        {
            return new[]
            {
                TempAvg, TempLow, TempHigh, TempSpread, TempVertBal, TempHorizBal,
                O2Avg, O2Low, O2High, O2Spread, O2VertBal, O2HorizBal,
                COAvg, COLow, COHigh, COSpread, COVertBal, COHorizBal,
                H2OAvg, H2OLow, H2OHigh, H2OSpread, H2OVertBal, H2OHorizBal,
            };
        }

        private void SetValues(double?[] fields)
        {
            TempAvg = fields[0];
            TempLow = fields[1];
            TempHigh = fields[2];
            TempSpread = fields[3];
            TempVertBal = fields[4];
            TempHorizBal = fields[5];
            O2Avg = fields[6];
            O2Low = fields[7];
            O2High = fields[8];
            O2Spread = fields[9];
            O2VertBal = fields[10];
            O2HorizBal = fields[11];
            COAvg = fields[12];
            COLow = fields[13];
            COHigh = fields[14];
            COSpread = fields[15];
            COVertBal = fields[16];
            COHorizBal = fields[17];
            H2OAvg = fields[18];
            H2OLow = fields[19];
            H2OHigh = fields[20];
            H2OSpread = fields[21];
            H2OVertBal = fields[22];
            H2OHorizBal = fields[23];
        }

        /// <summary>
        /// A presence byte comes first; BinaryWriter then writes the string length-prefixed in
        /// UTF-8, which ReadString reads back only when the flag is true.
        /// </summary>
        private static void WriteString(BinaryWriter writer, string value)
        {
            writer.Write(value != null);
            if (value != null)
            {
                writer.Write(value);
            }
        }

        private static string ReadString(BinaryReader reader)
        {
            return reader.ReadBoolean() ? reader.ReadString() : null;
        }
    }
}
