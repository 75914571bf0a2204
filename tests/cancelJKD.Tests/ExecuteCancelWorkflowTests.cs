/*
 * Runs ExecuteCancelWorkflow end to end in a new temporary folder and checks the statuses it
 * raises, the files it moves and the log it writes. Order writes a .job file from triples of
 * strings, and Run registers a TextLogger writing into m_log, starts one job and waits for a
 * status other than Started. xUnit builds a new instance for each test, so the folder, log and
 * status list start empty, and Dispose deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

using Zensaro.Core.Common;
using Zensaro.WorkflowFramework;

public class ExecuteCancelWorkflowTests : IDisposable
{
    private readonly string m_dir = Directory.CreateTempSubdirectory().FullName;
    private readonly StringWriter m_log = new StringWriter();
    private readonly List<ExecutionStatus> m_statuses = new List<ExecutionStatus>();

    public void Dispose()
    {
        Directory.Delete(m_dir, true);
    }

    private string PathOf(string name)
    {
        return Path.Combine(m_dir, name);
    }

    private string Order(params string[] entries)
    {
        var xml = "<JobOrder>";
        // Reads the strings three at a time as source, destination and strategy, so six strings
        // make two entries; no strings give "<JobOrder></JobOrder>", an order with no entries.
        for (int i = 0; i < entries.Length; i += 3)
        {
            xml += string.Format("<Parameter Source=\"{0}\" Destination=\"{1}\" Strategy=\"{2}\" />", entries[i], entries[i + 1], entries[i + 2]);
        }
        File.WriteAllText(PathOf("order.job"), xml + "</JobOrder>");
        return PathOf("order.job");
    }

    private ExecuteCancelWorkflow Run(string jobParams)
    {
        // Registering again replaces the key in the static container, so each run logs into this
        // test's writer.
        DIContainer.Register(IxmelorResource.TextLoggerKey, new TextLogger(m_log));
        var finished = new ManualResetEventSlim();
        var workflow = new ExecuteCancelWorkflow();
        workflow.JobStatusChanged += (sender, e) =>
        {
            m_statuses.Add(e.Status.StatusValue);
            // Started is the only status treated as not final; the 10000 ms wait fails the test
            // instead of hanging if no final status comes.
            if (e.Status.StatusValue != ExecutionStatus.Started)
            {
                finished.Set();
            }
        };
        workflow.ExecuteJob(new Job { ID = 7, JobParams = jobParams });
        Assert.True(finished.Wait(10000));
        return workflow;
    }

    [Fact]
    public void MovesEachEntryAndAContinueFailureStopsNoOther()
    {
        File.WriteAllText(PathOf("raw.dat"), "raw");
        Directory.CreateDirectory(PathOf("tmp"));
        File.WriteAllText(PathOf("run.log"), "log");

        // missing.dat does not exist, so the second entry fails; being Continue, the test expects
        // the job to complete and the later folder and file moves to happen.
        Run(Order(PathOf("raw.dat"), PathOf("out/raw.dat"), "Abort",
                  PathOf("missing.dat"), PathOf("out/missing.dat"), "Continue",
                  PathOf("tmp"), PathOf("out/tmp"), "Continue",
                  PathOf("run.log"), PathOf("out/run.log"), "Continue"));

        Assert.Equal(new[] { ExecutionStatus.Started, ExecutionStatus.Completed }, m_statuses);
        Assert.Equal("raw", File.ReadAllText(PathOf("out/raw.dat")));
        Assert.True(Directory.Exists(PathOf("out/tmp")));
        Assert.Equal("log", File.ReadAllText(PathOf("out/run.log")));
        Assert.False(File.Exists(PathOf("raw.dat")));
    }

    [Fact]
    public void AnAbortFailureRollsBackAndStopsTheRest()
    {
        File.WriteAllText(PathOf("raw.dat"), "raw");
        File.WriteAllText(PathOf("keep.dat"), "keep");

        // gone.dat does not exist, so the second entry, an Abort one, fails: the test expects
        // Failed, raw.dat moved back, keep.dat left in place and the failing path logged.
        Run(Order(PathOf("raw.dat"), PathOf("out/raw.dat"), "Abort",
                  PathOf("gone.dat"), PathOf("out/gone.dat"), "Abort",
                  PathOf("keep.dat"), PathOf("out/keep.dat"), "Continue"));

        Assert.Equal(new[] { ExecutionStatus.Started, ExecutionStatus.Failed }, m_statuses);
        Assert.Equal("raw", File.ReadAllText(PathOf("raw.dat")));
        Assert.False(File.Exists(PathOf("out/raw.dat")));
        Assert.True(File.Exists(PathOf("keep.dat")));
        Assert.Contains(PathOf("gone.dat"), m_log.ToString());
    }

    [Fact]
    public void ErrorPathsAreLoggedAndEndFailed()
    {
        // Three runs share m_statuses and m_log, so the last assert expects three Started and
        // Failed pairs in order.
        Run(PathOf("nothere.job"));
        Assert.Contains(string.Format(ExecuteCancelWorkflowResource.LoseScriptSource, PathOf("nothere.job")), m_log.ToString());

        File.WriteAllText(PathOf("raw.dat"), "raw");
        Run(Order(PathOf("raw.dat"), PathOf("out/raw.dat"), "Abort", "", PathOf("out/b"), "Abort"));
        Assert.Contains("Parameter 2 has an empty Source", m_log.ToString());
        // The bad second entry must stop the job before the valid first entry is moved.
        Assert.True(File.Exists(PathOf("raw.dat")));

        Run(Order());
        Assert.Contains("no parameters", m_log.ToString());
        Assert.Equal(new[] { ExecutionStatus.Started, ExecutionStatus.Failed, ExecutionStatus.Started, ExecutionStatus.Failed, ExecutionStatus.Started, ExecutionStatus.Failed }, m_statuses);
    }

    [Fact]
    public void ASecondJobOnTheSameWorkflowThrows()
    {
        var workflow = Run(PathOf("nothere.job"));

        // The first job has already ended Failed, yet the same instance is expected to refuse a
        // second job.
        var e = Assert.Throws<Exception>(() => workflow.ExecuteJob(new Job { ID = 8 }));
        Assert.Contains(ExecuteCancelWorkflowResource.JobExist, e.Message);
    }
}
