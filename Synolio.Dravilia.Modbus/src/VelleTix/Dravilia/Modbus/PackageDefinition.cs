using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Permissions;
using System.Xml.XPath;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace VelleTix.Dravilia.Modbus
{
    /// <summary>
    /// Serializable class with XML Package definition and methods to retrieve information from it.
    /// </summary>
    [Serializable()]
    public class PackageDefinition : IEnumerable, IDisposable, ISerializable
    {
        /// <summary>
        /// Version of this class
        /// </summary>
        public const ushort Version = 1;

        /// <summary>
        /// String to query fields in the definition Xml
        /// </summary>
        public const string FullPackageFieldsQuery = "//object[string-length(@startAddress)>0]/field";

        /// <summary>
        /// String to query fields in the log package definition Xml (subset of Package Definition Xml)
        /// </summary>
        public const string LogPackageFieldsQuery = "//object[@logged='y']/field";

        /// <summary>
        /// Only the XML and the query are serialized; the dictionaries are rebuilt by Load when the
        /// object is deserialized.
        /// </summary>
        private string _xml;
        [NonSerialized]
        private int _fieldsCount;
        private string _fieldsQuery;

        [NonSerialized]
        private Dictionary<string, int> _namePosition = new Dictionary<string, int>();
        [NonSerialized]
        private Dictionary<int, double> _positionDiv = new Dictionary<int, double>();
        /// <summary>
        /// The cache never expires, and a name that is not found is cached too, so later lookups
        /// return the empty result without querying again.
        /// </summary>
        [NonSerialized]
        private Dictionary<string, VariableInfo> _cachedVariables = new Dictionary<string, VariableInfo>();

        // Disposable implementation details
        private bool disposed = false;

        #region Constructors

        /// <summary>
        /// Empty constructor
        /// </summary>
        PackageDefinition() { }
        
        /// <summary>
        /// Creates a new PackageDefinition object based on the Xml given (uses fullPackageFieldsQuery).
        /// </summary>
        /// <param name="xml">Xml containing package definition with modbus attributes (startAddress etc)</param>
        public PackageDefinition(string xml)
            : this(xml, FullPackageFieldsQuery)
        {
        }

        /// <summary>
        /// Creates a new PackageDefinition object based on the Xml given and uses the specified fieldsQuery
        /// </summary>
        /// <param name="xml">Xml containing package definition with modbus attributes (startAddress etc)</param>
        /// <param name="fieldsQuery">Xml query to use in order to determine fields and its order.</param>
        public PackageDefinition(string xml, string fieldsQuery)
        {
            // Both fields must be set before Load, because serialization writes them back out.
            this._xml = xml;
            this._fieldsQuery = fieldsQuery;
            Load(this._xml, this._fieldsQuery);
        }

        /// <summary>
        /// Clone constructor
        /// </summary>
        /// <param name="obj"></param>
        public PackageDefinition(PackageDefinition obj)
        {
            this._xml = obj._xml;
            this._fieldsQuery = obj.FieldsQuery;
            this._fieldsCount = obj._fieldsCount;
            // Copies are made so that changes to either object do not alter the other's lookups.
            this._namePosition = new Dictionary<string, int>(obj._namePosition);
            this._positionDiv = new Dictionary<int, double>(obj._positionDiv);
        }
        #endregion

        /// <summary>
        /// Returns the XML used to configure this Package.
        /// </summary>
        public string XmlDefinition
        {
            get
            {
                return _xml;
            }
        }

        /// <summary>
        /// Returns a string array of variables names that can be found in the Package definition
        /// </summary>
        public string[] VariablesName
        {
            get
            {
                // Key order follows the Dictionary's enumeration, which is not guaranteed to match
                // the order of the XML.
                List<string> ret = new List<string>(_namePosition.Count);
                ret.AddRange(_namePosition.Keys);
                return ret.ToArray();
            }
        }

        /// <summary>
        /// Returns an array of VariableInfo of all the variables in the Package Definition.
        /// </summary>
        public VariableInfo[] VariablesInfo
        {
            get
            {
                List<VariableInfo> ret = new List<VariableInfo>(_namePosition.Count);
                foreach (string key in _namePosition.Keys)
                {
                    ret.Add(GetVariable(key));
                }
                return ret.ToArray();
            }
        }

        /// <summary>
        /// Returns the number of variables contained in the package definition.
        /// </summary>
        public int Count
        {
            get
            {
                return _namePosition.Count;
            }
        }

        public int FieldsCount 
        {
            get
            {
                return _fieldsCount;
            }
        }

        public string FieldsQuery
        {
            get
            {
                return _fieldsQuery;
            }
        }

        /// <summary>
        /// Retrieves the variable information of the package definition. 
        /// If the variable is not in the definition, the functions returns a VariableInfo with position -1
        /// and other fields empty.
        /// </summary>
        /// <param name="name">Variable name</param>
        public VariableInfo GetVariable(string name)
        {
            // Each lookup that misses the cache parses the whole XML again, so repeated misses on
            // different names cost one parse each.
            if (_cachedVariables.ContainsKey(name))
            {
                return _cachedVariables[name];
            }

            StringReader strReader = new StringReader(XmlDefinition);
            XPathDocument xmlDoc = new XPathDocument(strReader);
            XPathNavigator nav = xmlDoc.CreateNavigator();

            // The field is looked up at the position Load gave the name, in the fields Load read
            // (every object field when its query found none), so renamed names find their field.
            int position = GetPosition(name);
            string fieldsQuery = nav.Select(_fieldsQuery).Count > 0 ? _fieldsQuery : "//object/field";
            string query = string.Format("({0})[{1}][@type='s']", fieldsQuery, position / 100);

            XPathNavigator fieldNav = nav.SelectSingleNode(query);
            // Position defaults to -1, which callers use as the marker for a name that was not
            // found.
            VariableInfo ret = new VariableInfo(name);

            if (fieldNav != null)
            {
                ret.DataType = fieldNav.GetAttribute("datatype", string.Empty);
                ret.Units = fieldNav.GetAttribute("units", string.Empty).Trim();
                ret.Log = ("y" == fieldNav.GetAttribute("log", string.Empty).ToLower());
                ret.Div = fieldNav.GetAttribute("div", string.Empty);
                ret.Display = ("y" == fieldNav.GetAttribute("display", string.Empty).ToLower());
                ret.Position = position;
                _cachedVariables.Add(ret.Name, ret);
                return ret;
            }

            // let's try with bit field names
            query = string.Format("({0})[{1}]/*[{2}]", fieldsQuery, position / 100, position % 100);

            fieldNav = nav.SelectSingleNode(query);

            if (fieldNav != null)
            {
                ret.DataType = fieldNav.GetAttribute("datatype", string.Empty);
                // Unlike the field branch, units are not trimmed here and div is left empty.
                ret.Units = fieldNav.GetAttribute("units", string.Empty);
                ret.Log = ("y" == fieldNav.GetAttribute("log", string.Empty).ToLower());
                ret.Display = ("y" == fieldNav.GetAttribute("display", string.Empty).ToLower());
                ret.Position = position;
                _cachedVariables.Add(ret.Name, ret);
                return ret;
            }

            _cachedVariables.Add(ret.Name, ret);
            return ret;
        }

        /// <summary>
        /// Gets the appropiate internal byte position of a variable
        /// </summary>
        /// <param name="name">Variable name</param>
        /// <returns>Variable position, -1 is variable was not found.</returns>
        public int GetPosition(string name)
        {
            // A single lookup in _namePosition answers this; a missing name returns -1.
            if (_namePosition.ContainsKey(name))
            {
                return _namePosition[name];
            }
            return -1;
        }

        /// <summary>
        /// Gets the divisor of a variable, returns 1 if no divisor was configured.
        /// </summary>
        /// <param name="name">Variable name.</param>
        /// <returns>Divisor used in the variable</returns>
        public double GetDivisor(string name)
        {
            // Only single fields are stored in _positionDiv; child bits and unknown names fall
            // back to 1.
            int position = GetPosition(name);
            if (position >= 0)
            {
                if (_positionDiv.ContainsKey(position))
                {
                    return _positionDiv[position];
                }
            }
            return 1;
        }

        /// <summary>
        /// Checks if the package definition file contains a variable with the given name
        /// </summary>
        /// <param name="name">Variable name</param>
        /// <returns>True if variable was found in the definition, otherwise returns false.</returns>
        public bool Contains(string name)
        {
            return _namePosition.ContainsKey(name);
        }

        /// <summary>
        /// Checks if the package definition file contains a variable equal to the input variable name in VariableInfo
        /// </summary>
        /// <param name="var">VariableInfo with variable Name</param>
        /// <returns>True if variable was found in the definition, otherwise returns false.</returns>
        public bool Contains(VariableInfo var)
        {
            return Contains(var.Name);
        }

        /// <summary>
        /// Retrieves the variable information of the package definition.
        /// If the variable is not in the definition, the functions returns a VariableInfo with position -1
        /// and other fields empty.
        /// </summary>
        /// <param name="name">Variable name</param>
        /// <returns>VariableInfo of the variable in the definition.</returns>
        public VariableInfo this[string name]
        {
            get
            {
                return GetVariable(name);
            }
        }

        /// <summary>
        /// Loads the definition from an xml, it actualizes the dictionaries containing the data of the package.
        /// </summary>
        /// <param name="xmlDefinition"></param>
        protected virtual void Load(string xmlDefinition, string fieldsQuery)
        {
            // Creates an XML navigator, see the doc 
            // [microsoft.com > msdn > XmlServices > XPathNavigator > XPath queries, quick tutorial]
            // for importance.
            StringReader strReader = new StringReader(xmlDefinition);
            XPathDocument xmlDoc = new XPathDocument(strReader);
            XPathNavigator nav = xmlDoc.CreateNavigator();

            XPathNodeIterator nodeItFields = null;
            try
            {
                // first we try to select packet definition fields that are read via Modbus
                nodeItFields = nav.Select(fieldsQuery);
                // An empty result is turned into an exception so the catch falls back to the
                // broader query; the same fallback runs on a bad XPath.
                if (nodeItFields == null || nodeItFields.Count <= 0) { throw (new Exception("Old version.")); }
            }
            catch
            {
                // Selects the node iterator containing the fields that are logged.
                nodeItFields = nav.Select("//object/field");
            }
            // The count covers every selected field, including types that are skipped below.
            _fieldsCount = nodeItFields.Count;

            // iterates over all the fields to store information about the package definition and the name
            // positions relationship.
            while (nodeItFields.MoveNext())
            {
                // Fields with a type other than "s" or "m" are skipped, but they still take up a
                // position number.
                switch (nodeItFields.Current.GetAttribute("type", string.Empty))
                {
                    case "s":
                        // Single data type

                        // Gets the name of the item
                        string fieldName = nodeItFields.Current.Value.Trim();

                        // Gets the field position inside the binary data received.
                        int fieldPosition = nodeItFields.CurrentPosition * 100;

                        // Gets the divisor number.
                        string sDiv = nodeItFields.Current.GetAttribute("div",string.Empty);
                        double div;
                        // Only plain decimals parse; a negative or exponent divisor is rejected
                        // and becomes 1. Zero is also replaced by 1, so it is never divided by.
                        if (double.TryParse(sDiv, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out div))
                        {
                            if (div == 0)
                                div = 1;
                        }
                        else
                        {
                            div = 1;
                        }

                        // Name corrector (if there are duplicate, add a number).
                        int dup = 0;
                        string fieldNameCorrected = fieldName;
                        // A repeated name gets a number suffix, for example Temp, Temp1, Temp2, so
                        // every entry is kept.
                        while (_namePosition.ContainsKey(fieldNameCorrected))
                        {
                            fieldNameCorrected = fieldName + (++dup);
                        }

                        // Add those about the item to the lists
                        _namePosition.Add(fieldNameCorrected, fieldPosition);
                        // Positions are unique because each one comes from the iterator position
                        // times 100.
                        _positionDiv.Add(fieldPosition, div);
                        break;
                    case "m":
                        // Multiple data types
                        XPathNodeIterator childs = nodeItFields.Current.SelectChildren(XPathNodeType.Element);
                        int childPosition = 1;
                        while (childs.MoveNext())
                        {
                            // Gets the name of the item
                            string fieldNameChild = childs.Current.Value.Trim();

                            // Gets the field position inside the binary data received.
                            int fieldPositionChild = (nodeItFields.CurrentPosition * 100) + childPosition;

                            // Name corrector (if there are duplicate, add a number).
                            int dupChild = 0;
                            string fieldNameChildCorrected = fieldNameChild;
                            while (_namePosition.ContainsKey(fieldNameChildCorrected))
                            {
                                fieldNameChildCorrected = fieldNameChild + (++dupChild);
                            }

                            // Add those about the item to the lists
                            _namePosition.Add(fieldNameChildCorrected, fieldPositionChild);
                            childPosition++;
                        }
                        break;
                    default:
                        continue;
                }
            }
        }

        /// <summary>
        /// Overriden Equals function, returns true if both PackageDefinition are equal
        /// </summary>
        /// <param name="obj">Object to compare</param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            // Equality compares only the XML text, so two objects with different queries can be
            // equal.
            if (obj == null)
                return false;
            else if (obj is PackageDefinition)
                return this._xml == ((PackageDefinition)obj)._xml;
            else
                return false;
        }

        /// <summary>
        /// Overriden GetHashCode, from the Xml that Equals compares.
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            return this._xml == null ? 0 : this._xml.GetHashCode();
        }

        /// <summary>
        /// Returns the Xml of the definition
        /// </summary>
        /// <returns>Xml definition</returns>
        public override string ToString()
        {
            return this._xml;
        }

        #region IEnumerable Members

        public IEnumerator GetEnumerator()
        {
            return this.VariablesInfo.GetEnumerator();
        }

        #endregion

        #region IDisposable implementation

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag is never set, and the cache is not cleared, so later calls will fail
        /// on the null dictionaries.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    this._xml = null;
                    this._namePosition = null;
                    this._positionDiv = null;
                }
            }
        }

        #endregion
        #region ISerializable Members

        protected PackageDefinition(SerializationInfo info, StreamingContext context)
        {
            this._xml = info.GetString("xml");
            this._fieldsQuery = info.GetString("fieldsQuery");
            // The dictionaries must be created before Load, because field initializers do not run
            // for a deserialization constructor.
            this.Load(this._xml, this._fieldsQuery);
        }

        [SecurityPermissionAttribute(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("xml", this._xml);
            info.AddValue("fieldsQuery", this._fieldsQuery);
        }
        #endregion
    }
}
