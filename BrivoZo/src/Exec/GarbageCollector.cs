using System.Collections.Generic;

namespace BrivoZo.Exec
{
   /// <summary>
   /// Per-sandbox collector. Queued ids are swept directly, and an optional mark-and-sweep pass
   /// runs from process roots.
   /// </summary>
   public class GarbageCollector
   {
      #region Fields
      private readonly Sandbox sandbox;
      private readonly Queue<int> gcQueue;
      private readonly Queue<int> gcProcessQueue;
      private readonly Stack<int> grayStack;
      #endregion

      #region Constructors
      public GarbageCollector(Sandbox sandbox)
      {
         this.sandbox = sandbox;
         gcQueue = new Queue<int>();
         gcProcessQueue = new Queue<int>();
         grayStack = new Stack<int>();
      }
      #endregion

      #region Methods
      /// <summary>
      /// Processes go to their own queue so they are swept after plain objects, with their
      /// leftovers handled in sweepProcesses.
      /// </summary>
      public void Add(int id)
      {
         if (sandbox.ObjectPool[id] is Liquid.Process)
         {
            gcProcessQueue.Enqueue(id);
         }
         else
         {
            gcQueue.Enqueue(id);
         }
      }
      private void sweepObjects(bool bruteForce)
      {
         while (gcQueue.Count != 0)
         {
            int id = gcQueue.Dequeue();
            sandbox.ObjectPool.Sweep(id, bruteForce);
         }
      }
      /// <summary>
      /// Plain objects are swept first. Sweeping processes can enqueue more objects and sweeps
      /// those itself.
      /// </summary>
      public void Run()
      {
         sweepObjects(false);
         sweepProcesses();
      }
      private void sweepProcesses()
      {
         while (gcProcessQueue.Count != 0)
         {
            int id = gcProcessQueue.Dequeue();
            var process = sandbox.ObjectPool[id] as Liquid.Process;

            // a process that stopped execution with no error code
            // is an abort, with objects assumed to be sweeped
            bool abort = !process.IsFinished;

            // A process stopped before finishing may still own child objects and orphans. They are
            // queued before the process itself and swept with bruteForce.
            if (abort)
            {
               var children = sandbox.ObjectPool.GetLeftoverChildren(id, LiquidClass.Object);

               foreach (var child in children)
               {
                  gcQueue.Enqueue(child);
               }

               var orphans = sandbox.ObjectPool.GetLeftoverOrphans(id);

               foreach (var orphan in orphans)
               {
                  gcQueue.Enqueue(orphan);
               }
            }

            // The process id goes in last, so its children are swept before it.
            gcQueue.Enqueue(id);
            sweepObjects(abort);

            // free the leftover classes the compiler may have left behind
            sandbox.ClassPool.FreeLeftover(id);
         }
      }
      private void collectGarbage()
      {
         // The tracing pass runs only when the object pool view is shown or GC logging is on.
         if (sandbox.ShowObjectPool || sandbox.DebugLogMode == DebugLogMode.GC)
         {
            // because objects without parents are considered
            // garbage, the roots of the object graph (pcb
            // objects and global variables) are being marked
            markRoots();

            // trace, find and mark the rest of the objects
            // references linked to the object graph
            traceReferences();

            // update the object pool bitmap
            if (sandbox.ShowObjectPool)
            {
               var compositor = sandbox.Compositor;
               if (compositor != null)
               {
                  compositor.RefreshObjectPoolBitmap();
               }
            }

            // all objects that have been marked are alive, we should
            // free garbage (all unmarked objects)
            sweep();
         }
      }

      private void markRoots()
      {
         var processes = sandbox.Processes;
         for (int i = 0; i < processes.Count; i++)
         {
            var process = processes[i];
            // mark the PCB object
            MarkObject(process.ThisId);
            // mark the local objects on the process stack
            markLocals(process);
            // mark the shared global objects on the data space
            markGlobals(process);
         }
      }

      private void markLocals(Liquid.Process process)
      {
         var stackIsObject = process.StackIsObject;
         if (stackIsObject != null)
         {
            // SP is the index of the top item, so the loop includes it.
            for (int i = 0; i <= process.PCB.SP; i++)
            {
               if (stackIsObject[i])
               {
                  MarkObject(process.Stack[i]);
               }
            }
         }
      }

      private void markGlobals(Liquid.Process process)
      {
         var dataspaceIsObject = process.DataspaceIsObject;
         if (dataspaceIsObject != null)
         {
            for (int i = 0; i < dataspaceIsObject.Length; i++)
            {
               if (dataspaceIsObject[i])
               {
                  MarkObject(process.DataSpace[i]);
               }
            }
         }
      }

      /// <summary>
      /// Id 0 means no reference. The mark check stops cycles from being pushed more than once.
      /// </summary>
      public void MarkObject(int id)
      {
         // skip if unassigned
         if (id == 0)
            return;

         // do not double process
         var obj = sandbox.ObjectPool[id];
         if (obj.IsMarked)
            return;

         // mark the object and push it into the gray stack
         obj.IsMarked = true;
         // Gray objects are pushed here and expanded later by traceReferences, so deep graphs do
         // not recurse on the call stack.
         grayStack.Push(obj.ThisId);
      }
      private void traceReferences()
      {
         while (grayStack.Count != 0)
         {
            int id = grayStack.Pop();
            blackenObject(id);
         }
      }
      private void blackenObject(int id)
      {
         var obj = sandbox.ObjectPool[id];

         // for collections
         if (obj is Liquid.Collection collection)
         {
            // using collection specific methods
            collection.MarkCollection();
         }
         else // classes
         {
            // using class system object fields
            var fieldsIsObject = sandbox.ClassPool[obj.LiquidClass].FieldsIsObject;
            if (fieldsIsObject != null)
            {
               for (int i = 0; i < fieldsIsObject.Length; i++)
               {
                  if (fieldsIsObject[i])
                  {
                     MarkObject(obj.DataSpace[i]);
                  }
               }
            }
         }
      }
      private void sweep()
      {
         // Every pool slot is visited, so this costs time in proportion to Capacity rather than to
         // the live object count.
         for (int i = 0; i < sandbox.ObjectPool.Capacity; i++)
         {
            var obj = sandbox.ObjectPool[i];
            if (obj != null)
            {
               if (obj.IsMarked)
               {
                  // for alive objects, we just need to
                  // unmark the object so it can be checked
                  // again at next garbage collection
                  obj.IsMarked = false;
               }
               else
               {
                  int liquidClass = (int)obj.LiquidClass;
               }
            }
         }
      }
      #endregion
   }
}
