/*
 * Holds one measurement as a float array indexed by the Items enum and converts it into 16-bit
 * Modbus register values. BOSSCommunicator fills an instance through SetValues. HeatStatusFeedback
 * reads one slot for the heat status notification, and GetModbusRegistries turns every slot into a
 * register using an optional per-index scale table. Both conversions clamp to the Int16 range,
 * round half away from zero and return negative results in two's-complement form.
 */
namespace Synolio.Dravilia.Modbus
{
    using System;
    using System.Collections.Generic;

    using CommonUtilities.Misc;

    public class MessageStructure
    {
        /// <summary>
        /// Member order is both the order of values after the path number in incoming data and the
        /// array index of each value, so reordering members changes where incoming values land.
        /// </summary>
        public enum Items
        {
            PathNumber,
            TimestampYear,
            TimestampFracDay,
            TempF,
            SigmaTempF,
            H2O_Pct,
            SigmaH2O_Pct,
            O2_Pct,
            SigmaO2_Pct,
            CO_ppm,
            SigmaCO_ppm,
            CO2_Pct,
            SigmaCO2_Pct,
            H2O1_FDelay,
            AlCh0_AD_Offset,
            H2O1_DeltaWlength_nm,
            AtmosphericPressure,
            AlCh1_AD_Offset,
            PitchHeadTemp_C,
            PitchHeadPhotoBrightness,
            AlCh2_AD_Offset,
            PitchHeadHumidity_Pct,
            H2O1_AC_Power_A,
            AlCh3_AD_Offset,
            CatchHeadTemp_C,
            CatchHeadPhotoBrightness,
            AlCh4_AD_Offset,
            CatchHeadHumidity_Pct,
            O2_Fdelay,
            AlCh5_AD_Offset,
            O2_deltaWLength_nm,
            CO_Fdelay,
            AlCh6_AD_Offset,
            CO_DeltaWLength_nm,
            CO2_Fdelay,
            AlCh7_AD_Offset,
            CO2_DeltaWLength_nm,
            O2_AvgPower_A,
            O2_DetectedBackground_A,
            O2_GainIndex,
            H2O1_AvgPower_A,
            H2O1_DetectedBackground_A,
            H2O1_GainIndex,
            H2O1_DutyCycle_Pct,
            O2_DutyCycle_Pct,
            CO_DutyCycle_Pct,
            CO2_DutyCycle_Pct,
            O2_AC_Power_A,
            CO_AC_Power_A,
            CO_AvgPower_A,
            CO_DetectedBackground_A,
            CO_GainIndex,
            CO2_AvgPower_A,
            CO2_DetectedBackground_A,
            CO2_GainIndex,
            AlignmentRun,
            PX,
            PY,
            CX,
            CY,
            DutyCycle,
            ProcessFlagRegister,
            Dravilia_HeatStatusLoopback,
            Dravilia_PathNumberLoopback,
            Dravilia_MaxMesTimeLoopback,
            Rack_ID_Number,
            Rack_Temperature,
            DraviliaSCAN_Status,
            DraviliaSCAN_OPA_H2O,
        }

        /// <summary>
        /// Counted from Items, so adding a member lengthens the value array, the read loop in
        /// BOSSCommunicator and the register output together.
        /// </summary>
        public static readonly int NumberOfItems = Enum.GetValues(typeof(MessageStructure.Items)).Length;

        /// <summary>
        /// Worked values: 2.5 gives 3; -2.5 gives -3, returned as 65533; 40000 clamps to 32767; and
        /// -40000 clamps to 32768.
        /// </summary>
        public ushort HeatStatusFeedback
        {
            get
            {
                float value = float.MinValue;
                // Heat status is taken from the Dravilia_HeatStatusLoopback slot; when that slot is
                // absent the float.MinValue default clamps to the Int16 minimum.
                if (_values != null && _values.Length > (int)Items.Dravilia_HeatStatusLoopback)
                    value = _values[(int)Items.Dravilia_HeatStatusLoopback];

                // Utilizar SHOrt, el max FLOAT puede generar un error, dejar el mas alto
                if (value > Int16.MaxValue)
                    return (UInt16)Int16.MaxValue;
                else if (value < Int16.MinValue)
                    return unchecked((UInt16)Int16.MinValue);
                else
                    return (UInt16)((Int16)(value + 0.5f * Math.Sign((float.IsNaN(value) ? 1f : value))));
            }
        }

