using System;
using System.Threading;

using Zensaro.Core.Common;
using Zensaro.WorkflowFramework;

// Stands in for the job framework's runner: runs one cancel job on the .job file named on the command line.
DIContainer.Register(IxmelorResource.TextLoggerKey, new TextLogger(Console.Out));

var finished = new ManualResetEventSlim();
var workflow = new ExecuteCancelWorkflow();
workflow.JobStatusChanged += (sender, e) =>
{
    Console.WriteLine("Job {0}: {1}", e.JobID, e.Status.StatusValue);
    // Started comes first; only the status after it releases the wait, so the process outlives the
    // job.
    if (e.Status.StatusValue != ExecutionStatus.Started)
    {
        finished.Set();
    }
};
workflow.ExecuteJob(new Job { ID = 1, JobParams = args[0] });
finished.Wait();
