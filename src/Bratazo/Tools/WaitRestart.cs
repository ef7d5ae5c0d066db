/*
 * Blocks the sequence thread for the context's WaitTime in milliseconds, then marks the step
 * finished and returns true.
 */
using System.Threading;

namespace Bratazo.Tools
{
    interface IWaitRestartContext
    {
        int WaitTime
        { get; }
    };


    class WaitRestart : SequenceItem
    {
        IWaitRestartContext context;

        public WaitRestart(IWaitRestartContext context)
        {
            action = "wait for restart ...";
            error = "wait for restart failed";
            this.context = context;
        }

        public override bool Execute()
        {
            // Thread.Sleep rejects negative values other than -1, and -1 waits forever.
            Thread.Sleep(context.WaitTime);
            time = EstimatedTime();
            return true;
        }
    }
}
