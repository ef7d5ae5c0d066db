/*
 * Runs a list of steps one after another on a background thread and reports progress, the running
 * step's action text and the first failure to a polling caller. Add all steps first, then call
 * Start. Start resets each step's elapsed time and sums their estimates. Handler then calls
 * Execute, which stops at the first step that returns false. When Handler finishes, the thread
 * field is cleared and IsActive turns false.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Bratazo.Tools
{
    class SequenceItem
    {
        /// <summary>
        /// Zero until the step finishes; the steps set it to EstimatedTime(), and GetProgress sums
        /// it.
        /// </summary>
        protected int time;
        public string action = "t.b.d";
        public string error = "error";
        
        public virtual bool Execute()
        {
            return false;
        }
        
        public virtual int EstimatedTime()
        {
            return 1;
        }
        
        public virtual int ElapsedTime()
        {
            return time;  
        }
        
        public virtual void ResetTime()
        {
            time = 0;
        }
    }



    class Sequence
    {
        private List<SequenceItem> items = new List<SequenceItem>();
        private Thread thread;
        private int totalTime;
        private int estimatedTime;
        private string currentAction = "";
        private string currentError;

        public void Add(SequenceItem item)
        {
            items.Add(item);
        }

        public void Execute()
        {
            currentError = null;
            currentAction = "";
            foreach (SequenceItem item in items)
            {
                currentAction = item.action;
                // The first false result records that step's error text and throws, so later steps
                // never run; Handler swallows the exception.
                if (!item.Execute())
                {
                    currentError = item.error;
                    throw new System.Exception("CSequence - failed to execute sequence");
                }
            }
        }

        public void Start()
        {
            // A second Start while a run is active is ignored.
            if (thread != null)
            {
                return;
            }

            estimatedTime = 0;
            foreach (SequenceItem item in items)
            {
                item.ResetTime();
                estimatedTime += item.EstimatedTime();
            }
            totalTime = 0;
            this.thread = new Thread(Handler);
            this.thread.Start();
        }

        public double GetProgress()
        {
            int total = 0;

            foreach (SequenceItem item in items)
            {
                total += item.ElapsedTime();
            }
            // With six steps estimated at 1 each and three of them finished, this gives 100 * 3 /
            // 6 = 50.
            return (100.0 * total) / estimatedTime;
        }

        public bool IsActive()
        {
            if (thread != null)
            {
                return true;
            }
            return false;
        }

        public string GetCurrentAction()
        {
            return currentAction;
        }

        /// <summary>
        /// Returns false while no step has failed; otherwise copies the failing step's error text
        /// into error.
        /// </summary>
        public bool GetCurrentError(ref string error)
        {
            if (currentError == null)
            {
                return false;
            }
            error = currentError;
            return true;
        }

        private void Handler()
        {
            try
            {
                Execute();
            }
            catch
            {
            }
            // Cleared only after Execute has recorded any error, so a caller that sees IsActive
            // false can then read the final error.
            thread = null;
        }
    }
}
