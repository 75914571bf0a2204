/*
 * Declares the contract and data types through which a job framework starts a cancel workflow and
 * hears how it goes. A caller passes a Job to ExecuteJob and gets CancelJobEventArgs through
 * JobStatusChanged, whose Status holds an ExecutionStatus and a description. The resource classes
 * hold message texts and format strings, and TextLoggerKey is the key under which the logger is
 * registered in DIContainer.
 */
using System;

namespace Zensaro.WorkflowFramework
{
    /// <summary>
    /// The job framework's contract for a workflow that cancels a job.
    /// </summary>
    public interface IJobCancelWorkflow
    {
        event CancelJobStatusChangedHandler JobStatusChanged;

        void ExecuteJob(Job job);
    }

    public delegate void CancelJobStatusChangedHandler(object sender, CancelJobEventArgs e);

    public class CancelJobEventArgs : EventArgs
    {
        public int AppID { get; set; }
        public int JobID { get; set; }
        public int WorkflowID { get; set; }
        public JobStatus Status { get; set; }
        public string JobParams { get; set; }
    }

    public class Job
    {
        public int ID { get; set; }
        public int AppID { get; set; }
        public int WorkflowID { get; set; }
        public string ExecutableName { get; set; }
        public ExecutionStatus Status { get; set; }
        /// <summary>
        /// The path of the .job file.
        /// </summary>
        public string JobParams { get; set; }
        public string Description { get; set; }
    }

    public class JobStatus
    {
        public ExecutionStatus StatusValue { get; set; }
        public string StatusDescription { get; set; }
    }

    public enum ExecutionStatus
    {
        InProcess,
        Started,
        Completed,
        Failed
    }

    public static class ExecuteCancelWorkflowResource
    {
        public const string InprocessDescription = "Cancel job in process";
        public const string JobExist = "This workflow is already executing a job";
        /// <summary>
        /// Takes nine values: two texts in {0} and {1}, then the seven Job properties in the order
        /// Job declares them.
        /// </summary>
        public const string JobExistException = "{0}: {1} (ID {2}, AppID {3}, WorkflowID {4}, ExecutableName {5}, Status {6}, JobParams {7}, Description {8})";
        /// <summary>
        /// {0} takes the .job path; the tests look for this exact text in the log.
        /// </summary>
        public const string LoseScriptSource = "Job order file {0} does not exist";
    }

    public static class IxmelorResource
    {
        public const string TextLoggerKey = "TextLogger";
        public const string LogFormat = "{0}: {1} (source: {2}) {3}";
        public const string LogFormat2 = "{0}: {1}";
    }
}
