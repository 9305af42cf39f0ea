namespace SYNOLIO.Utilities {
	/// <summary>
	/// Kinds of curve-fit supported by <see cref="CurveFit"/>
	/// </summary>
	public enum FitType {
		/// <summary>
		/// Numeric values are explicit, so stored or transmitted codes stay stable.
		/// </summary>
		Linear = 0,
		Exponential = 1,
		Logarithmic = 2,
		Power = 3
	}
}
