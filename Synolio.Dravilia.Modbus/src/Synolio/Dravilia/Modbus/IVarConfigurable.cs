/*
 * Contract for a configurable variable: limits, step, format, units, filter frequency and axis
 * choice. It has a change event whose notifications can be suspended and resumed, and can copy or
 * take another variable's settings.
 */
using System;
namespace Synolio.Dravilia.Modbus
{
    public interface IVarConfigurable
    {
        event EventHandler ConfigurationChange;

        string Id { get; }
        bool Auto { get; set; }
        double MinLimit { get; set; }
        double MaxLimit { get; set; }
        double StepValue { get; set; }
        string Format { get; set; }
        string Units { get; set; }
        double FreqFilter { get; set; }
        bool IsY2Axis { get; set; }

        void SetConfiguration(IVarConfigurable varConfig);
        void SuspendNotifications();
        void ResumeNotifications();
        string ToString();
        IVarConfigurable Copy();
    }
}
