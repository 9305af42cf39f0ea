/*
 * Carries a text message and an EventArgsDebugType tag for debug events from BOSSCommunicator.
 */
using System;

namespace Synolio.Dravilia.Modbus
{
	public class EventArgsDebug : EventArgs
	{
		public string Message { get; set; }

		private EventArgsDebugType _eventType;
		public EventArgsDebugType EventType
		{
			get { return _eventType; }
			set { _eventType = value; }
		}
	}
}
