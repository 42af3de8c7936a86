/*
 * Data access for the job table. Reads use SelectJob and Read, which rebuild a Job from the first
 * seven columns by position. The writes either set whole rows, stamp receive and submit details,
 * or store the instruction and output XML in columns of the job's own row. AreUpstreamJobsDone
 * combines the stored design's success connectors with the run's job rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DO.Workflows;

namespace DAL.Workflows
{
    /// <summary>
    /// The job queue: each job of a run, with when and by whom it was received and submitted,
    /// and its instruction and output in their XML forms.
    /// </summary>
    public class JobDALC
    {
        /// <summary>
        /// The column order must match the ordinals in Read. The trailing space lets WHERE clauses
        /// be appended.
        /// </summary>
        private const string SelectJob = "SELECT job_id, run_id, component_id, is_first_job, receive_time, submit_time, is_disabled FROM job ";

        private static Job Read(IDataRecord r)
        {
            return new Job
            {
                JobID = r.GetGuid(0),
                RunID = r.GetGuid(1),
                ComponentID = r.GetGuid(2),
                IsFirstJob = r.GetBoolean(3),
                ReceiveTime = Database.Time(r, "receive_time"),
                SubmitTime = Database.Time(r, "submit_time"),
                IsDisabled = r.GetBoolean(6)
            };
        }

        public static void AddJob(Job job)
        {
            // The XML columns are left unset here. SaveJobInstruction and SaveJobOutput fill them
            // later with UPDATEs, which change nothing unless this row already exists.
            Database.Execute("INSERT INTO job (job_id, run_id, component_id, is_first_job, receive_time, submit_time, is_disabled) "
                + "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)",
                job.JobID, job.RunID, job.ComponentID, job.IsFirstJob, job.ReceiveTime, job.SubmitTime, job.IsDisabled);
        }

        public static void SaveJob(Job job)
        {
            // The row is matched on job_id, and an unknown ID updates no rows without error. The
            // receive and submit machine and user columns are not touched.
            Database.Execute("UPDATE job SET run_id = @p1, component_id = @p2, is_first_job = @p3, receive_time = @p4, submit_time = @p5, "
                + "is_disabled = @p6 WHERE job_id = @p0",
                job.JobID, job.RunID, job.ComponentID, job.IsFirstJob, job.ReceiveTime, job.SubmitTime, job.IsDisabled);
        }

        public static Job GetJob(Guid jobID)
        {
            return Database.QueryOne(SelectJob + "WHERE job_id = @p0", Read, jobID);
        }

        public static Job GetJobByComponent(Guid componentID, Guid runID)
        {
            // If several jobs of the run share the component, the first row returned wins.
            return Database.QueryOne(SelectJob + "WHERE component_id = @p0 AND run_id = @p1", Read, componentID, runID);
        }

        /// <summary>
        /// The enabled jobs not received yet.
        /// </summary>
        public static List<Job> GetAllQueuedJobs()
        {
            return Database.Query(SelectJob + "WHERE NOT is_disabled AND receive_time IS NULL", Read);
        }

        /// <summary>
        /// True when every job of the job's run whose component has a success connector to the
        /// job's component has been submitted.
        /// </summary>
        public static bool AreUpstreamJobsDone(Job job)
        {
            WorkflowDesign wfDesign = WorkflowDesignDALC.GetWorkflowByComponent(job.ComponentID);
            // A job whose design is gone has no upstream jobs; CheckOutJobs then finds no
            // component for it and leaves it queued.
            if (wfDesign == null)
                return true;
            // With the connectors A→[C] and B→[C, D], a job of C gets the upstream IDs {A, B}.
            Guid[] upstreamIDs = wfDesign.SuccessConnectors.Where(c => c.Value.Contains(job.ComponentID)).Select(c => c.Key).ToArray();
            // The Guid array is passed as a PostgreSQL array for ANY. The job counts as ready when
            // no job of the same run for those components lacks a submit time, so an empty
            // upstream list, or upstream components with no job row, also give true.
            return Database.Query("SELECT 1 FROM job WHERE run_id = @p0 AND component_id = ANY(@p1) AND submit_time IS NULL",
                r => true, job.RunID, upstreamIDs).Count == 0;
        }

        /// <summary>
        /// Passing a null time clears receive_time, which puts an enabled job back into
        /// GetAllQueuedJobs.
        /// </summary>
        public static void ReceiveJob(Guid jobID, DateTime? receiveTime, string machineName, string userName)
        {
            Database.Execute("UPDATE job SET receive_time = @p1, receive_machine = @p2, receive_user = @p3 WHERE job_id = @p0",
                jobID, receiveTime, machineName, userName);
        }

        public static void SubmitJob(Guid jobID, DateTime? submitTime, string machineName, string userName)
        {
            Database.Execute("UPDATE job SET submit_time = @p1, submit_machine = @p2, submit_user = @p3 WHERE job_id = @p0",
                jobID, submitTime, machineName, userName);
        }

        public static void DisableJob(Guid jobID)
        {
            // A disabled job no longer appears in GetAllQueuedJobs.
            Database.Execute("UPDATE job SET is_disabled = true WHERE job_id = @p0", jobID);
        }

        public static void SaveJobInstruction(InstructionBase instruction)
        {
            // The row is found by instruction.JobID, so the instruction must carry its job's ID
            // first.
            Database.Execute("UPDATE job SET instruction_xml = @p1 WHERE job_id = @p0", instruction.JobID, instruction.ToXml().ToString());
        }

        public static string GetJobInstructionByJob(Guid jobID)
        {
            // null both when no job has this ID and when its instruction was never saved.
            return Database.QueryOne("SELECT instruction_xml FROM job WHERE job_id = @p0", r => r["instruction_xml"] as string, jobID);
        }

        public static void SaveJobOutput(ResultBase output)
        {
            Database.Execute("UPDATE job SET output_xml = @p1 WHERE job_id = @p0", output.JobID, output.ToXml().ToString());
        }

        public static string GetJobOutputByJob(Guid jobID)
        {
            return Database.QueryOne("SELECT output_xml FROM job WHERE job_id = @p0", r => r["output_xml"] as string, jobID);
        }
    }
}
