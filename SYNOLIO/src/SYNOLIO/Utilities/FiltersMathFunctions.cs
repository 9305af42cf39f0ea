/*
 * Computes a coefficient alpha from filter and sampling frequencies; infinity flags a near-zero
 * filter frequency or a sampling frequency below Epsilon.
 */
using System;

namespace SYNOLIO.Utilities {
	/// <summary>
	/// Summary description for FiltersMathFunctions.
	/// </summary>
    public static class FiltersMathFunctions {
		public const double FEpsilon = 0.00001;
		public const double Epsilon =0.000001;
		
		public static double CalculateAlpha(double freqFilter, double samplingFreq) {
			if (Math.Abs(freqFilter) < Epsilon || samplingFreq < Epsilon) {
				return double.PositiveInfinity;
			} else {
				// For example, freqFilter = samplingFreq/(2π) gives 1 - e^-1 ≈ 0.632.
				double alpha = 1 - Math.Exp(-2 * Math.PI * freqFilter / samplingFreq);
				return alpha;
			}
		}
    }
}
