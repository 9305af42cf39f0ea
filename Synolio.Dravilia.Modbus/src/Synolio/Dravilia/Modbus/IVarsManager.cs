/*
 * Contract for a collection of IVarConfigurable variables keyed by string id, each with a list of
 * path strings mapped to it. Callers can look variables up by id or path, add, update, remove or
 * clear them, and serialize the collection with ToXML.
 */
using System.Collections.Generic;
namespace Synolio.Dravilia.Modbus
{
    public interface IVarsManager
    {
        IVarConfigurable this[string id] { get; }
        IVarConfigurable[] Variables { get; }
        Dictionary<string, List<string>> Paths { get; }

        string GetId(string path);
        IVarConfigurable GetByPath(string path);
        bool Contains(string id);
        void SetValues(string id, double min, double max, double step, string format, bool isY2Axis, string units);
        void SetValues(string id, IVarConfigurable varConfig);
        void Add(string id);
        void Add(string id, double min, double max, double step, string format, string units);
        void Add(IVarConfigurable varConfig);
        void AddPath(string id, string path);
        void AddPaths(string id, params string[] paths);
        void Remove(string id);
        void Clear();
        string ToXML();
    }
}
