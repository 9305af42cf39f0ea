namespace SYNOLIO.Utilities {
	/// <summary>
	/// Static class with individuals funcions to perform group
	/// calculations over an array of data
	/// </summary>
	public static class AggregateMathFunctions {
		public delegate double AggregateFunctionHandler(double[] serie);

		public enum AggregateFuntionType {
			Count = 0,
			Sum,
			Avg,
			Max,
			Min,
			Last,
			First
		}

		public static double Sum(double[] serie) {
			// An empty series gives NaN, not zero.
			if(serie.Length == 0)
				return double.NaN;

			double sum = 0;
			foreach(double val in serie) {
				sum += val;
			}
			return sum;
		}

		public static double Average(double[] serie) {
			double avg = Sum(serie);
			// An empty series gives NaN because Sum returns NaN.
			avg /= serie.Length;
			return avg;
		}

		public static double Max(double[] serie) {
			if(serie.Length == 0)
				return double.NaN;

			// Starts at the lowest finite value, so any element replaces it; NaN elements are
			// never chosen.
			double max = double.MinValue;
			foreach(double val in serie) {
				max = val > max ? val : max;
			}
			return max;
		}

		public static double Min(double[] serie) {
			if(serie.Length == 0)
				return double.NaN;

			double min = double.MaxValue;
			foreach(double val in serie) {
				min = val < min ? val : min;
			}
			return min;
		}

		public static double Last(double[] serie) {
			if(serie.Length == 0)
				return double.NaN;

			return serie[serie.Length - 1];
		}
                /// <summary>
                /// Walks backwards from the end and returns the value just before the latest drop
                /// of at least umbralPct of that value; e.g. 10, 50, 5 with 0.5 returns 50. With no
                /// such drop, the last value.
                /// </summary>
                public static double LastBeforeReset(double[] serie, double
                                        umbralPct)
                {
                  double retVal = double.NaN;
                  //Decumalation serie
                  if(serie.Length == 0)
                    return retVal;
                  int index = serie.Length;
                  double lastval = serie[--index];
                  retVal = lastval;
                  for(index--; index >= 0;index--)
                  {
                    double val = serie[index];
                    double drop = val - lastval;
                    // Requires a positive drop, so rises toward the end are skipped.
                    if(drop > 0  && (drop>= val*umbralPct))
                    {
                      retVal = val;
                      break;
                    }
                    lastval = val;
                  }
                  return retVal;
                }
	}
}
