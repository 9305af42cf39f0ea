/*
 * Checks the library pieces the Modbus service builds on. Each test builds its object from literal
 * data and asserts exact results: fixed-capacity and low-pass filtered series, row filtering
 * across named columns, event-log writing, unit conversion from an XML scale, the XML register map
 * with its unit conversion, curve fitting, aggregates, heat id formatting and a message round
 * trip. The XML strings Units and Package are shared by the tests that parse them. CallerVariables
 * and Variable hand the map's Convert the units each variable asks for.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CommonUtilities.Misc;
using CommonUtilities.UOM;
using Dravilia.Network;
using SYNOLIO.Utilities;
using Synolio.Dravilia.Modbus;
using Xunit;

public class LibraryTests
{
    /// <summary>
    /// The conversions below give the form value × ratio + offset from C: 100 C gives 100 × 1.8 +
    /// 32 = 212 F, and 212 F goes back as (212 − 32) / 1.8 = 100 C.
    /// </summary>
    private const string Units = "<units><scale type='temperature'>"
        + "<unit name='C'><offset>0</offset><ratio>1</ratio></unit>"
        + "<unit name='F'><offset>32</offset><ratio>1.8</ratio><symbol>°F</symbol></unit>"
        + "</scale></units>";

    [Fact]
    public void Serie_TrimsAFifthOfItsCapacityWhenFullAndRaisesItsEvents()
    {
        // Capacity is 10, so a fifth of it is 2 values.
        var serie = new Serie("s", 10);
        var added = new List<int>();
        var changed = 0;
        serie.ItemAdded += (sender, e) => added.Add(e.Index);
        serie.ItemsListChanged += (sender, e) => changed++;

        for (var i = 0; i < 11; i++)
            serie.Add(i);
        // Adding 0 to 10 one at a time leaves nine values, 2 to 10: the two oldest, a fifth of the
        // capacity, were dropped to make room for the eleventh.
        Assert.Equal(new double[] { 2, 3, 4, 5, 6, 7, 8, 9, 10 }, serie.ToArray());
        // The index reported for the last add is its position after the trim, 8 in a list of nine.
        Assert.Equal(8, added.Last());
        // Eleven single adds raised exactly 11 list-changed notifications.
        Assert.Equal(11, changed);

        serie.Add(new double[] { 100, 101, 102, 103, 104 });
        // Five new values after nine old ones keep only the newest three old ones, 8, 9 and 10,
        // for eight values in all.
        Assert.Equal(new double[] { 8, 9, 10, 100, 101, 102, 103, 104 }, serie.ToArray());
        // Lowering Capacity below the count keeps only the newest values.
        serie.Capacity = 3;
        Assert.Equal(new double[] { 102, 103, 104 }, serie.ToArray());

        // On a fresh series, 1 then 2 to 10 fill it exactly; after 11 and five more values it ends
        // full with the ten newest, 7 to 16.
        serie = new Serie("batches", 10);
        serie.Add(1);
        serie.Add(new double[] { 2, 3, 4, 5, 6, 7, 8, 9, 10 });
        serie.Add(11);
        serie.Add(new double[] { 12, 13, 14, 15, 16 });
        Assert.Equal(new double[] { 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 }, serie.ToArray());
    }

    [Fact]
    public void SignalFilterSerie_FollowsItsBaseThroughTheLowPassRecurrence()
    {
        var baseSerie = new Serie("raw");
        baseSerie.Add(10);
        baseSerie.Add(20);

        // The filter is built over values the base already holds: the first is copied and the
        // second is 10 + 0.25 × (20 − 10) = 12.5.
        var filtered = new SignalFilterSerie("filtered", baseSerie, 0.25);
        Assert.Equal(new[] { 10, 12.5 }, filtered.ToArray());
        var added = new List<double>();
        filtered.ItemAdded += (sender, e) => added.Add(e.Value);
        // A filter can take another filter as its base, so values pass through both stages.
        var chained = new SignalFilterSerie("chained", filtered, 0.5);
        // A new base value flows on: 12.5 + 0.25 × (30 − 12.5) = 16.875 in filtered, then 11.25 +
        // 0.5 × (16.875 − 11.25) = 14.0625 in chained. Filtered raises ItemAdded once, for 16.875.
        baseSerie.Add(30);
        Assert.Equal(new[] { 10, 12.5, 16.875 }, filtered.ToArray());
        Assert.Equal(new[] { 16.875 }, added);
        Assert.Equal(new[] { 10, 11.25, 14.0625 }, chained.ToArray());

        // An alpha above 1 comes back as 1, so the filter just copies its base.
        Assert.Equal(1.0, new SignalFilterSerie("copy", baseSerie, 1.5).FilterAlpha);
        // With four arguments, the alpha is worked out from the last two numbers and equals
        // FiltersMathFunctions.CalculateAlpha(1, 10) below.
        Assert.Equal(1 - Math.Exp(-2 * Math.PI / 10), new SignalFilterSerie("f", baseSerie, 1, 10).FilterAlpha, 12);
        // A filtered series takes its values only from its base, and a direct Add throws.
        Assert.Throws<InvalidOperationException>(() => filtered.Add(1));
    }

    [Fact]
    public void SeriesCollectionFilter_KeepsTheRowsThatMeetEveryCondition()
    {
        // Rows are the positions 0 to 3 shared by both columns: (1,2), (5,6), (10,12), (20,1).
        var series = new SeriesCollection(new Dictionary<string, double[]>
        {
            { "x", new double[] { 1, 5, 10, 20 } },
            { "y", new double[] { 2, 6, 12, 1 } },
        });
        Func<FilterCondition[], double[]> x = conditions => series.Filter(conditions)["x"].ToArray();

        // BTWN with All keeps a row only when both columns lie within 1 and 12, ends included. Row
        // 2 stays with y = 12, and row 3 goes with x = 20, even though the bounds are given high
        // first.
        Assert.Equal(new double[] { 1, 5, 10 }, x(new[] { new FilterCondition("all", FilterCondition.ConditionType.BTWN, FilterCondition.ConditionFlag.All, 12, 1, "x", "y") }));
        // Avg compares each row's mean, 1.5, 5.5, 11 and 10.5, with 7, so rows 2 and 3 stay.
        Assert.Equal(new double[] { 10, 20 }, x(new[] { new FilterCondition("avg", FilterCondition.ConditionType.GT, FilterCondition.ConditionFlag.Avg, 7, "x", "y") }));
        // Any keeps a row if one column is at least 6: y = 6 saves row 1 and x = 20 saves row 3.
        Assert.Equal(new double[] { 5, 10, 20 }, x(new[] { new FilterCondition("any", FilterCondition.ConditionType.GE, FilterCondition.ConditionFlag.Any, 6, "x", "y") }));
        // Conditions combine with AND. Sum ≤ 21 keeps rows 0, 1 and 3 (sums 3, 11, 22, 21). NE
        // with None drops row 0 for x = 1 but keeps row 3 despite y = 1, so only the first listed
        // column counts. x > 5 then drops row 1.
        Assert.Equal(new double[] { 20 }, x(new[]
        {
            new FilterCondition("sum", FilterCondition.ConditionType.LE, FilterCondition.ConditionFlag.Sum, 21, "x", "y"),
            new FilterCondition("first", FilterCondition.ConditionType.NE, FilterCondition.ConditionFlag.None, 1, "x", "y"),
            new FilterCondition("odd", FilterCondition.ConditionType.GT, FilterCondition.ConditionFlag.None, 5, "x"),
        }));
        // A condition on a column that the collection lacks leaves no rows.
        Assert.Empty(x(new[] { new FilterCondition("unknown", FilterCondition.ConditionType.EQ, FilterCondition.ConditionFlag.None, 1, "z") }));
    }

    [Fact]
    public void Diagnostics_WritesAnEventLogEntry()
    {
        // A fresh folder per run, so the single log file found below can only come from this
        // write.
        var folder = Path.Combine(Path.GetTempPath(), "eventlog-" + Guid.NewGuid());
        var previous = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE");
        // Mono's event log honours this variable, and "local:" plus a folder makes it store
        // entries as files under that folder.
        Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);
        try
        {
            Diagnostics.WriteEventToWindowsLog("SYNOLIO.Tests", "heat 42 processed", EventLogEntryType.Warning);

            // The entry lands in the Application log as exactly one file.
            var entry = File.ReadAllText(Directory.GetFiles(Path.Combine(folder, "Application"), "*.log").Single());
            Assert.Contains("Source: SYNOLIO.Tests", entry);
            Assert.Contains("heat 42 processed", entry);
        }
        finally
        {
            // The variable is reset before the folder is removed so later tests see the same
            // event-log setup as before.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", previous);
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void UOMManager_ConvertsBothWaysAndRefusesUnknownUnits()
    {
        var units = new UOMManager(Units);

        // 100 × 1.8 + 32 = 212; the nine-digit precision absorbs floating error in the ratio.
        Assert.Equal(212, units.Convert(100, "C", "F"), 9);
        Assert.Equal(100, units.Convert(212, "F", "C"), 9);
        Assert.Equal(new[] { "temperature" }, units.GetScales());
        Assert.Equal(new[] { "C", "F" }, units.GetUnits("temperature"));
        // An unknown scale gives null, while an unknown unit in Convert below throws.
        Assert.Null(units.GetUnits("pressure"));
        Assert.Equal("°F", units.GetUnit("F").Symbol);
        Assert.Throws<UnitNotFoundException>(() => units.Convert(1, "C", "K"));
        // Assert.Throws wants this exact type, so a scale with no name or units fails with a plain
        // Exception.
        Assert.Throws<Exception>(() => new UOMManager("<units><scale/></units>"));
    }

    /// <summary>
    /// Two objects; the first repeats the name Temp, has a zero and a non-numeric div, and packs
    /// two named bits into one field.
    /// </summary>
    private const string Package = "<DraviliaModbusMap><object startAddress='40001' logged='y'>"
        + "<field type='s' div='0.5' units='C'>Temp</field>"
        + "<field type='s' div='0'>Temp</field>"
        + "<field type='s' div='x'>Flow</field>"
        + "<field type='m'><bit>Alarm</bit><bit>Ready</bit></field>"
        + "</object><object startAddress='40010'><field type='s' units='F'>Level</field></object></DraviliaModbusMap>";

    [Fact]
    public void PackageDefinition_ReadsVariablesPositionsAndDivisors()
    {
        var package = new PackageDefinition(Package);

        // The repeated Temp is renamed Temp1, and each bit of the bit field becomes a variable
        // under its own name.
        Assert.Equal(new[] { "Temp", "Temp1", "Flow", "Alarm", "Ready", "Level" }, package.VariablesName);
        // The copy holds five fields, one per field element, with the bit field counted once.
        Assert.Equal(5, new PackageDefinition(package).FieldsCount);
        // Positions number fields 100, 200, … in order across both objects, whatever their
        // startAddress; a bit adds its ordinal, so Alarm and Ready in the fourth field are 401 and
        // 402.
        Assert.Equal(new[] { 100, 200, 300, 401, 402, 500 }, package.VariablesName.Select(package.GetPosition));
        Assert.Equal(new[] { 100, 200, 300, 401, 402, 500 }, package.VariablesInfo.Select(v => v.Position));
        // Div keeps the attribute text as written, even where the divisor in use differs.
        Assert.Equal("0", package["Temp1"].Div);
        Assert.Equal("F", package["Level"].Units);
        // Only the 0.5 is used as written; a zero div, a non-numeric one and a bit with no div all
        // give 1.
        Assert.Equal(new[] { 0.5, 1, 1, 1 }, new[] { "Temp", "Temp1", "Flow", "Alarm" }.Select(package.GetDivisor));
        // A name not in the map has position −1.
        Assert.Equal(-1, package.GetPosition("Pressure"));
        Assert.Equal("C", package["Temp"].Units);
        Assert.Equal(100, package["Temp"].Position);
    }

    [Fact]
    public void PackageDefinitionConvert_TakesTheUnitsThatTheCallersVariablesAsk()
    {
        var package = new PackageDefinition(Package);
        var units = new UOMManager(Units);
        // Both Temp and Flow are asked for in F.
        var variables = new CallerVariables { { "Temp", "F" }, { "Flow", "F" } };

        // Temp is in C in the map and asked in F: 100 → 212.
        Assert.Equal(212, package.Convert(100, units, variables, "Temp"), 9);
        // Flow has no units in the map, so its value comes back unchanged even though F is asked.
        Assert.Equal(7, package.Convert(7, units, variables, "Flow"));
        // The dictionary form converts every value of each named array, 0 → 32 and 100 → 212.
        Assert.Equal(new[] { 32, 212.0 }, package.Convert(new Dictionary<string, double[]> { { "Temp", new double[] { 0, 100 } } }, units, variables)["Temp"].Select(v => Math.Round(v, 9)));
        // A variable missing from the map is refused, and so is a null settings object.
        Assert.Throws<ArgumentException>(() => package.Convert(1, units, variables, "Pressure"));
        Assert.Throws<ArgumentNullException>(() => package.Convert(1, units, null, "Temp"));
    }

    [Theory]
    [InlineData(FitType.Linear, "y = 1.00 + 2.00x")]
    [InlineData(FitType.Exponential, "y = 2.00 * exp(0.50x)")]
    [InlineData(FitType.Logarithmic, "y = 1.00 + 3.00*ln(x)")]
    [InlineData(FitType.Power, "y = 2.00 * x^1.50")]
    public void CurveFit_FindsTheCurveThroughItsPoints(FitType fit, string formula)
    {
        // Each fit type gets the exact curve its expected formula describes, so the fit must
        // recover those coefficients.
        Func<double, double> curve = x => fit == FitType.Linear ? 1 + 2 * x
            : fit == FitType.Exponential ? 2 * Math.Exp(0.5 * x)
            : fit == FitType.Logarithmic ? 1 + 3 * Math.Log(x)
            : 2 * Math.Pow(x, 1.5);
        // The x values are deliberately out of order; the fitted curve is checked at them sorted.
        var xs = new double[] { 3, 1, 2, 4 };

        var curveFit = new CurveFit(xs, xs.Select(curve).ToArray(), fit);

        Assert.Equal(formula, curveFit.FitFormula);
        // Points lying exactly on the curve give r² = 1.
        Assert.Equal(1, curveFit.r2, 9);
        Assert.Equal(curve(2.5), curveFit.GetY(2.5), 9);
        // GetX inverts the fitted curve: feeding back y at 2.5 returns 2.5.
        Assert.Equal(2.5, curveFit.GetX(curve(2.5)), 9);
        // GetCurveFit gives the fitted y at each input x in ascending order, 1 to 4.
        Assert.Equal(new[] { 1, 2, 3, 4.0 }.Select(curve).Select(v => Math.Round(v, 6)), curveFit.GetCurveFit().Select(v => Math.Round(v, 6)));
    }

    [Fact]
    public void CurveFit_GivesNoCurveForNonPositiveLogInputs()
    {
        // When the log transform is impossible — a negative y for Exponential, x = 0 for
        // Logarithmic, y = 0 for Power — the curve comes back as zeros, one per point.
        Assert.Equal(new double[3], new CurveFit(new double[] { 1, 2, 3 }, new double[] { 1, -2, 3 }, FitType.Exponential).GetCurveFit());
        Assert.Equal(new double[3], new CurveFit(new double[] { 0, 2, 3 }, new double[] { 1, 2, 3 }, FitType.Logarithmic).GetCurveFit());
        Assert.Equal(new double[3], new CurveFit(new double[] { 1, 2, 3 }, new double[] { 1, 0, 3 }, FitType.Power).GetCurveFit());
    }

    [Fact]
    public void LeastSquares_FitsALineOrSaysItCannot()
    {
        double a = 0, b = 0, r2 = -1;
        // y = 1 + 2x through (1,3), (2,5), (3,7) gives a = 1, b = 2 and a false result; r2 is
        // returned as it went in, −1.
        Assert.False(CurveFit.LeastSquares(new double[] { 1, 2, 3 }, new double[] { 3, 5, 7 }, ref a, ref b, ref r2));
        Assert.Equal(new[] { 1, 2, -1.0 }, new[] { Math.Round(a, 9), Math.Round(b, 9), r2 });

        // A true result marks no line: both x values equal, or no points at all.
        Assert.True(CurveFit.LeastSquares(new double[] { 2, 2 }, new double[] { 1, 5 }, ref a, ref b, ref r2));
        Assert.True(CurveFit.LeastSquares(new double[0], new double[0], ref a, ref b, ref r2));
    }

    [Fact]
    public void AggregatesAndFilterAlpha_ComputeOverASerie()
    {
        var serie = new double[] { 4, 1, 7 };
        // For 4, 1, 7: sum 12, mean 4, max 7, min 1 and last 7.
        Assert.Equal(new[] { 12, 4, 7, 1, 7.0 }, new[] { AggregateMathFunctions.Sum(serie), AggregateMathFunctions.Average(serie), AggregateMathFunctions.Max(serie), AggregateMathFunctions.Min(serie), AggregateMathFunctions.Last(serie) });
        Assert.True(double.IsNaN(AggregateMathFunctions.Average(new double[0])));
        // The drop from 50 to 5 counts as a reset at 0.5, so 50 is returned; a rising series
        // returns its last value.
        Assert.Equal(50, AggregateMathFunctions.LastBeforeReset(new double[] { 10, 50, 5 }, 0.5));
        Assert.Equal(3, AggregateMathFunctions.LastBeforeReset(new double[] { 1, 2, 3 }, 0.5));
        // CalculateAlpha(1, 10) is 1 − e^(−2π·0.1), the same alpha the four-argument filter
        // constructor produced above.
        Assert.Equal(1 - Math.Exp(-2 * Math.PI * 0.1), FiltersMathFunctions.CalculateAlpha(1, 10), 12);
        // A zero first argument gives positive infinity, not an error.
        Assert.Equal(double.PositiveInfinity, FiltersMathFunctions.CalculateAlpha(0, 10));
    }

    [Fact]
    public void HeatIds_ArePaddedAndParsedBack()
    {
        // The number is zero-padded to the given width after the prefix: 1234 in 6 digits is
        // 001234.
        Assert.Equal("H001234", SYNOLIO.CommonUtilities.Misc.GetFormatedHeatId("H", 6, 1234));
        // A null prefix adds nothing, and a number wider than the width is kept whole.
        Assert.Equal("1234567", SYNOLIO.CommonUtilities.Misc.GetFormatedHeatId(null, 3, 1234567));
        Assert.Equal(1234L, SYNOLIO.CommonUtilities.Misc.GetHeatId("H", "H001234"));
        // Text after the prefix that is not a number gives null instead of throwing.
        Assert.Null(SYNOLIO.CommonUtilities.Misc.GetHeatId("H", "Hx12"));
    }

    [Fact]
    public void BalAppDerivedValues_ReadBackFromTheirMessage()
    {
        var values = new BalAppDerivedValues { TempAvg = 1200.5, COHigh = 3, ZoneName = "Zone 1.A_b" };

        // The message is rebuilt from its raw bytes, so the values must survive the byte encoding.
        var message = new Message(values.GenerateMessage(IDs.OpAppServer).RawBytes);
        var back = BalAppDerivedValues.ExtractValuesFromMessage(message);

        Assert.Equal(CommandTypes.Event, message.CommandType);
        Assert.Equal(1200.5, back.TempAvg);
        Assert.Equal(3, back.COHigh);
        // A value never set comes back null.
        Assert.Null(back.O2Avg);
        // ZoneName comes back without spaces, dots and underscores, while PureZoneName keeps the
        // text as given.
        Assert.Equal("Zone1Ab", back.ZoneName);
        Assert.Equal("Zone 1.A_b", back.PureZoneName);
    }

    /// <summary>
    /// The caller's variable settings that PackageDefinition.Convert is handed: each path asks
    /// for its units.
    /// </summary>
    private class CallerVariables : Dictionary<string, string>, IVarsManager
    {
        public IVarConfigurable GetByPath(string path)
        {
            // A path with no entry gives null; otherwise a Variable carrying only the requested
            // units.
            return ContainsKey(path) ? new Variable { Units = this[path] } : null;
        }

        IVarConfigurable IVarsManager.this[string id] { get { return GetByPath(id); } }
        /// <summary>
        /// Every member below that throws NotSupportedException would make the test fail if Convert
        /// reached it.
        /// </summary>
        public IVarConfigurable[] Variables => throw new NotSupportedException();
        public Dictionary<string, List<string>> Paths => throw new NotSupportedException();
        public string GetId(string path) => throw new NotSupportedException();
        public bool Contains(string id) => ContainsKey(id);
        public void SetValues(string id, double min, double max, double step, string format, bool isY2Axis, string units) => throw new NotSupportedException();
        public void SetValues(string id, IVarConfigurable varConfig) => throw new NotSupportedException();
        public void Add(string id) => throw new NotSupportedException();
        public void Add(string id, double min, double max, double step, string format, string units) => throw new NotSupportedException();
        public void Add(IVarConfigurable varConfig) => throw new NotSupportedException();
        public void AddPath(string id, string path) => throw new NotSupportedException();
        public void AddPaths(string id, params string[] paths) => throw new NotSupportedException();
        void IVarsManager.Remove(string id) => throw new NotSupportedException();
        public string ToXML() => throw new NotSupportedException();
    }

    /// <summary>
    /// Only Units carries data; the notification methods do nothing and the event ignores handlers.
    /// </summary>
    private class Variable : IVarConfigurable
    {
        public event EventHandler ConfigurationChange { add { } remove { } }
        public string Units { get; set; }
        public string Id => throw new NotSupportedException();
        public bool Auto { get; set; }
        public double MinLimit { get; set; }
        public double MaxLimit { get; set; }
        public double StepValue { get; set; }
        public string Format { get; set; }
        public double FreqFilter { get; set; }
        public bool IsY2Axis { get; set; }
        public void SetConfiguration(IVarConfigurable varConfig) => throw new NotSupportedException();
        public void SuspendNotifications() { }
        public void ResumeNotifications() { }
        public IVarConfigurable Copy() => throw new NotSupportedException();
    }
}
