/*
 * Reads a package XML definition into lookup tables that turn variable names into position codes,
 * and answers name lookups and unit conversions from them. Load walks the fields picked by a
 * query, falling back to all object fields. Each scalar gets its field index times 100 and a
 * divisor; each memento bit gets the same base plus its bit index. GetVariable re-reads the XML to
 * fill a VariableInfo and caches it by name. Convert uses those units with a UOMManager.
 * Serialization carries only the XML and query, and the tables are rebuilt on the receiving side.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Xml.XPath;

using CommonUtilities.UOM;

namespace Synolio.Dravilia.Modbus
{
    /// <summary>
    /// PackageDefinition reads package.xml definition and converts
    /// it to a list of variables with measuring units.
    /// Serializes and deserializes package to allow
    /// communications via remoting.
    /// </summary>
    [Serializable]
    public class PackageDefinition : IEnumerable, IDisposable, ISerializable
    {
        #region Constants

        public const ushort Version = 1;
        /// <summary>
        /// Picks fields only under object elements with a non-empty startAddress attribute; the log
        /// query below picks fields under objects marked logged='y'.
        /// </summary>
        public const string FullPackageFieldsQuery = "//object[string-length(@startAddress)>0]/field";
        public const string LogPackageFieldsQuery = "//object[@logged='y']/field";

        #endregion

        #region Fields

        /// <summary>
        /// The XML text drives equality, hashing and serialization, and every uncached GetVariable
        /// call parses it again.
        /// </summary>
        private string _xml;

        /// <summary>
        /// Name to position code: field index times 100, plus a bit index for memento bits. Only
        /// Load fills it.
        /// </summary>
        [NonSerialized]
        private Dictionary<string, int> _namePosition = new Dictionary<string, int>();

        /// <summary>
        /// Position code to divisor, for scalar fields only; Load stores 1 in place of 0 or
        /// unparsable values, so no entry is 0.
        /// </summary>
        [NonSerialized]
        private Dictionary<int, double> _positionDiv = new Dictionary<int, double>();

        /// <summary>
        /// Lookup results by name, including default entries for unknown names; only GetVariable
        /// adds to it.
        /// </summary>
        [NonSerialized]
        private Dictionary<string, VariableInfo> _cachedVariables = new Dictionary<string, VariableInfo>();

        /// <summary>
        /// Holds the number of fields matched by the query Load used, including fields of types
        /// other than s and m. So it counts fields, while Count counts names, including every
        /// memento bit.
        /// </summary>
        [NonSerialized]
        private int _fieldsCount;
        /// <summary>
        /// Kept as given even when Load fell back to all object fields; GetVariable repeats the
        /// same fallback test against the XML.
        /// </summary>
        private string _fieldsQuery;

        #endregion

        #region Constructor

        /// <summary>
        /// Leaves _xml and _fieldsQuery null and the tables empty.
        /// </summary>
        private PackageDefinition() { }

        public PackageDefinition(string xml) : this(xml, FullPackageFieldsQuery) { }

        /// <summary>
        /// Load runs here, so XML that cannot be parsed throws from the constructor.
        /// </summary>
        public PackageDefinition(string xml, string fieldsQuery)
        {
            this._xml = xml;
            _fieldsQuery = fieldsQuery;
            this.Load(this._xml, _fieldsQuery);
        }

        /// <summary>
        /// The copy does not carry over the variable cache.
        /// </summary>
        public PackageDefinition(PackageDefinition obj)
        {
            this._xml = obj._xml;
            _fieldsQuery = obj.FieldsQuery;
            _fieldsCount = obj._fieldsCount;
            this._namePosition = new Dictionary<string, int>(obj._namePosition);
            this._positionDiv = new Dictionary<int, double>(obj._positionDiv);
        }

        #endregion

        #region Properties

        public string XmlDefinition { get { return _xml; } }

        public string[] VariablesName
        {
            get
            {
                // A new array is built on each call, holding every scalar and memento bit name,
                // including the numeric suffixes added for repeats.
                var rt = new List<String>(this._namePosition.Count);
                rt.AddRange(this._namePosition.Keys);
                return rt.ToArray();
            }
        }

        public VariableInfo[] VariablesInfo
        {
            get
            {
                var rt = new List<VariableInfo>(this._namePosition.Count);
                // Each name goes through GetVariable, so the first call parses the XML once for
                // every name not yet cached.
                foreach (var variableName in this._namePosition.Keys)
                {
                    rt.Add(this.GetVariable(variableName));
                }

                return rt.ToArray();
            }
        }

        public int Count
        {
            get
            {
                // Counts names, so a memento field adds one per bit.
                return this._namePosition.Count;
            }
        }

        public int FieldsCount { get { return _fieldsCount; } }
        public string FieldsQuery { get { return _fieldsQuery; } }
        public VariableInfo GetVariable(string name)
        {
            // A default entry stored for an unknown name is returned here as well, so a missed
            // name is not queried again.
            if (_cachedVariables.ContainsKey(name))
                return _cachedVariables[name];

            var xPathDocument = new XPathDocument(new StringReader(this.XmlDefinition));
            var xpathNavigator = xPathDocument.CreateNavigator();
            // The field is found at the position that Load gave the name in its fields query, or
            // in every object field when Load fell back to them, so suffixed names find their own
            // field; an unknown name is cached as a default entry with position -1.
            var position = this.GetPosition(name);
            var fieldsQuery = xpathNavigator.Select(_fieldsQuery).Count > 0 ? _fieldsQuery : "//object/field";
            // XPath positions are one-based, like CurrentPosition in Load, so code 300 selects the
            // third field. The type test applies after the position, so a memento at that position
            // makes this query find nothing.
            var fieldQuery = String.Format("({0})[{1}][@type='s']", fieldsQuery, position / 100);

            // Check <fields> tag
            var fieldExists = xpathNavigator.SelectSingleNode(fieldQuery);
            var variable = new VariableInfo(name);

            if (fieldExists != null)
            {
                variable.DataType = fieldExists.GetAttribute("datatype", string.Empty);
                variable.Units = fieldExists.GetAttribute("units", string.Empty).Trim();
                variable.Log = ("y" == fieldExists.GetAttribute("log", string.Empty).ToLower());
                variable.Div = fieldExists.GetAttribute("div", string.Empty);
                variable.Display = "y" == fieldExists.GetAttribute("display", string.Empty).ToLower();
                variable.Position = position;

                // Results are cached by name, and _cachedVariables is not cleared by Dispose or
                // set by the copy and deserialization constructors.
                _cachedVariables.Add(variable.Name, variable);
                return variable;
            }

            // Reached for memento bits: code 302 selects the second child element of the third
            // field. No div is read for bits, so Div stays empty.
            fieldQuery = String.Format("({0})[{1}]/*[{2}]", fieldsQuery, position / 100, position % 100);
            fieldExists = xpathNavigator.SelectSingleNode(fieldQuery);

            if (fieldExists != null)
            {
                variable.DataType = fieldExists.GetAttribute("datatype", string.Empty);
                variable.Units = fieldExists.GetAttribute("units", string.Empty);
                variable.Log = ("y" == fieldExists.GetAttribute("log", string.Empty).ToLower());
                variable.Display = "y" == fieldExists.GetAttribute("display", string.Empty).ToLower();
                variable.Position = position;

                _cachedVariables.Add(variable.Name, variable);
                return variable;
            }

            // For an unknown name the position is -1. In C#, -1 / 100 is 0 and -1 % 100 is -1, so
            // neither query matches and the default entry is cached.
            _cachedVariables.Add(variable.Name, variable);
            return variable;
        }

        public int GetPosition(string name)
        {
            if (this._namePosition.ContainsKey(name))
            {
                return this._namePosition[name];
            }

            return -1;
        }

        public double GetDivisor(string name)
        {
            // Unknown names and memento bits both give 1, so callers can divide by the result
            // without a zero check.
            int pos = this.GetPosition(name);
            if (pos >= 0 && this._positionDiv.ContainsKey(pos))
            {
                return this._positionDiv[pos];
            }

            return 1;
        }

        public bool Contains(string name)
        {
            return this._namePosition.ContainsKey(name);
        }

        public bool Contains(VariableInfo var)
        {
            return this.Contains(var.Name);
        }

        public VariableInfo this[string name]
        {
            get
            {
                return this.GetVariable(name);
            }
        }

        #endregion

        #region Members

        /// <summary>
        /// Adds to the tables without clearing them; each constructor that calls it starts from
        /// empty tables.
        /// </summary>
        protected virtual void Load(string xmlDefinition, string fieldsQuery)
        {
            var tempDocument = new XPathDocument(new StringReader(xmlDefinition));
            var navigator = tempDocument.CreateNavigator();

            XPathNodeIterator iterator;
            try
            {
                // When the chosen query finds no fields, the code falls back to every object
                // field, so definitions without startAddress or logged attributes still load.
                iterator = navigator.Select(fieldsQuery);
                // A query that throws, such as invalid XPath, is caught below and lands in the
                // same fallback.
                if (iterator == null || iterator.Count <= 0)
                    throw new Exception("Old version.");
            }
            catch
            {
                iterator = navigator.Select("//object/field");
            }

            // CurrentPosition inside the loop is one-based, so the first field gets code 100.
            _fieldsCount = iterator.Count;

            while (iterator.MoveNext())
            {
                var type = iterator.Current.GetAttribute("type", string.Empty);
                switch (type)
                {
                    // scalar
                    case "s":
                        string name = iterator.Current.Value.Trim();
                        // Scalar fields are keyed by node position times 100, so field 3 maps to
                        // 300; memento bits use the same base plus 1, 2, … for each bit in order.
                        int pos = iterator.CurrentPosition * 100;

                        double div;
                        // AllowDecimalPoint alone accepts no sign, exponent or surrounding spaces,
                        // so a div such as "-2" or " 5" fails to parse and becomes 1.
                        if (Double.TryParse(iterator.Current.GetAttribute("div", string.Empty),
                            NumberStyles.AllowDecimalPoint,
                            CultureInfo.InvariantCulture,
                            out div))
                        {
                            // A divisor of 0 or one that cannot be parsed is replaced by 1, so
                            // later division never divides by zero.
                            if (div == 0)
                                div = 1;
                        }
                        else
                            div = 1;

                        int n = 0;
                        string newName = name;
                        // Repeated names get a numeric suffix, for example Temp, Temp1, Temp2, so
                        // every field keeps its own entry.
                        while (this._namePosition.ContainsKey(newName))
                        {
                            newName = String.Concat(name, ++n);
                        }

                        this._namePosition.Add(newName, pos);
                        // Memento bits get a position but no divisor entry, so GetDivisor returns
                        // 1 for them.
                        this._positionDiv.Add(pos, div);
                        break;

                    // memento
                    case "m":
                        // Each child element is one bit, numbered from 1 in document order, and
                        // named by its trimmed text; for example, bits A and B under field 3 get
                        // codes 301 and 302.
                        var bits = iterator.Current.SelectChildren(XPathNodeType.Element);
                        int c = 1;
                        while (bits.MoveNext())
                        {
                            string bit = bits.Current.Value.Trim();
                            int bitPos = iterator.CurrentPosition * 100 + c;
                            int i = 0;
                            string newBit = bit;
                            while (this._namePosition.ContainsKey(newBit))
                            {
                                newBit = String.Concat(bit, ++i);
                            }

                            this._namePosition.Add(newBit, bitPos);
                            c++;
                        }
                        break;
                }

            }
        }

        /// <summary>
        /// Converts one value from the units in the package definition to the units configured for
        /// the same path; the path also serves as the variable name.
        /// </summary>
        public double Convert(double value, UOMManager uomManager, IVarsManager varsManager, String path)
        {
            if (String.IsNullOrEmpty(path))
                throw new ArgumentNullException("path");
            if (ReferenceEquals(uomManager, null))
                throw new ArgumentNullException("converter");
            if (varsManager == null)
                throw new ArgumentNullException("varsManager");

            var configVar = varsManager.GetByPath(path);
            if (configVar == null)
                throw new ArgumentException(path);

            // Goes through GetVariable, so a path the package does not know gets empty units and
            // the value passes through unchanged.
            var pVar = this[path];

            // Variables with no units are returned unchanged, without any unit conversion.
            if (String.IsNullOrEmpty(pVar.Units))
                return value;

            // Only the unit changes here; the divisor from the definition is not applied.
            var returnValue = uomManager.Convert(value, pVar.Units, configVar.Units);
            return returnValue;
        }

        /// <summary>
        /// Converts various measurements attached to a single path.
        /// </summary>
        public Dictionary<string, double[]> Convert(Dictionary<string, double[]> values, UOMManager uomManager, IVarsManager varsManager)
        {
            // Builds a new dictionary with the same keys and new arrays, leaving the input
            // unchanged; an exception for any one value ends the whole call.
            var rt = new Dictionary<string, double[]>();

            foreach (var pair in values)
            {
                var newValues = new double[pair.Value.Length];
                for (int i = 0; i < pair.Value.Length; i++)
                {
                    var newValue = this.Convert(pair.Value[i], uomManager, varsManager, pair.Key);
                    newValues.SetValue(newValue, i);
                }

                rt.Add(pair.Key, newValues);
            }

            return rt;
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Equality and the hash code depend only on the XML text.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;

            // The fields query is not compared, so two definitions with the same XML but different
            // queries are equal.
            return obj is PackageDefinition &&
                   this._xml == ((PackageDefinition)obj)._xml;
        }

        public override int GetHashCode()
        {
            return this._xml == null ? 0 : this._xml.GetHashCode();
        }

        public override string ToString()
        {
            return this._xml;
        }

        #endregion

        #region IEnumerable Members

        public IEnumerator GetEnumerator()
        {
            // Enumerates a snapshot array built by VariablesInfo, and fills the cache for every
            // name as a side effect.
            return this.VariablesInfo.GetEnumerator();
        }

        #endregion

        #region IDisposable Members

        private Boolean disposed = false;

        public void Dispose()
        {
            this.Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        private void Dispose(Boolean disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    // After Dispose the lookup tables are null, so most members throw.
                    this._xml = null;
                    _namePosition = null;
                    _positionDiv = null;
                }
            }
        }

        #endregion

        #region ISerializable Members

        /// <summary>
        /// Only the XML and query are serialized; the lookup tables are rebuilt from them by
        /// running Load again.
        /// </summary>
        protected PackageDefinition(SerializationInfo info, StreamingContext context)
        {
            this._xml = info.GetString("xml");
            _fieldsQuery = info.GetString("fieldsQuery");
            this.Load(this._xml, _fieldsQuery);
        }

        [SecurityPermissionAttribute(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // The tables are not written; the receiving side rebuilds them with Load, so positions
            // come out the same only if the XML parses the same there.
            info.AddValue("xml", this._xml);
            info.AddValue("fieldsQuery", _fieldsQuery);
        }

        #endregion
    }

    /// <summary>
    /// Plain value type filled by GetVariable. default(VariableInfo) has null strings and Position
    /// 0, while VariableInfo(name) sets empty strings and Position -1 to mark a name not found.
    /// </summary>
    public struct VariableInfo
    {
        public string Name;
        public string DataType;
        public string Units;
        public bool Log;
        /// <summary>
        /// Raw div attribute text, not the parsed divisor that GetDivisor returns; it is empty for
        /// memento bits.
        /// </summary>
        public string Div;
        public bool Display;
        public int Position;

        public VariableInfo(string name)
        {
            this.Name = name;
            this.DataType = string.Empty;
            this.Units = string.Empty;
            this.Log = false;
            this.Div = string.Empty;
            this.Display = false;
            this.Position = -1;
        }

        public VariableInfo(string name, string dataType, string units, bool log, string div, bool display, int position)
        {
            this.Name = name;
            this.DataType = dataType;
            this.Units = units;
            this.Log = log;
            this.Div = div;
            this.Display = display;
            this.Position = position;
        }
    }
}