        /// <summary>
        /// Starts with a zero-filled array of NumberOfItems values, so Values and both conversions
        /// work before SetValues is called.
        /// </summary>
        public MessageStructure()
        {
            _values = new float[NumberOfItems];
        }

        private float[] _values;

        /// <summary>
        /// A full-length array is kept by reference, not copied, so later changes by the caller
        /// show through Values; a shorter array fills the leading slots of a new array and leaves
        /// the rest at zero.
        /// </summary>
        public bool SetValues(float[] values)
        {
            if (values.Length == NumberOfItems)
            {
                this._values = values;
                return true;
            }
            else if (values.Length < NumberOfItems)
            {
                this._values = new float[NumberOfItems];
                Array.Copy(values, this._values, values.Length);
                return true;
            }
            // A longer array is rejected and the previous values are kept.
            return false;
        }

        public float[] Values { get { return _values; } }

        /// <summary>
        /// Gets modbusRegistries from draviliaClient Values, Multiplies or divides them by the scales 
        /// </summary>
        /// <param name="scales"></param>
        /// <returns></returns>
        public UInt16[] GetModbusRegistries(Dictionary<int, object> scales)
        {
            var values = new List<UInt16>();
            // Produces one register per stored value in index order. When scales is given, it
            // needs an entry for every index, or the dictionary indexer throws.
            for (var i = 0; i < _values.Length; i++)
            {
                // scaling
                var scaledValue = _values[i];

                // NaN becomes float.MinValue before scaling, so without scales it ends up as
                // register 32768.
                if (float.IsNaN(scaledValue))
                    scaledValue = float.MinValue;


                // Any entry other than "log10" is converted to float and divides the value; for
                // example, 12.3 with a scale of 0.1 gives 123.
                if (scales != null)
                {
                    // Entries whose text is "log10" map v to 10 * (13 + log10(v)): 100 gives 150,
                    // 1e-13 gives 0, and zero or negative input gives -1, sent as 65535.
                    if (scales[i].ToString() == "log10")
                    {
                        if (scaledValue > 0)
                        {
                            scaledValue = Convert.ToSingle(10 * (13 + Math.Log10(scaledValue)));
                        }
                        else
                            scaledValue = -1;
                    }
                    else
                        scaledValue = scaledValue / Convert.ToSingle(scales[i]);
                }

                // utilizar SHOrt, el max FLOAT puede generar un error, dejar el mas alto
                if (scaledValue > Int16.MaxValue)
                {
                    // Values above 32767 become 32767 instead of overflowing the Int16 cast.
                    values.Add((UInt16)Int16.MaxValue);
                }
                else if (scaledValue < Int16.MinValue)
                {
                    values.Add(unchecked((UInt16)Int16.MinValue));
                }
                else
                {
                    // A value that is still NaN after scaling adds no register and is only logged,
                    // so later values move down one slot in the returned array.
                    if (!float.IsNaN(scaledValue))
                        values.Add((UInt16)((Int16)(scaledValue + 0.5f * Math.Sign((float.IsNaN(scaledValue) ? 1f : scaledValue)))));
                    else
                    {
                        Diagnostics.WriteEventToWindowsLog(string.Format("Value: '{0}'  Scale: '{1}' is NaN at GetModbusRegistries ",
                                _values[i],
                                scales != null ? scales[i].ToString() : "No scaled"),
                            System.Diagnostics.EventLogEntryType.Error);
                    }
                }
            }
            return values.ToArray();
        }
    }
}
