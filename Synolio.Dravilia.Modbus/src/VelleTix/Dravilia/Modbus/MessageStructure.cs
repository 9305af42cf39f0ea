using System;
using System.Collections.Generic;

using CommonUtilities.Misc;
using System.Diagnostics;

namespace VelleTix.Dravilia.Modbus
{
    public class MessageStructure
    {
        /// <summary>
        /// The count follows the enum, so adding an item changes the expected message length and
        /// the number of registers produced.
        /// </summary>
        public static readonly int NumberOfItems = Enum.GetValues(typeof(Items)).Length;
        private float[] _values;

        public enum Items
        {
            PathNumber = 0,
            TimestampYear = 1,
            TimestampFracDay = 2,
            TempF = 3,
            SigmaTempF = 4,
            H2O_Pct = 5,
            SigmaH2O_Pct = 6,
            O2_Pct = 7,
            SigmaO2_Pct = 8,
            CO_ppm = 9,
            SigmaCO_ppm = 10,
            CO2_Pct = 11,
            SigmaCO2_Pct = 12,
            H2O1_FDelay = 13,
            AlCh0_AD_Offset = 14,
            H2O1_DeltaWlength_nm = 15,
            AtmosphericPressure = 16,
            AlCh1_AD_Offset = 17,
            PitchHeadTemp_C = 18,
            PitchHeadPhotoBrightness = 19,
            AlCh2_AD_Offset = 20,
            PitchHeadHumidity_Pct = 21,
            H2O1_AC_Power_A = 22,
            AlCh3_AD_Offset = 23,
            CatchHeadTemp_C = 24,
            CatchHeadPhotoBrightness = 25,
            AlCh4_AD_Offset = 26,
            CatchHeadHumidity_Pct = 27,
            O2_Fdelay = 28,
            AlCh5_AD_Offset = 29,
            O2_deltaWLength_nm = 30,
            CO_Fdelay = 31,
            AlCh6_AD_Offset = 32,
            CO_DeltaWLength_nm = 33,
            CO2_Fdelay = 34,
            AlCh7_AD_Offset = 35,
            CO2_DeltaWLength_nm = 36,
            O2_AvgPower_A = 37,
            O2_DetectedBackground_A = 38,
            O2_GainIndex = 39,
            H2O1_AvgPower_A = 40,
            H2O1_DetectedBackground_A = 41,
            H2O1_GainIndex = 42,
            H2O1_DutyCycle_Pct = 43,
            O2_DutyCycle_Pct = 44,
            CO_DutyCycle_Pct = 45,
            CO2_DutyCycle_Pct = 46,
            O2_AC_Power_A = 47,
            CO_AC_Power_A = 48,
            CO_AvgPower_A = 49,
            CO_DetectedBackground_A = 50,
            CO_GainIndex = 51,
            CO2_AvgPower_A = 52,
            CO2_DetectedBackground_A = 53,
            CO2_GainIndex = 54,
            AlignmentRun = 55,
            PX = 56,
            PY = 57,
            CX = 58,
            CY = 59,
            DutyCycle = 60,
            ProcessFlagRegister = 61,
            Dravilia_HeatStatusLoopback = 62,
            Dravilia_PathNumberLoopback = 63,
            Dravilia_MaxMesTimeLoopback = 64,
            Rack_ID_Number = 65,
            Rack_Temperature = 66,
            DraviliaSCAN_Status = 67,
            DraviliaSCAN_OPA_H2O = 68,
            Dravilia_H2O_Reference = 69,
        }

        public MessageStructure()
        {
            _values = new float[NumberOfItems];
        }

        /// <summary>
        /// Returns an unsigned short with the Heat Status and rounds the value
        /// </summary>
        public ushort HeatStatusFeedback
        {
            // The heat status is read from the Dravilia_HeatStatusLoopback item.
            get
            {
                // MinValue is the fallback when too few values exist, so the result clamps to the
                // Int16 minimum.
                float tgt = float.MinValue;
                if (_values != null && _values.Length > (int)Items.Dravilia_HeatStatusLoopback)
                {
                    tgt = _values[(int)Items.Dravilia_HeatStatusLoopback];
                }

                if (tgt > Int16.MaxValue)
                {
                    return (ushort)Int16.MaxValue;
                }
                else if (tgt < Int16.MinValue)
                {
                    // Int16.MinValue becomes 0x8000, which is the two's complement pattern of
                    // -32768 in a register.
                    return unchecked((ushort)Int16.MinValue);
                }
                else
                {
                    // Rounds half away from zero, so 2.5 gives 3 and -2.5 gives -3, then stores
                    // the signed result in its unsigned bit pattern.
                    return (ushort)((Int16)(tgt + (0.5f * Math.Sign(float.IsNaN(tgt) ? 1 : tgt))));
                }
            }
        }

