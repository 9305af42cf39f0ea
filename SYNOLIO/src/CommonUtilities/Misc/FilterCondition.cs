using System;
using System.Collections.Generic;
using System.Text;

namespace CommonUtilities.Misc
{
    public class FilterCondition
    {
        #region Public enums

        /// <summary>
        /// Decides how the values from several variables are combined before comparing. None
        /// compares only the first value.
        /// </summary>
        public enum ConditionFlag
        {
            None = 0,
            Avg,
            Any,
            All,
            Sum,
        }

        public enum ConditionType
        {
            LT = 0,
            LE,
            GT,
            GE,
            EQ,
            NE,
            /// <summary>
            /// Inclusive range between Value1 and Value2, in either order.
            /// </summary>
            BTWN
        }
        #endregion

        #region Private members

        private double _value1;
        private double _value2;

        private string _name = string.Empty;

        private List<string> _variables = new List<string>();

        private ConditionType _condition = ConditionType.EQ;

        private ConditionFlag _flag = ConditionFlag.None;
        #endregion

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">Name of the filter condition</param>
        /// <param name="condition">Condition to apply</param>
        /// <param name="flag">Flag to evaluate</param>
        /// <param name="value1">Value to compare</param>
        /// <param name="value2">Value 2</param>
        /// <param name="variables">List of variable names</param>
        public FilterCondition(string name, ConditionType condition, ConditionFlag flag, double value1, double value2, params string[] variables)
        {
            _name = name;
            _condition = condition;
            _flag = flag;
            _value1 = value1;
            // Only BTWN reads value2. With the overload below it is 0.0, so BTWN with value1 5
            // tests 0 <= x <= 5.
            _value2 = value2;
            _variables.AddRange(variables);
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">name of the filter condition</param>
        /// <param name="condition">Condition to apply</param>
        /// <param name="flag">Flag to evaluate</param>
        /// <param name="value1">Value to compare</param>
        /// <param name="variables">List of variable names</param>
        public FilterCondition(string name, ConditionType condition, ConditionFlag flag, double value1, params string[] variables)
            : this(name, condition, flag, value1, 0.0, variables)
        { }
        #endregion

        #region Public Properties

        /// <summary>
        /// Get or sets the name of the filter condition
        /// </summary>
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// Get or sets the array of variables to test
        /// </summary>
        public string[] Variables
        {
            get { return _variables.ToArray(); }
            // A null array makes the List constructor throw ArgumentNullException.
            set { _variables = new List<string>( value); }
        }

        /// <summary>
        /// Get or sets the comparison condition
        /// </summary>
        public ConditionType Condition
        {
            get { return _condition; }
            set { _condition = value; }
        }

        /// <summary>
        /// Get or sets value to test limits between
        /// </summary>
        public double Value1
        {
            get { return _value1; }
            set { _value1 = value; }
        }

        /// <summary>
        /// Get or sets value 2 to test limits between
        /// </summary>
        public double Value2
        {
            get { return _value2; }
            set { _value2 = value; }
        }

        /// <summary>
        /// Get or sets the evaluation flag
        /// </summary>
        public ConditionFlag Flag
        {
            get { return _flag; }
            set { _flag = value; }
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Evaluates a value agains a single limit
        /// </summary>
        /// <param name="value">Value to evaluate</param>
        /// <returns>Evaluation result</returns>
        public bool Evaluate( double value )
        {
            switch (_condition)
            {
                case ConditionType.LT:
                    return value < _value1;
                case ConditionType.LE:
                    return value <= _value1;
                case ConditionType.GT:
                    return value > _value1;
                case ConditionType.GE:
                    return value >= _value1;
                case ConditionType.EQ:
                    // Exact floating-point equality: 0.1 + 0.2 does not equal 0.3. NaN compares
                    // false in every case except NE, where it is true.
                    return value == _value1;
                case ConditionType.NE:
                    return value != _value1;
                case ConditionType.BTWN:
                    // Bounds are ordered first, so value1 10 and value2 5 accept 7.
                    double lower = Math.Min(_value1, _value2);
                    double higher = Math.Max(_value1, _value2);
                    return value >= lower && value <= higher;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Evaluates an array of values against condition flag and condition type
        /// </summary>
        /// <param name="values">Values to evaluate</param>
        /// <returns>Evaluation result</returns>
        public bool Evaluate(params double[] values)
        {
            // A non-null but empty array also throws ArgumentNullException.
            if (values == null || values.Length == 0)
                throw new ArgumentNullException();

            switch (_flag)
            {
                case ConditionFlag.Sum:
                    double sum = 0;
                    for (int n = 0; n < values.Length; n++)
                        sum += values[n];
                    // A single double binds to Evaluate(double), not to this params overload, so
                    // these calls do not recurse.
                    return this.Evaluate(sum);

                case ConditionFlag.Avg:
                    double avg = 0;
                    for (int n = 0; n < values.Length; n++)
                        avg += values[n];
                    avg /= values.Length;
                    // Example: values 2 and 3 average to 2.5, and GT with value1 2 then passes.
                    return this.Evaluate(avg);

                case ConditionFlag.Any:
                    for (int n = 0; n < values.Length; n++)
                        if (this.Evaluate(values[n]))
                            return true;
                    return false;

                case ConditionFlag.All:
                    for (int n = 0; n < values.Length; n++)
                        if (!this.Evaluate(values[n]))
                            return false;
                    return true;

                default:
                    // None, or any unlisted flag, ignores every value after the first.
                    return this.Evaluate(values[0]);            
            }

        }
        #endregion

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(string.Empty);
            // The result is always the name followed by a space.
            sb.Append(_name + " ");

            return sb.ToString();
        }
    }
}
