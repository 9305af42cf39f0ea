using System;

namespace SYNOLIO.CommonUtilities
{
    public static class Misc
    {
        /// <summary>
        /// Gets formated heat id to pass to SYNOLIO. Padding depends on id digits
        /// </summary>
        /// <param name="prefix">Heat id prefix</param>
        /// <param name="digits">Heat id lenght</param>
        /// <param name="heatId">Heat id</param>
        /// <returns>Formated heat id</returns>
        public static string GetFormatedHeatId(string prefix, int digits, long heatId)
        {
            // digits of 1 or less still yields the format "0".
            string ceros = "0";

            for (int i = 1; i < digits; i++)
            {
                ceros += "0";
            }
            // Example: prefix "H", digits 6, id 1234 gives "H001234". Longer ids are not cut:
            // 1234567 gives "H1234567", and -5 gives "H-000005".
            return string.IsNullOrEmpty(prefix) ? heatId.ToString(ceros) : prefix + heatId.ToString(ceros);
        }

        /// <summary>
        /// Gets heat id from a formated heat id, returned by SYNOLIO
        /// </summary>
        /// <param name="prefix">Heat id prefix</param>
        /// <param name="formatedHeatId">Formated heat id</param>
        /// <returns>Heat id</returns>
        public static object GetHeatId(string prefix, string formatedHeatId)
        {
            if (!string.IsNullOrEmpty(prefix))
            {
                // Removes every occurrence of the prefix, not just a leading one. A null
                // formatedHeatId throws here only when a prefix is given.
                formatedHeatId = formatedHeatId.Replace(prefix, string.Empty);
            }

            long longHeatId;
            if (long.TryParse(formatedHeatId, out longHeatId))
            {
                return longHeatId;
            }

            // Returns a boxed long on success. Unparsable or null input gives null.
            return null;
        }
    }
}
