/*
 * Event data carrying the new RemoteInstanceState, fixed when the args are constructed.
 */
using System;

namespace ADSModule
{
    public class StateChangedEventArgs : EventArgs
    {
        public StateChangedEventArgs(RemoteInstanceState NewState)
        {
            this.NewState = NewState;
        }

        public RemoteInstanceState NewState { get; private set; }
    }
}
