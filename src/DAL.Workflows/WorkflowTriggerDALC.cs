/*
 * Keeps each trigger's schedule and state in workflow_trigger, keyed by the trigger's component
 * ID, with its workflow's ID beside it. Insert and Reset copy the fields of the trigger's
 * instruction, cast to WorkflowTriggerInstructionBase, into the row. Read builds a plain
 * WorkflowTriggerInstructionBase back from the row, whatever its trigger_type says.
 */
using System;
using System.Data;
using DO.Workflows;

namespace DAL.Workflows
{
    /// <summary>
    /// A trigger's schedule and state, one row per trigger component.
    /// </summary>
    public class WorkflowTriggerDALC
    {
        /// <summary>
        /// The column order must match Read, which takes component_id, activated_on and is_active
        /// by ordinal.
        /// </summary>
        private const string SelectTrigger = "SELECT component_id, trigger_type, activated_on, is_active, last_run_time, next_run_time, span, submit_time FROM workflow_trigger ";

        private static WorkflowTriggerInstructionBase Read(IDataRecord r)
        {
            return new WorkflowTriggerInstructionBase
            {
                ComponentID = r.GetGuid(0),
                TriggerType = r["trigger_type"] as string,
                ActivatedOn = r.GetDateTime(2),
                IsActive = r.GetBoolean(3),
                LastRunTime = Database.Time(r, "last_run_time"),
                NextRunTime = Database.Time(r, "next_run_time"),
                Span = (TimeSpan)r["span"],
                SubmitTime = Database.Time(r, "submit_time")
            };
        }

        public static bool TriggerExistInWorkflow(Guid componentID, Guid workflowID)
        {
            // True only when a row links this component to this workflow.
            return Database.Query("SELECT 1 FROM workflow_trigger WHERE component_id = @p0 AND workflow_id = @p1", r => true, componentID, workflowID).Count > 0;
        }

        public static void InsertWorkflowTrigger(Guid workflowID, WorkflowTrigger trigger)
        {
            // The cast throws InvalidCastException for a trigger whose instruction does not derive
            // from WorkflowTriggerInstructionBase; ManualStart's does.
            WorkflowTriggerInstructionBase i = (WorkflowTriggerInstructionBase)trigger.Instruction;
            Database.Execute("INSERT INTO workflow_trigger (component_id, workflow_id, trigger_type, activated_on, is_active, last_run_time, next_run_time, span, submit_time) "
                + "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8)",
                trigger.ComponentID, workflowID, i.TriggerType, i.ActivatedOn, i.IsActive, i.LastRunTime, i.NextRunTime, i.Span, i.SubmitTime);
        }

        /// <summary>
        /// Writes the trigger instruction's state to the trigger's row.
        /// </summary>
        public static void ResetWorkflowTrigger(WorkflowTrigger trigger)
        {
            WorkflowTriggerInstructionBase i = (WorkflowTriggerInstructionBase)trigger.Instruction;
            // The row is matched on component_id alone, and its workflow_id is left as it is.
            Database.Execute("UPDATE workflow_trigger SET trigger_type = @p1, activated_on = @p2, is_active = @p3, last_run_time = @p4, "
                + "next_run_time = @p5, span = @p6, submit_time = @p7 WHERE component_id = @p0",
                trigger.ComponentID, i.TriggerType, i.ActivatedOn, i.IsActive, i.LastRunTime, i.NextRunTime, i.Span, i.SubmitTime);
        }

        public static WorkflowTriggerInstructionBase GetWorkflowTrigger(Guid componentID)
        {
            return Database.QueryOne(SelectTrigger + "WHERE component_id = @p0", Read, componentID);
        }

        public static WorkflowTriggerInstructionBase GetWorkflowTriggerByWorkflow(Guid workflowID)
        {
            // If the workflow has several trigger rows, the first one returned is used.
            return Database.QueryOne(SelectTrigger + "WHERE workflow_id = @p0", Read, workflowID);
        }
    }
}
