/*
 * Runs a cancel job in the background by reading a job order file named in the job's JobParams,
 * checking it, grouping its parameters by error strategy and running each group through the file
 * handler. ExecuteJob takes the job, raises a Started status event and starts a worker thread. The
 * worker raises the final Completed or Failed event. The Abort group runs first and is rolled back
 * if it fails, while failures in the other groups are only logged. The list of processed
 * parameters is shared state that each group resets before it runs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Threading;

using Zensaro.Core.Common;
using Utilities;

namespace Zensaro.WorkflowFramework
{
    public class ExecuteCancelWorkflow : IJobCancelWorkflow
    {
        #region private members
        /// <summary>
        /// Set once by ExecuteJob and never cleared, so a non-null value makes any later ExecuteJob
        /// call on this instance throw.
        /// </summary>
        private Job m_job;
        private JobStatus m_jobStatus;
        /// <summary>
        /// Preset to Failed at the start of each run and raised to Completed only after parameter
        /// processing returns without throwing.
        /// </summary>
        private ExecutionStatus m_completionStatus;
        private ILogger m_Logger;
        #endregion

        private JobOrderFileHandler m_fileHandler = new JobOrderFileHandler();
        #region Properties

        /// <summary>
        /// Parameters processed so far in the group now running. BeginCleanupTransaction resets it
        /// per group, so a rollback can only undo the latest group.
        /// </summary>
        private List<Parameter> _paramCollection;
        /// <summary>
        /// Filled by GroupParametersByErrorStrategy with one parameter list per error strategy
        /// found in the job order.
        /// </summary>
        private Dictionary<ErrorStrategy, List<Parameter>> _dictionaryCleanupFiles;

        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="ExecuteCancelWorkflow"/> class.
        /// </summary>
        public ExecuteCancelWorkflow()
        {
            m_job = null;
            m_jobStatus = new JobStatus { StatusValue = ExecutionStatus.InProcess, StatusDescription = ExecuteCancelWorkflowResource.InprocessDescription };
            m_Logger = DIContainer.Resolve<ILogger>(IxmelorResource.TextLoggerKey);
        }
        #endregion

        #region IJobCancelWorkflow Members
        public event CancelJobStatusChangedHandler JobStatusChanged;

        public void ExecuteJob(Job job)
        {
            string msg;
            if (m_job != null)
            {
                msg = string.Format(ExecuteCancelWorkflowResource.JobExistException, MethodInfo.GetCurrentMethod().Name, ExecuteCancelWorkflowResource.JobExist, m_job.ID, m_job.AppID, m_job.WorkflowID, m_job.ExecutableName, m_job.Status, m_job.JobParams, m_job.Description);
                throw new Exception(msg);
            }

            m_job = job;

            // Preset so that any exception on the worker thread leaves the job reported as Failed.
            m_completionStatus = ExecutionStatus.Failed;

            m_jobStatus.StatusValue = ExecutionStatus.Started;
            CancelJobEventArgs e = new CancelJobEventArgs { AppID = m_job.AppID, JobID = m_job.ID, WorkflowID = m_job.WorkflowID, Status = m_jobStatus, JobParams = m_job.JobParams};
            // Raised on the caller's thread before the worker starts, so subscribers see Started
            // before the final status.
            if (JobStatusChanged != null)
            {
                JobStatusChanged(this, e);
            }


            Thread pHandlerThread;
            

            pHandlerThread = new Thread(analysisWorker_DoWork);
            // A background thread does not keep the process alive; ExecuteJob returns at once and
            // the final event comes from this thread.
            pHandlerThread.IsBackground = true;
            pHandlerThread.Start();
        }
        #endregion

        private void analysisWorker_DoWork()
        {
            UtilitiesHelper.SetCurrentCulture();
            string pFilePath = m_job.JobParams;

            try
            {
                if (File.Exists(pFilePath))
                {
                    JobOrderReader reader = new JobOrderReader();
                    JobOrder jobOrder = reader.ReadJobOrder(pFilePath);
                    string message = string.Empty;

                    // Verification runs before grouping, and either failure rethrows its message
                    // so the catch below records the job as Failed.
                    if (!m_fileHandler.VerifyJobOrderParameters(jobOrder, ref message))
                    {
                        throw new Exception(message);
                    }

                    _dictionaryCleanupFiles = new Dictionary<ErrorStrategy, List<Parameter>>();

                    if (!m_fileHandler.GroupParametersByErrorStrategy(jobOrder, ref message, ref _dictionaryCleanupFiles))
                    {
                        throw new Exception(message);
                    }
                    else
                    {
                        // Non-Abort parameter failures are only logged inside this call, so the
                        // job can still finish as Completed with some parameters not done.
                        ProcessParameterRecords();
                        m_completionStatus = ExecutionStatus.Completed;
                    }
                }
                else
                {
                    throw new Exception(string.Format(ExecuteCancelWorkflowResource.LoseScriptSource, pFilePath));
                }
            }
            catch (Exception e)
            {
                // Full details go to the Error category here, and the bare message goes to the
                // Execution category through LogMessage.
                var msg = string.Format(IxmelorResource.LogFormat, MethodInfo.GetCurrentMethod().Name, e.Message,
                                        e.Source, e.StackTrace);
                m_Logger.Write(msg, Category.Error, Severity.Error);
                LogMessage(e.Message);
            }

            // Reached on both success and failure, so subscribers always get exactly one final
            // status after Started.
            m_jobStatus.StatusValue = m_completionStatus;
            CancelJobEventArgs args = new CancelJobEventArgs
                         {
                             AppID = m_job.AppID,
                             JobID = m_job.ID,
                             WorkflowID = m_job.WorkflowID,
                             Status = m_jobStatus,
                             JobParams = m_job.JobParams
                         };
            if (JobStatusChanged != null)
            {
                JobStatusChanged(this, args);
            }
        }

        /// <summary>
        /// Process Job Order parameter collection.
        /// If any exception occurs perform roll back for all the transaction occured till then.
        /// </summary>
        private bool ProcessParameterRecords()
        {
            string message = string.Empty;
            
            //Execute parameters with 'ErrorStrategy.Abort'
            if (_dictionaryCleanupFiles.ContainsKey(ErrorStrategy.Abort))
            {
                // The Abort group runs before the others, whatever order the dictionary keys are
                // in. For example, with Abort [A, B, C] and Continue [D], if B fails then A is
                // undone, the exception ends the run as Failed and D never runs.
                if(!ExecuteCleanupAnalysisData(_dictionaryCleanupFiles[ErrorStrategy.Abort], ref message))
                {
                    //abort strategy execution encountered problem. 
                    //undo previously processed parameters with 'ErrorStrategy.Abort'
                    RollbackCleanupFiles();
                    throw new Exception(message);
                }
            }

            //Below loop will iterate in case there is at least one item not marked with 'ErrorStrategy.Abort'
            foreach (var key in _dictionaryCleanupFiles.Keys)
            {
                // Each remaining group runs on its own. A failure is logged and the loop moves on
                // to the next group, with no rollback.
                if(key != ErrorStrategy.Abort)
                {
                    //Execute parameters with other error strategies
                    if (!ExecuteCleanupAnalysisData(_dictionaryCleanupFiles[key], ref message))
                    {
                        //log failed attempt.
                        LogMessage(message);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Execute each parameter of .job file (for specific ErrorStrategy)
        /// </summary>
        /// <param name="paramCollection"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        private bool ExecuteCleanupAnalysisData(List<Parameter> paramCollection, ref string message)
        {
            // Clears what the previous group recorded, so the list describes only this group.
            BeginCleanupTransaction();
            foreach (var parameter in paramCollection)
            {
                if (!m_fileHandler.ExecuteParameter(parameter, ref message))
                {
                    // Only a failing Abort parameter stops the loop, before it is added, so
                    // rollback never undoes it. A failing parameter with another strategy is still
                    // recorded and the loop continues.
                    if (parameter.Strategy == ErrorStrategy.Abort)
                    {
                        return false;
                    }
                }
                _paramCollection.Add(parameter);
            }
            return true;
        }

        /// <summary>
        /// Clear previous transactions if any.
        /// </summary>
        private void BeginCleanupTransaction()
        {
            if (_paramCollection == null)
            {
                _paramCollection = new List<Parameter>();
            }
            else
            {
                _paramCollection.Clear();
            }
        }

        private void RollbackCleanupFiles()
        {
            string message = string.Empty;
            if (_paramCollection != null)
            {
                foreach (var parameter in _paramCollection)
                {
                    // Undoes the parameters in the order they ran. An undo failure is logged and
                    // does not stop the rest.
                    if (!m_fileHandler.UndoExecuteParameter(parameter, ref message))
                    {
                        LogMessage(message);
                    }
                }
            }
        }

        /// <summary>
        /// Log message with log category as 'Execution' 
        /// </summary>
        /// <param name="message"></param>
        private void LogMessage(string message)
        {
            // GetCurrentMethod here names LogMessage itself, not its caller.
            var logMessage = string.Format(IxmelorResource.LogFormat2, MethodInfo.GetCurrentMethod().Name,message);
            m_Logger.Write(logMessage, Category.Execution, Severity.Error);
        }
    }
}
