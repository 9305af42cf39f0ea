using System;

namespace VelleTix.Dravilia.Modbus
{

    /// <summary>
    /// Carries a text message and its category from DraviliaClient to the debug window.
    /// </summary>
    public class EventArgsDebug : EventArgs
    {
        /// <summary>
        /// Message to show to the user
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// A new instance reports Undefined until the sender sets a type.
        /// </summary>
        private EventArgsDebugType _eventType = EventArgsDebugType.Undefined;

        /// <summary>
        /// Type of the event, related to its behavior and message
        /// </summary>
        public EventArgsDebugType EventType
        {
            get
            {
                return _eventType;
            }
            set
            {
                _eventType = value;
            }
        }
    }
}
