using System;

namespace SYNOLIO.Utilities {
	/// <summary>
	/// Class that performs curve-fitting of the passed points according to the passed fit-type
	/// Allows calculating X and Y values given one or the other
	/// Performs calculation of curve-fit upon construction
	/// Four types of curve-fits are supported:
	/// Linear, Exponential, Logarithmic, and Power
	/// </summary>
	public class CurveFit {
		/// <summary>
		/// Sorted copies of the inputs, trimmed to the shorter length; the fit methods temporarily
		/// replace them with log values.
		/// </summary>
		private double[] _xValues;
		private double[] _origXValues;
		private double[] _yValues;
		private double[] _origYValues;
		private double[] _curveFitted;
		private FitType _fitType;

		/// <summary>
		/// Fit coefficients; their meaning depends on the fit type, e.g. intercept and slope for
		/// Linear, multiplier and exponent for Power.
		/// </summary>
		double _a = 0.0;
		double _b = 0.0;
		double _r2 = 0.0;

		public double a {
			get { return _a; }
		}

		public double b {
			get { return _b; }
		}

		public double r2 {
			get { return _r2; }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="CurveFit"/> class.
		/// </summary>
		/// <param name="xValues">The point's X values</param>
		/// <param name="yValues">The point's Y Values</param>
		/// <param name="fit">The type of fit that will then be performed on construction</param>
		public CurveFit(double[] xValues, double[] yValues, FitType fit) {
			// The caller's arrays are kept by reference, so the sort in SortSeries reorders the
			// caller's data in place.
			_origXValues = xValues;
			_origYValues = yValues;
			_fitType = fit;
			// Sorting must happen before the fit, since the fit reads only the sorted arrays.
			SortSeries();
			_curveFitted = CalculateCurveFit();
		}

		/// <summary>
		/// Gets or sets the original X values.
		/// </summary>
		/// <value>The x values.</value>
		public double[] xValues {
			get {
				return _origXValues;
			}
			set {
				_origXValues = value;
			}
		}

		/// <summary>
		/// Gets or sets the original Y values.
		/// </summary>
		/// <value>The y values.</value>
		public double[] yValues {
			get {
				return _origYValues;
			}
			set {
				_origYValues = value;
			}
		}

		public double[] SortedXValues {
			get {
				return _xValues;
			}
			set {
				_xValues = value;
			}
		}

		public double[] SortedYValues {
			get {
				return _yValues;
			}
			set {
				_yValues = value;
			}
		}

		public string FitFormula {
			get {
				string retStr = string.Empty;

				switch(_fitType) {
					case FitType.Exponential:
						retStr = string.Format("y = {0:0.00##} * exp({1:0.00##}x)", _a, _b);
						break;
					case FitType.Linear:
						retStr = string.Format("y = {0:0.00##} + {1:0.00##}x", _a, _b);
						// A negative slope is printed with a minus sign and its absolute value, so
						// the formula never reads "+ -".
						if (_b < 0)
							retStr = string.Format("y = {0:0.00##} - {1:0.00##}x", _a, Math.Abs(_b));
						break;
					case FitType.Logarithmic:
						retStr = string.Format("y = {0:0.00##} + {1:0.00##}*ln(x)", _a, _b);
						if (_b < 0)
							retStr = string.Format("y = {0:0.00##} - {1:0.00##}*ln(x)", _a, Math.Abs(_b));
						break;
					case FitType.Power:
						retStr = string.Format("y = {0:0.00##} * x^{1:0.00##}", _a, _b);
						break;
				}

				return retStr;
			}
		}

		/// <summary>
		/// Sorts the series based on X value. Does not handle exception but relies on parent functions to perform overall exception handling
		/// </summary>
		private void SortSeries() {
			int i;

			int size = _origXValues.Length;
			if (_origYValues.Length < size) {     // it shouldn't happen. Here as a safety measure.
				size = _origYValues.Length;
			}

			// Sorts X and reorders Y with it in the caller's arrays, over the first size elements
			// only.
			Array.Sort(_origXValues, _origYValues, 0, size);

			_xValues = new double[size];
			_yValues = new double[size];

			for (i = 0; i < size; i++) {
				_xValues[i] = _origXValues[i];
				_yValues[i] = _origYValues[i];
			}
		}

		/// <summary>
		/// Calculates the Least Squares values for a linear fit. 
		/// </summary>
		/// <param name="x">Array of X Values</param>
		/// <param name="y">Array of Y Values</param>
		/// <param name="a">return value of y = a + bx</param>
		/// <param name="b">return value of y = a + bx</param>
		/// <param name="r2">R^2 -Stubbed value not returned on purpose by design</param>
		/// <returns><c>true</c> if fit not calc, else <c>false</c></returns>
		public static bool LeastSquares(double[] x, double[] y, ref double a, ref double b, ref double r2) {
			double x1 = 0, y1 = 0, x2 = 0, xy = 0;

			int size = Math.Min(x.Length, y.Length);
			for (int i = 0; i < size; i++) {
				x1 += x[i];
				y1 += y[i];
				x2 += x[i] * x[i];
				xy += x[i] * y[i];
			}

			// No fit without points, or when all X are equal.
			double denominator = (size * x2) - (x1 * x1);
			if (size == 0 || denominator == 0)
				return true;

			a = ((x2 * y1) - (x1 * xy)) / denominator;
			b = ((size * xy) - (x1 * y1)) / denominator;
			return false;
		}

		/// <summary>
		/// Calculates the Least Squares values for a linear fit. 
		/// </summary>
		private void LeastSquares() {
			double x1 = 0, y1 = 0, x2 = 0, y2 = 0, xy = 0;

			int size = _xValues.Length;
			if (_yValues.Length < _xValues.Length)
				size = _yValues.Length;

			int i; for (i = 0; i < size; i++) {
				x1 += _xValues[i];
				y1 += _yValues[i];
				x2 += _xValues[i] * _xValues[i];
				y2 += _yValues[i] * _yValues[i];
				xy += _xValues[i] * _yValues[i];
			}

			// Closed-form least squares for y = a + bx. When all X are equal the denominator is
			// zero and a and b become NaN or infinity.
			_a = ((x2 * y1) - (x1 * xy)) / ((size * x2) - (x1 * x1));
			_b = ((size * xy) - (x1 * y1)) / ((size * x2) - (x1 * x1));

			double Rsq1, Rsq2;
			// R squared is the squared covariance sum over the product of the X and Y variance
			// sums; e.g. points (1,2),(2,4) give 1.
			Rsq1 = xy - ((x1 * y1) / size);
			Rsq1 *= Rsq1;
			Rsq2 = x2 - ((x1 * x1) / size);
			Rsq2 *= (y2 - ((y1 * y1) / size));

			// When X or Y is constant the ratio is undefined, so r2 keeps its previous value.
			if (Rsq2 != 0) {
				_r2 = Rsq1 / Rsq2;
			}
		}

		/// <summary>
		/// Gets the Curve Fit as determined in the curve fit process
		/// </summary>
		/// <returns></returns>
		public double[] GetCurveFit() {
			if (_curveFitted == null || _curveFitted.Length == 0) {
				// The result of the recalculation is stored in _curveFitted inside
				// CalculateCurveFit, so the return value here can be ignored.
				CalculateCurveFit();
			}
			return _curveFitted;
		}

		/// <summary>
		/// Performs the actual Calc Curve Fit process based on the passed FITTYPE
		/// </summary>
		/// <returns></returns>
		private double[] CalculateCurveFit() {
			// An unknown fit type leaves _curveFitted unchanged.
			switch (_fitType) {
				case FitType.Linear:
					_curveFitted = CreateLinearCurveFit();
					break;
				case FitType.Exponential:
					_curveFitted = CreateExponentialCurveFit();
					break;
				case FitType.Logarithmic:
					_curveFitted = CreateLogarithmicCurveFit();
					break;
				case FitType.Power:
					_curveFitted = CreatePowerLawCurveFit();
					break;
			}

			if (_curveFitted != null)
				return _curveFitted;

			return new double[0];
		}

		/// <summary>
		/// Gets the curve fit based on the FIT type - used for X-to-Probability conversion where the X value is a constant and all Y values need to be 
		/// calculated based on the X value.
		/// </summary>
		/// <param name="xValues">The x values.</param>
		/// <param name="yValues">The y values.</param>
		/// <returns></returns>
		public double[] GetCurveFit(double[] xValues, double[] yValues) {
			// Replaces the stored points and refits, so the coefficients and sorted arrays change
			// for the whole instance.
			switch (_fitType) {
				case FitType.Linear:
					_curveFitted = CreateLinearCurveFit(xValues, yValues);
					break;
				case FitType.Exponential:
					_curveFitted = CreateExponentialCurveFit(xValues, yValues);
					break;
				case FitType.Logarithmic:
					_curveFitted = CreateLogarithmicCurveFit(xValues, yValues);
					break;
				case FitType.Power:
					_curveFitted = CreatePowerLawCurveFit(xValues, yValues);
					break;
			}

			if (_curveFitted != null)
				return _curveFitted;

			return new double[0];
		}

		/// <summary>
		/// Gets the X value based on the Y value and the Fit type
		/// </summary>
		/// <param name="y">The y.</param>
		/// <returns>X value</returns>
		public double GetX(double y) {
			switch (_fitType) {
				case FitType.Linear:
					if (b != 0)
						return ((y - a) / b);
					else
						return double.NaN;

				case FitType.Exponential:
					// Log of y divided by a is only real when both have the same sign; otherwise
					// Math.Log returns NaN.
					if (a != 0 && y != 0 && b != 0)
						return Math.Log(y / a) / b;
					else
						return double.NaN;

				case FitType.Logarithmic:
					if (b != 0)
						return Math.Exp((y - a) / b);
					else
						return double.NaN;

				case FitType.Power:
					// Non-integer exponents of a negative ratio give NaN from Math.Pow.
					if (a != 0 && b != 0)
						return Math.Pow(y / a, 1 / b);
					else
						return double.NaN;

				default:
					return -1;
			}
		}

		/// <summary>
		/// Gets the Y value based on the X value and the fit type
		/// </summary>
		/// <param name="x">The x.</param>
		/// <returns>y value</returns>
		public double GetY(double x) {
			switch (_fitType) {
				case FitType.Linear:
					return a + b * x;

				case FitType.Exponential:
					return a * Math.Exp(b * x);

				case FitType.Logarithmic:
					// Math.Log gives negative infinity at zero and NaN below zero.
					return _a + _b * (Math.Log(x));

				case FitType.Power:
					return _a * (Math.Pow(x, _b));

				default:
					return -1;
			}
		}

		/// <summary>
		/// Resorts the passed values and performs the linear fit curve calculation
		/// </summary>
		/// <param name="ixValues">The x values.</param>
		/// <param name="iyValues">The y values.</param>
		/// <returns></returns>
		private double[] CreateLinearCurveFit(double[] ixValues, double[] iyValues) {
			_origXValues = ixValues;
			_origYValues = iyValues;
			SortSeries();
			return CreateLinearCurveFit();
		}

		/// <summary>
		/// performs the linear fit curve calculation
		/// </summary>
		/// <returns></returns>
		private double[] CreateLinearCurveFit() {
			LeastSquares();

			int size = _xValues.Length;
			if (_yValues.Length < _xValues.Length)
				size = _yValues.Length;
			double[] yEst = new double[size];

			int i; for (i = 0; i < size; i++) {
				yEst[i] = _a + _b * _xValues[i];
			}

			return yEst;
		}

		/// <summary>
		/// Resorts the passed values and performs the exponential fit curve calculation
		/// </summary>
		/// <param name="ixValues">The x values.</param>
		/// <param name="iyValues">The y values.</param>
		/// <returns></returns>
		private double[] CreateExponentialCurveFit(double[] ixValues, double[] iyValues) {
			_origXValues = ixValues;
			_origYValues = iyValues;
			SortSeries();
			return CreateExponentialCurveFit();
		}

		/// <summary>
		/// performs the exponential fit curve calculation
		/// </summary>
		/// <returns></returns>
		private double[] CreateExponentialCurveFit() {
			int i;
			// Y is replaced by ln(Y) so that a linear fit of ln(y) = ln(a) + bx can be used.
			double[] newYValues = _yValues;

			_yValues = new double[newYValues.Length];

			bool doCalc = true;
			for (i = 0; i < newYValues.Length; i++) {
				// Any non-positive Y stops the fit and leaves a and b from any earlier fit; the
				// estimate is then all zeros.
				if (newYValues[i] <= 0) {       // can't take the log of a negative number
					doCalc = false;
					break;
				}
				_yValues[i] = Math.Log(newYValues[i]);
			}

			if (doCalc) {
				LeastSquares();
				// The linear intercept is ln(a), so it is exponentiated back; e.g. an intercept of
				// 0 gives a = 1.
				_a = Math.Exp(_a);
			}

			double[] yEst = new double[_xValues.Length];

			if (doCalc) {
				for (i = 0; i < _xValues.Length; i++) {
					yEst[i] = _a * Math.Exp(_b * _xValues[i]);
				}
			}

			// Rebuilds the sorted arrays from the originals, undoing the log transform.
			SortSeries();
			return yEst;
		}

		/// <summary>
		/// Resorts the passed values and performs the Logarithmic fit curve calculation
		/// </summary>
		/// <param name="ixValues">The x values.</param>
		/// <param name="iyValues">The y values.</param>
		/// <returns></returns>
		private double[] CreateLogarithmicCurveFit(double[] ixValues, double[] iyValues) {
			_origXValues = ixValues;
			_origYValues = iyValues;
			SortSeries();
			return CreateLogarithmicCurveFit();
		}

		/// <summary>
		/// performs the Logarithmic fit curve calculation
		/// </summary>
		/// <returns></returns>
		private double[] CreateLogarithmicCurveFit() {
			int i;
			double[] newXValues;

			// X is replaced by ln(X) to fit y = a + b ln(x) linearly.
			newXValues = _xValues;
			_xValues = new double[newXValues.Length];

			bool doCalc = true;
			for (i = 0; i < newXValues.Length; i++) {
				if (newXValues[i] <= 0) { // can't take the log of a negative number
					doCalc = false;
					break;
				}
				_xValues[i] = Math.Log(newXValues[i]);
			}

			if (doCalc) {
				LeastSquares();
			}

			double[] yEst = new double[_xValues.Length];

			if (doCalc) {
				for (i = 0; i < newXValues.Length; i++) {
					if (newXValues[i] <= 0) { // can't take the log of a negative number
						doCalc = false;
						break;
					}
					yEst[i] = _a + _b * (Math.Log(newXValues[i]));
				}
			}

			// On failure the estimate is all zeros, with the same length as the inputs.
			if (!doCalc) {
				yEst = new double[_xValues.Length];
			}

			SortSeries();
			return yEst;
		}

		/// <summary>
		/// Resorts the passed values and performs the Power fit curve calculation
		/// </summary>
		/// <param name="ixValues">The x values.</param>
		/// <param name="iyValues">The y values.</param>
		/// <returns></returns>
		private double[] CreatePowerLawCurveFit(double[] ixValues, double[] iyValues) {
			_origXValues = ixValues;
			_origYValues = iyValues;
			SortSeries();
			return CreatePowerLawCurveFit();
		}

		/// <summary>
		/// performs the Power fit curve calculation
		/// </summary>
		/// <returns></returns>
		private double[] CreatePowerLawCurveFit() {
			double[] newXValues, newYValues;
			int i;

			// Both axes are log-transformed, so ln(y) = ln(a) + b ln(x) is fitted linearly.
			newXValues = _xValues;
			newYValues = _yValues;

			_xValues = new double[newXValues.Length];
			_yValues = new double[newYValues.Length];

			bool doCalc = true;
			for (i = 0; i < newXValues.Length; i++) {
				if (newXValues[i] <= 0) { // can't take the log of a negative number or zero
					doCalc = false;
					break;
				}
				_xValues[i] = Math.Log(newXValues[i]);
			}

			if (doCalc) {
				for (i = 0; i < newYValues.Length; i++) {
					if (newYValues[i] <= 0) { // can't take the log of a negative number or zero
						doCalc = false;
						break;
					}

					_yValues[i] = Math.Log(newYValues[i]);
				}
			}

			if (doCalc) {
				LeastSquares();
				_a = Math.Exp(_a);
			}

			double[] yEst = new double[_xValues.Length];

			if (doCalc) {
				for (i = 0; i < newXValues.Length; i++) {
					// Uses the untransformed X, since _xValues holds logs at this point.
					yEst[i] = _a * Math.Pow(newXValues[i], _b);
				}
			}

			SortSeries();
			return yEst;
		}
	}
}
