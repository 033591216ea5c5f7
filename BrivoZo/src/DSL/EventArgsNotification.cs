using System;

namespace BrivoZo.DSL
{
    /// <summary>
    /// EventArgsNotification: the arguments of an EventHandlerNotification.
    /// </summary>
    public class EventArgsNotification : EventArgs
    {
    }
}
