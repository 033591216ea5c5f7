/*
 * Schedules messages for later delivery. A Transaction records one pending message, and the
 * priority queue orders transactions by DeliveryTime. On each Next tick the Router delivers every
 * transaction whose time has come by sandbox.Clock, building a message and queuing it on the
 * recipient's process. Delayed messages are delivered once; pulsed messages are put back with
 * Delay added until their iterations run out, or forever when the count is negative.
 * transactionCount tracks how many transactions are pending per recipient, so PurgeMessagesTo can
 * skip rebuilding the queue when there are none.
 */
using System;
using System.Collections.Generic;

using BrivoZo.DSL;


namespace BrivoZo.Liquid
{
  public struct Transaction : IComparable<Transaction>
  {
    public Object From { get; set; }
    public Object To { get; set; }
    public string Type { get; set; }
    public string Parameters { get; set; }
    public int ParentId { get; set; }
    /// <summary>
    /// An absolute clock value; Delay holds the interval already multiplied by 1000, in the same
    /// unit.
    /// </summary>
    public long DeliveryTime { get; set; }
    public int Delay { get; set; }
    /// <summary>
    /// 1 means a single delivery, n means n deliveries and a negative value means endless repeats;
    /// 0 also gives one delivery, because the check only happens after delivering.
    /// </summary>
    public int Iterations { get; set; }

    /// <summary>
    /// Compares only DeliveryTime; equal times return 0, so the order among them is up to
    /// PriorityQueue.
    /// </summary>
    public int CompareTo(Transaction other)
    {
      if (DeliveryTime < other.DeliveryTime) return -1;
      if (DeliveryTime > other.DeliveryTime) return 1;
      return 0;
    }
  }

  public class Router : BackgroundProcess
  {
    /// <summary>
    /// Entries are removed when their count reaches zero, so ContainsKey means at least one
    /// transaction is still queued for that recipient.
    /// </summary>
    private Dictionary<Object, int> transactionCount;  // Use this count as optimization so we don't remove inactive object ids from priority queue
    private PriorityQueue<Transaction> transactionQueue;

    public Router(BrivoZo.Exec.Sandbox sandbox, int id)
      : base(sandbox, id)
    {}

    public override string Inspect()
    {
      return "Router";
    }

    public void Constructor(string arguments)
    {
      base.Constructor(arguments);

      transactionCount = new Dictionary<Object, int>();
      transactionQueue = new PriorityQueue<Transaction>();
    }

    protected override void setLiquidClass()
    {
      name = "Router";
    }

    public override void Next()
    {
      base.Next();
      // Each tick runs the base behaviour and then delivers whatever is due.
      run();
    }
    
    private void add(Object from, Object to, string type, string parameters, int parentId, int delay = 0, int iterations = 1)
    {
      // For example, a delay of 250 becomes 250000 and is added to sandbox.Clock.
      delay *= 1000; // Convert milliseconds to microseconds

      Transaction transaction = new Transaction
      {
        From        = from,
        To          = to,
        Type        = type,
        Parameters  = parameters,
        ParentId    = parentId,
        DeliveryTime= sandbox.Clock + delay, // Simple clock
        Delay       = delay,
        Iterations  = iterations
      };
      enqueue(transaction);
    }

    private void enqueue(Transaction transaction)
    {
      if (transactionCount.ContainsKey(transaction.To))
        transactionCount[transaction.To]++;
      else
        transactionCount.Add(transaction.To, 1);

      transactionQueue.Enqueue(transaction);
    }

    /// <summary>
    /// Because the queue is ordered, the loop stops at the first transaction that is not yet due.
    /// Repeats go into a separate queue and are reinserted only after the loop; otherwise a pulse
    /// with Delay 0 and negative iterations would be delivered forever within one call.
    /// </summary>
    private void run()
    {
      // Route all messages whose delivery time has arrived

      if (transactionQueue.Count == 0)
        return;

      Queue<Transaction> reenqueue = new Queue<Transaction>();
      while (transactionQueue.Count != 0)
      {
        var transaction = transactionQueue.Peek();
        if (sandbox.Clock >= transaction.DeliveryTime)
        {
          transactionQueue.Dequeue();

          // The count must drop for every dequeue; the reinsertion below adds it back through
          // enqueue.
          transactionCount[transaction.To]--;
          if (transactionCount[transaction.To] == 0)
            transactionCount.Remove(transaction.To);

          // The message is queued on the process found through message.Process, and the local
          // reference is then returned to the pool.
          var message = sandbox.ObjectFactory.NewMessage(transaction.From, transaction.To, transaction.Type, transaction.Parameters, transaction.ParentId);
          message.Process.EnqueueMessage(message);
          sandbox.ObjectPool.Free(message);
          message = null;

          if (transaction.Iterations != 0)
          {
            // The next time is the old scheduled time plus Delay, not the clock plus Delay, so
            // late ticks do not drift; missed intervals are caught up one per run call. With
            // Iterations 3, the count goes 3→2→1→0 across three deliveries.
            transaction.DeliveryTime += transaction.Delay;

            // Decrement iteration count
            // Negative iteration number means repeat indefinitely
            if (transaction.Iterations >= 1)
              transaction.Iterations--;

            // Do not queue a transaction with zero iterations remaining
            if (transaction.Iterations != 0)
            {
              reenqueue.Enqueue(transaction);
            }
          }
        }
        else
          break;
      }

      while (reenqueue.Count != 0)
      {
        var transaction = reenqueue.Dequeue();
        // Reinserting through enqueue restores the per-recipient count.
        enqueue(transaction);
      }
    }

    /// <summary>
    /// Uses the default of a single iteration.
    /// </summary>
    public void DelayMessage(Object from, Object to, string type, string parameters, int parentId, int delay)
    {
      add(from, to, type, parameters, parentId, delay);
    }

    /// <summary>
    /// pulse is the interval in milliseconds between repeats.
    /// </summary>
    public void PulseMessage(Object from, Object to, string type, string parameters, int parentId, int pulse, int iterations)
    {
      add(from, to, type, parameters, parentId, pulse, iterations);
    }

    /// <summary>
    /// The id is resolved through ObjectPool to find the recipient key. The whole queue is drained
    /// into a new one that keeps only transactions whose To.ThisId differs, and this happens only
    /// when the counter shows something pending for that recipient.
    /// </summary>
    public void PurgeMessagesTo(int id)
    {
      var recipient = sandbox.ObjectPool[id];
      if (transactionCount.ContainsKey(recipient))
      {
        PriorityQueue<Transaction> reducedQueue = new PriorityQueue<Transaction>();
        while (transactionQueue.Count != 0)
        {
          var transaction = transactionQueue.Dequeue();
          if (transaction.To.ThisId != id)
            reducedQueue.Add(transaction);
        }
        transactionCount.Remove(recipient);
        transactionQueue = reducedQueue;
      }
    }

    protected override void shutdown()
    {
      base.shutdown();

      transactionCount = null;
      transactionQueue = null;
    }
  }
}
