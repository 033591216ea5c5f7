namespace BrivoZo.DSL
{
    /// <summary>
    /// EventHandlerNotification
    /// </summary>
    public delegate void EventHandlerNotification(object sender, EventArgsNotification e);
}
