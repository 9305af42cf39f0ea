using System;
using System.Collections.Generic;
using System.Xml;
using System.Globalization;
namespace CommonUtilities.UOM
{
 /// <summary>
 /// Holds one unit's linear mapping to a shared base: base = (value - Offset) / Ratio. A Ratio of 0
 /// makes every conversion out of this unit divide by zero.
 /// </summary>
 public struct Unit
    {
        public Unit(string scale, string name, string symbol, double offset, double ratio)
        {            
            Scale = scale;            
            Name = name;
            Symbol = symbol;
            Offset = offset;
            Ratio = ratio;
        }

        public Unit(string name, string symbol, double offset, double ratio)
            : this(string.Empty, name, symbol, offset, ratio)
        { }

        public Unit(string symbol, double offset, double ratio)
            : this(symbol, symbol, offset, ratio)
        { }

        /// <summary>
        /// Offset and Ratio are both 0 here, so converting from a unit built this way yields
        /// infinity or NaN rather than an exception.
        /// </summary>
        public Unit(string symbol)
            : this(symbol, 0, 0)
        { }

        public string Scale;
        
        public string Name;
        
        public string Symbol;

        public double Offset;

        public double Ratio;

    }
 public class UOMManager
 {
     private Dictionary<string, Unit> _units = new Dictionary<string, Unit>();
     private Dictionary<string, string[]> _scales = new Dictionary<string, string[]>();

     public UOMManager(string xml)
        {            
            XmlDocument xDoc = new XmlDocument();
            // Malformed XML throws XmlException from here. Structural problems surface as the
            // generic exception below.
            xDoc.LoadXml(xml);
            
            if (!Load(xDoc)) //If the load fails, throws exception
                throw new Exception("UOM XML configuration load failure");
        }
      
     private bool Load(XmlDocument xDoc)
     {
         // Every child of the root, comment nodes included, must carry a "type" attribute. A node
         // without attributes makes Load return false.
         XmlNodeList nodelist = xDoc.DocumentElement.ChildNodes;

         try
         {
             foreach (XmlNode node in nodelist)
             {
                 XmlAttributeCollection scaleColl = node.Attributes;
                 string scale = scaleColl["type"].Value;

                 //If it has childs, it is an unit cluster
                 if (node.HasChildNodes)
                 {
                     //Counter for creating string's scales
                     int counter = 0;

                     //Creates a local scale field vector
                     string[] scaleVec = new string[node.ChildNodes.Count];

                     // Unit names must be unique across all scales, since they share one
                     // dictionary. A duplicate name or duplicate scale type makes Add throw, and
                     // Load returns false.
                     foreach (XmlNode uNode in node.ChildNodes)
                     {
                         XmlAttributeCollection uCol = uNode.Attributes;                         

                         //Unit name
                         string name = uCol["name"].Value;

                         //Define a symbol
                         string symbol = name;                         

                         //Construct Unit
                         double offset = 0;
                         double ratio = 0;
                         // A missing ratio child leaves Ratio at 0 and a missing symbol child
                         // leaves the name as symbol. Unknown children are ignored. Numbers always
                         // parse with the invariant culture, so "1.8" parses the same on any
                         // machine.
                         XmlNodeList uChilds = uNode.ChildNodes;
                         
                         foreach (XmlNode child in uChilds)
                         {
                             if ("offset".Equals(child.LocalName))
                                 offset = double.Parse(child.InnerText, CultureInfo.InvariantCulture);
                             else if ("ratio".Equals(child.LocalName))
                                 ratio = double.Parse(child.InnerText, CultureInfo.InvariantCulture);
                             else if ("symbol".Equals(child.LocalName))
                                 symbol = child.InnerText;                             
                         }
                         
                         Unit unit = new Unit(scale, name, symbol, offset, ratio);

                         //Add on units dictionary
                         _units.Add(name, unit); 

                         //Add on the specific scale vector
                         scaleVec.SetValue(name, counter);
                         counter++;
                     }

                     //Adds the scale vector of a specific scale in the scales dictionary
                     _scales.Add(scale, scaleVec);
                 }
             }
         }
         catch (Exception)
         {
             return false;
         }
         return true; //If everything worked, returns true
     }
     
     public string[] GetScales()
     {
         string[] scales = new string[_scales.Count];
         _scales.Keys.CopyTo(scales, 0);
         return scales;
     }
     
     public string[] GetUnits(string scale)
     {
         if (!_scales.ContainsKey(scale))
             return null;
         // Returns the stored array itself, so changes made by the caller show up here. An unknown
         // scale gives null rather than an exception.
         return _scales[scale];
     }

     /// <summary>
     /// Search for an unit in the dic
     /// </summary>
     /// <param name="name">Name to search for</param>
     /// <returns>Returns the Unit</returns>
     public Unit GetUnit(string name)
     {
         if (_units.ContainsKey(name))
         {
             return _units[name];
         }
         else
             throw new UnitNotFoundException(name);
     }

     /// <summary>
     /// Search for an element in the units dictionary
     /// </summary>
     /// <param name="name">Name of the searched unit</param>
     /// <returns>Returns if the unit exists in the internal units dictionary</returns>
     public bool Exist(string name)
     {
         return _units.ContainsKey(name);
     }

        /// <summary>
        /// Converts a specific value from one unit to the other
        /// </summary>
        /// <param name="x">Value to be converted</param>
        /// <param name="unitIn">Unit of the value to be converted</param>
        /// <param name="unitOut">Unit in which it will be converted</param>
        /// <returns>Converted value</returns>
        public double Convert(double x, string unitIn, string unitOut)
        {
            double a = GetUnit(unitIn).Offset;
            double b = GetUnit(unitIn).Ratio;
            double c = GetUnit(unitOut).Offset;
            double d = GetUnit(unitOut).Ratio;
            // Example with Celsius (offset 0, ratio 1) and Fahrenheit (offset 32, ratio 1.8): 100
            // C -> (100 - 0) / 1 * 1.8 + 32 = 212 F. Going back, (212 - 32) / 1.8 * 1 + 0 = 100.
            double y = ((x - a)/b)*d + c;
            return y;
        }
    }

 #region Exception declaration

 [Serializable]
 public class UnitNotFoundException : ApplicationException
 {
     public UnitNotFoundException() { }
     public UnitNotFoundException(string symbol) : base(symbol) { }
     public UnitNotFoundException(string symbol,
         Exception innerException) :
         base(symbol, innerException) { }
 }

#endregion
}
