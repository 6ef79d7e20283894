using System;

namespace Plugins.CustomTitle
{
    /// <summary>
    /// A class to hold the Automatic Destination of the jump list
    /// aggregated with the timestamp of the jump list file.
    /// </summary>
    public class AutomaticDestinationWithTimestamp
    {
        private readonly JumpList.Automatic.AutomaticDestination _automaticDestination;
        private readonly DateTime _timestamp;

        public JumpList.Automatic.AutomaticDestination AutomaticDestination
            => _automaticDestination;

        public DateTime Timestamp
            => _timestamp;

        /// <summary>
        /// Both values are stored as given; a null destination is accepted and is returned
        /// unchanged by the property.
        /// </summary>
        public AutomaticDestinationWithTimestamp(
            JumpList.Automatic.AutomaticDestination automaticDestination,
            DateTime timestamp)
        {
            _automaticDestination = automaticDestination;
            _timestamp = timestamp;
        }
    }
}
