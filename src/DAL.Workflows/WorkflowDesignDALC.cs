/*
 * Keeps each design as its XML text in workflow_design, next to ID and name columns used for
 * lookups and deletes. Every read parses design_xml again through WorkflowDesign.Parse, and
 * lookups by run or component go through joins to the run and component tables. SaveWorkflow is an
 * upsert keyed on the workflow ID.
 */
using System;
using System.Collections.Generic;
using System.Data;
using DO.Workflows;

namespace DAL.Workflows
{
    /// <summary>
    /// Workflow designs, each stored in its XML form.
    /// </summary>
    public class WorkflowDesignDALC
    {
        /// <summary>
        /// Only design_xml is selected, which Read takes as column 0. The alias d lets the joins
        /// below refer to the design's columns.
        /// </summary>
        private const string SelectDesign = "SELECT d.design_xml FROM workflow_design d ";

        private static WorkflowDesign Read(IDataRecord record)
        {
            // Parse maps each component element to a type through ComponentsRegister, so an
            // element naming a component type that is not loaded makes it throw.
            return WorkflowDesign.Parse(record.GetString(0));
        }

        public static WorkflowDesign GetWorkflow(Guid workflowID)
        {
            return Database.QueryOne(SelectDesign + "WHERE d.workflow_id = @p0", Read, workflowID);
        }

        public static WorkflowDesign GetWorkflowByName(string workflowName)
        {
            // If several rows share the name, the first one returned is used.
            return Database.QueryOne(SelectDesign + "WHERE d.workflow_name = @p0", Read, workflowName);
        }

        public static WorkflowDesign GetWorkflowByRun(Guid runID)
        {
            return Database.QueryOne(SelectDesign + "JOIN run r ON r.workflow_id = d.workflow_id WHERE r.run_id = @p0", Read, runID);
        }

        public static WorkflowDesign GetWorkflowByComponent(Guid componentID)
        {
            // This needs a component-table row for the ID; SaveWorkflow writes no such rows.
            return Database.QueryOne(SelectDesign + "JOIN component c ON c.workflow_id = d.workflow_id WHERE c.component_id = @p0", Read, componentID);
        }

        public static List<WorkflowDesign> GetAllWorkflows()
        {
            return Database.Query(SelectDesign + "ORDER BY d.workflow_name", Read);
        }

        public static List<string> ListWorkflowNames()
        {
            return Database.Query("SELECT workflow_name FROM workflow_design ORDER BY workflow_name", r => r.GetString(0));
        }

        /// <summary>
        /// Inserts the design, or updates the stored design with its ID.
        /// </summary>
        public static void SaveWorkflow(WorkflowDesign wfDesign)
        {
            // Saving twice with the same WorkflowID replaces the stored name and XML. A different
            // ID adds a new row even if the name already exists.
            Database.Execute("INSERT INTO workflow_design (workflow_id, workflow_name, design_xml) VALUES (@p0, @p1, @p2) "
                + "ON CONFLICT (workflow_id) DO UPDATE SET workflow_name = EXCLUDED.workflow_name, design_xml = EXCLUDED.design_xml",
                wfDesign.WorkflowID, wfDesign.WorkflowName, wfDesign.ToXml());
        }

        public static void PublishWorkflow(string xml)
        {
            // The XML is parsed and written out again by ToXml, so what is stored is the design's
            // ToXml form, not the text that was passed in.
            SaveWorkflow(WorkflowDesign.Parse(xml));
        }

        /// <summary>
        /// Deletes the design with its component and trigger rows (ON DELETE CASCADE).
        /// </summary>
        public static void DeleteWorkflow(Guid workflowID)
        {
            Database.Execute("DELETE FROM workflow_design WHERE workflow_id = @p0", workflowID);
        }

        public static void DeleteWorkflowByName(string workflowName)
        {
            // This deletes every design row that has this name.
            Database.Execute("DELETE FROM workflow_design WHERE workflow_name = @p0", workflowName);
        }
    }
}