        /// <summary>
        /// Assigns the values to the object
        /// </summary>
        /// <param name="values">Array of numbers to be written</param>
        /// <returns>true or false wheter the value was assigned correctly or not</returns>
        public bool SetValues(float[] values)
        {
            // An array of exactly the expected length is stored by reference, so later changes by
            // the caller show up here.
            if (values.Length == NumberOfItems)
            {
                _values = values;
                return true;
            }
            else if (values.Length < NumberOfItems)
            {
                // A shorter array fills only the leading items of a new array; the rest stay at
                // zero. A longer array is rejected and returns false.
                _values = new float[NumberOfItems];
                Array.Copy(values, _values, values.Length);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Array of numbers received from the group in order.
        /// </summary>
        public float[] Values
        {
            get
            {
                return _values;
            }
        }

        /// <summary>
        /// Returns an array of registries of 16 bits to be written for the modbus protocol, 
        /// does take care on the data scales so the modbus protocol registries are scaled values.
        /// </summary>
        /// <param name="scales">Dictionary of the scales, where the key is the number of registry and the value the scale to divide</param>
        /// <returns>Array of unsigned 16 bits scaled numbers to be written as modbus registries.</returns>
        public ushort[] GetModbusRegistries(Dictionary<int, object> scales)
        {
            // Creates a list to write all the values.
            List<ushort> ret = new List<ushort>();
            // Each value becomes one register at its own index, so the output keeps the item order
            // unless a NaN is dropped.
            float tgt;
            // iterate between all the items
            for (int i = 0; i < _values.Length; i++)
            {
                tgt = _values[i];
                if (float.IsNaN(tgt))
                {
                    // NaN is turned into the lowest float so it clamps to -32768 instead of
                    // producing an undefined cast.
                    tgt = float.MinValue;
                }
                // Check the scale
                if (scales != null)
                {
                    // Every index needs a scale entry; an index with no scale throws
                    // KeyNotFoundException.
                    if (scales[i].ToString() == "log10")
                    {
                        // Log of 10 WILL ONLY be applied to CO and CO2
                        if (tgt > 0)
                        {
                            // For example, 1e-11 gives 10 * (13 - 11) = 20, and 1 gives 130.
                            tgt = Convert.ToSingle(10 * (13 + Math.Log10(tgt)));
                        }
                        else
                        {
                            tgt = -1; //  log10(0) => default log computer value is -1 because it throws imposible to calculate an error when Co (and CO2) is/are 0.
                        }
                    }
                    else
                    {
                        // With a div of "10", a value of 123.4 gives 12.34, which rounds to 12.
                        tgt /= Convert.ToSingle(scales[i]);
                    }
                }
                if (tgt > Int16.MaxValue)
                {
                    ret.Add((ushort)Int16.MaxValue);
                }
                else if (tgt < Int16.MinValue)
                {
                    ret.Add(unchecked((ushort)Int16.MinValue));
                }
                else
                {
                    if (float.IsNaN(tgt))
                    {
                        Diagnostics.WriteEventToWindowsLog(string.Format("Value: '{0}'  Scale: '{1}' is NaN at GetModbusRegistries "
                            , _values[i]
                            , (scales == null ? "No scaled" : scales[i].ToString()))
                            , EventLogEntryType.Error);
                    }
                    else
                    {
                        // Uses the same half-away-from-zero rounding as HeatStatusFeedback, so
                        // -1.5 becomes -2, stored as 0xFFFE.
                        ret.Add((ushort)((Int16)(tgt + (0.5f * Math.Sign(float.IsNaN(tgt) ? 1 : tgt)))));
                    }
                }
            }
            return ret.ToArray();
        }
    }
}
