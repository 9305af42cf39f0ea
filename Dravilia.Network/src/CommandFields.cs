namespace Dravilia.Network
{
    // Like the oppisite of enumerations for C#...
    // split up to make it so we can override with our enums,
    // because C# doesn't allow for enum override
    public abstract class CommandFields
    {
        protected CommandFields() {}

        /// <summary>
        /// Values go on the wire as a single byte in the command field, so inserting members shifts
        /// the numbers of the ones after them.
        /// </summary>
        public enum GetSet
        {
            PathEnabled,
            PathSequence,
            BOSSEngineVersion,
            BOSSCommProtocol,
            Alignement,
            MaxPathTime,
        }

        public enum Control
        {
            Shutdown,
            Reboot,
            Startup,
            Pause,
            Reset,
        }

        /// <summary>
        /// Members are numbered by position from 0, so new events belong before Error, which is
        /// fixed at 255.
        /// </summary>
        public enum Events
        {
            UIMessage, 
            Measurement, //Used for breaking up large messages in transit (>5k)
            SwitchPath, 
            KeepAlive, //Used once every 10 seconds to keep communication active
            ShutdownStarted, //Used to indicate that a shutdown has been received by BOSS Engine, and shutdown is in progress
            ShutdownComplete, //Used to indicate that shutdown is complete, and is now safe to power down. This is NOT a shutdown of the Windows PC.
            StartupStarted, //Used to indicate that boss engine is initializing
            StartupComplete, //Used to indicate boss engine is ready to start processing paths.
            RebootStarted,
            RebootComplete,
            MDCReset,
            Connect,
            OpAppMessage,
            StatusUpdate,
            PathStatusUpdate,
            HeatStatusUpdate,

            Error = 255,
        }

        /// <summary>
        /// Reasons for a NACK; numbered by position like the other field enums.
        /// </summary>
        public enum NACKCommand
        {
            Out_of_Sequence,
            Improper_Length,
            Unexpected_reply_field,
            Unexpected_ID_field,
            Unexpected_Cmd_Type,
            Unexpected_Cmd_Field,
            Unexpected_data,
        }

    }
}
