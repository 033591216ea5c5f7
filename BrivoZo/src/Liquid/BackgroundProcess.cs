#region Using directives

using BrivoZo.Exec;

#endregion // Using directives

namespace BrivoZo.Liquid
{
  #region BackgroundProcess

  /// <summary>
  /// Provides the ability to run code in the Background without a menu bar.
  /// </summary>
  public class BackgroundProcess : Process
  {
    #region Constructor

    #region Constructors

    /// <summary>
    /// Constructor. BackgroundProcess instances are typically bootstrapped in by the Liquid Deamon.
    /// </summary>
    /// <param name="sandbox">The BrivoZo's Sandbox.</param>
    /// <param name="id">The thread-safe process ID assigned by the BrivoZo's Sandbox.</param>
    public BackgroundProcess(Sandbox sandbox, int id) : base(sandbox, id) { }

    /// <summary>
    /// Returns a string that represents the current object.
    /// </summary>
    /// <returns>
    /// A string that represents the current object.
    /// </returns>
    public override string Inspect() { return "BackgroundProcess " + name; }

    #endregion // Constructors

    #region Constructor Methods

    /// <summary>
    /// Sets the LiquidClass for this instance.
    /// </summary>
    protected override void setLiquidClass() { name = "BackgroundProcess"; }

    #endregion // Constructor Methods

    #endregion // Constructor

    #region External Methods

    #region Next and Wait Methods

    /// <summary>
    /// Moves the process to the next scheduling state.
    /// </summary>
    /// <remarks>
    /// This method dispatches all queued messages directly instead of running
    /// <see cref="Process.Next"/>.
    /// </remarks>
    public override void Next()
    {
      // Every queued message is dispatched and freed in a single call. The count is checked again
      // on each pass, so messages queued during a dispatch are handled in the same call.
      while (messageQueue.Count != 0)
      {
        Message message = messageQueue.Dequeue();
        message.Dispatch();
        sandbox.ObjectPool.Free(message);
      } // while

      // Send pending messages to other processes.
      sandbox.ObjectTrees.UpdateChildren(thisId);

      // Switches from running to waiting only after the queue is empty and children have been
      // updated.
      if (IsRunning)
        SetState(ProcessState.Waiting);
    }

    #endregion // Next and Wait Methods

    #endregion // External Methods
  }

  #endregion // BackgroundProcess
}
