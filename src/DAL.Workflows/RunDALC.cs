/*
 * Data access for the run table. Each query selects run_id, workflow_id and receive_time in that
 * order for Read, which turns a NULL receive time into null. GetRunByJob finds a run through a
 * join to the job table and gives null for an unknown job.
 */
using System;
using System.Collections.Generic;
using System.Data;
using DO.Workflows;

namespace DAL.Workflows
{
    public class RunDALC
    {
        private static Run Read(IDataRecord r)
        {
            return new Run { RunID = r.GetGuid(0), WorkflowID = r.GetGuid(1), ReceiveTime = Database.Time(r, "receive_time") };
        }

        public static void AddRun(Run run)
        {
            // ReceiveTime may be null here, as it is for the run that Program adds.
            Database.Execute("INSERT INTO run (run_id, workflow_id, receive_time) VALUES (@p0, @p1, @p2)", run.RunID, run.WorkflowID, run.ReceiveTime);
        }

        public static void SaveRun(Run run)
        {
            Database.Execute("UPDATE run SET workflow_id = @p1, receive_time = @p2 WHERE run_id = @p0", run.RunID, run.WorkflowID, run.ReceiveTime);
        }

        public static List<Run> GetWorkflowRuns(Guid workflowID)
        {
            return Database.Query("SELECT run_id, workflow_id, receive_time FROM run WHERE workflow_id = @p0", Read, workflowID);
        }

        public static Run GetRunByJob(Guid jobID)
        {
            return Database.QueryOne("SELECT r.run_id, r.workflow_id, r.receive_time FROM run r JOIN job j ON j.run_id = r.run_id WHERE j.job_id = @p0", Read, jobID);
        }
    }
}
