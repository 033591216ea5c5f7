/*
 * Runs file compilations on a background thread so that callers are not blocked while a compile
 * runs. SubmitJob queues a file name and debug flag, the worker thread takes each ticket, calls
 * LiquidCompiler.Program.Compile, and queues the result, and GetResults takes results out one at a
 * time. Both queues and both counters are shared between the caller and the worker under syncLock,
 * while the running and paused flags are plain fields that the worker checks on every pass. Start
 * must be called before any job is processed, and after Stop the worker empties both queues and
 * exits.
 */
using System.Collections.Generic;
using System.Threading;

namespace BrivoZo.Exec
{
    public class CompilerThread
    {
        /// <summary>
        /// Guards both queues and both counters; isRunning and isPaused are read and written
        /// without it.
        /// </summary>
        private object syncLock = new object();

        private bool isRunning;
        private bool isPaused;

        private int jobsPending;
        private Queue<Ticket> jobQueue;

        /// <summary>
        /// Counts submitted jobs whose results have not yet been taken, so it rises at submission
        /// rather than when a compile finishes, and AreResultsPending stays true while a job is
        /// still queued or compiling.
        /// </summary>
        private int resultsPending;
        private Queue<LiquidCompiler.Echoes.CompilerResults> resultsQueue;

        private Thread thread;

        /// <summary>
        /// Immutable pair of the file to compile and the debug flag passed to the compiler.
        /// </summary>
        public struct Ticket
        {
            private string fileName;
            private bool debugMode;

            public string FileName { get { return fileName; } }
            public bool DebugMode { get { return debugMode; } }

            public Ticket(string fileName, bool debugMode = false)
            {
                this.fileName = fileName;
                this.debugMode = debugMode;
            }
        }

        public CompilerThread()
        {
            isRunning = false;
            isPaused = false;
            jobsPending = 0;
            jobQueue = new Queue<Ticket>();
            resultsPending = 0;
            resultsQueue = new Queue<LiquidCompiler.Echoes.CompilerResults>();
        }

        /// <summary>
        /// Worker loop: while running and not paused, it drains the job queue one ticket at a time,
        /// then yields and polls again until Stop clears isRunning.
        /// </summary>
        public void CompilerThreadProc()
        {
            while (isRunning)
            {
                if (!isPaused)
                {
                    // The queue count is read outside the lock, and ClearJobs may empty the queue
                    // before the lock is taken, so it is checked again under the lock.
                    while (isRunning && !isPaused && jobQueue.Count > 0)
                    {
                        Ticket ticket;
                        lock (syncLock)
                        {
                            if (jobQueue.Count == 0)
                                break;
                            // jobsPending drops as soon as a ticket is taken, so a compile in
                            // progress is no longer counted as a pending job.
                            ticket = jobQueue.Dequeue();
                            jobsPending--;
                        }

                        string fileName = ticket.FileName;
                        bool debugMode = ticket.DebugMode;

                        // Compiles outside the lock, so SubmitJob, ClearJobs and GetResults are
                        // not held up for the length of a compile.
                        LiquidCompiler.Echoes.CompilerResults results = LiquidCompiler.Program.Compile(fileName, debugMode);

                        lock (syncLock)
                        {
                            resultsQueue.Enqueue(results);
                        }
                    }
                }
                // Sleep(0) gives up the rest of the time slice; the loop keeps polling even when
                // paused or idle.
                Thread.Sleep(0);
            }
            
            // Runs once the loop ends after Stop, discarding any queued jobs and any results not
            // yet taken.
            lock (syncLock)
            {
                jobsPending = 0;
                jobQueue.Clear();

                resultsPending = 0;
                resultsQueue.Clear();
            }
        }

        public void Start()
        {
            isRunning = true;
            isPaused = false;
            thread = new Thread(CompilerThreadProc);
            // A background thread does not keep the process alive on exit.
            thread.IsBackground = true;
            thread.Priority = ThreadPriority.Normal;
            thread.Start();
        }

        public bool AreJobsPending()
        {
            // Read without the lock, so it is a snapshot that the worker may change right after.
            return jobsPending != 0;
        }

        public bool AreResultsPending()
        {
            return resultsPending != 0;
        }

        public void ClearJobs()
        {
            lock (syncLock)
            {
                // Discarded jobs will never produce results, so they are removed from the results
                // count too. Example: submit 3 (both counts 3), the worker takes one (jobs 2),
                // then ClearJobs leaves results at 3 - 2 = 1 for the compile still running.
                resultsPending -= jobsPending;

                jobsPending = 0;
                jobQueue.Clear();
            }
        }

        public void Pause()
        {
            isPaused = true;
        }

        public void Resume()
        {
            isPaused = false;
        }

        public void SubmitJob(string fileName, bool debugMode = false)
        {
            Ticket ticket = new Ticket(fileName, debugMode);

            lock (syncLock)
            {
                jobQueue.Enqueue(ticket);
                jobsPending++;
                // Both counters rise together; each job later lowers jobsPending when taken by the
                // worker and resultsPending when its result is fetched.
                resultsPending++;
            }
        }

        public LiquidCompiler.Echoes.CompilerResults GetResults()
        {
            // Returns null when no result is ready; the count is checked first without the lock
            // and again inside it.
            if (resultsQueue.Count > 0)
            {
                lock (syncLock)
                {
                    // The worker's shutdown may clear the queue before the lock is taken.
                    if (resultsQueue.Count == 0)
                        return null;
                    LiquidCompiler.Echoes.CompilerResults results = resultsQueue.Dequeue();
                    resultsPending--;
                    return results;
                }
            }
            return null;
        }

        public void Stop()
        {
            // Does not wait for the worker: a compile already running completes, and then the
            // worker clears both queues and exits. Calling Start again creates a new thread.
            isRunning = false;
            thread = null;
        }
    }
}
