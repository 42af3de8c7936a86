/*
 * Static business-layer facade over the data-access classes for workflow designs, triggers, runs,
 * jobs and stored job instructions and outputs. Most methods pass straight through to one DALC
 * call. The logic lies in a few places: saving a design (design row, then one reflector row per
 * component, then its single trigger), checking out queued jobs in a transaction, disabling a job
 * together with every downstream job of the same run, and rebuilding typed instructions and
 * outputs from stored XML via ComponentsRegister. UpdateJobInstruction copies upstream output
 * values into an instruction by member name, optionally converting them through a code snippet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DO.Workflows;
using DAL.Workflows;
using System.Transactions;
using System.Xml.Linq;
using Common.DLR;

namespace BLL.Workflows
{
    public class WorkflowManager
    {

        #region Workflow Manager

        /// <summary>
        /// Get workflow design by id
        /// </summary>
        /// <param name="workflowID"></param>
        /// <returns></returns>
        public static WorkflowDesign GetWorkflow(Guid workflowID)
        {
            return WorkflowDesignDALC.GetWorkflow(workflowID);
        }

        /// <summary>
        /// Get workflow design by name
        /// </summary>
        /// <param name="workflowName"></param>
        /// <returns></returns>
        public static WorkflowDesign GetWorkflowByName(string workflowName)
        {
            return WorkflowDesignDALC.GetWorkflowByName(workflowName);
        }

        /// <summary>
        /// Get workflow design by run id
        /// </summary>
        /// <param name="runID"></param>
        /// <returns></returns>
        public static WorkflowDesign GetWorkflowByRun(Guid runID)
        {
            return WorkflowDesignDALC.GetWorkflowByRun(runID);
        }

        /// <summary>
        /// Get all workflows
        /// </summary>
        /// <returns></returns>
        public static List<WorkflowDesign> GetAllWorkflows()
        {
            return WorkflowDesignDALC.GetAllWorkflows();
        }

        /// <summary>
        /// Create or update a workflow
        /// </summary>
        /// <param name="wfDesign"></param>
        public static void SaveWorkflow(WorkflowDesign wfDesign)
        {
            //Save workflow design first because the attached schedule jobs need to refer to workflow design
            WorkflowDesignDALC.SaveWorkflow(wfDesign);

            //Save all the workflow components
            foreach (WorkflowComponentBase component in wfDesign.Components.Values)
            {
                // Stores the component's assembly short name and unqualified type name.
                // ComponentTypeName is what GetJobInstructionByJob and GetJobOutputByJob later
                // look up in ComponentsRegister.ComponentTypes.
                ComponentReflector reflector = new ComponentReflector()
                {
                    ComponentID = component.ComponentID,
                    AssemblyFileName = component.GetType().Assembly.GetName().Name,
                    ComponentTypeName = component.GetType().Name,
                    WorkflowID = wfDesign.WorkflowID
                };

                // One reflector row per component, keyed by ComponentID. CheckOutJobs uses it to
                // map a job back to a component type name.
                ComponentDALC.InsertComponent(reflector);
            }

            //Enroll/update the trigger component to workflow trigger table
            WorkflowTrigger trigger = GetTrigger(wfDesign);
            // Null means the design has no trigger component, and nothing is enrolled. More than
            // one trigger makes GetTrigger throw before this point, after the design and
            // components have been written.
            if (trigger != null)
            {
                //If trigger already exists, update the trigger
                if (WorkflowTriggerDALC.TriggerExistInWorkflow(trigger.ComponentID, wfDesign.WorkflowID))
                {
                    //If the trigger interval does not change, the the NextTime of the existing trigger(with same TriggerID) 
                    //will not get changed. Then the engine can still run as normal.
                    //however, some other properties of the trigger maybe changed.
                    //resetting the nexttime will ensure that clock is started from the latest triggering setting.

                    ((WorkflowTriggerInstructionBase)trigger.Instruction).LastRunTime = null;
                    ((WorkflowTriggerInstructionBase)trigger.Instruction).NextRunTime = null;
                    ((WorkflowTriggerInstructionBase)trigger.Instruction).ActivatedOn = DateTime.Now;
                    WorkflowTriggerDALC.ResetWorkflowTrigger(trigger);//keep id not change, only update the item
                }
                else
                {
                    // A trigger not yet recorded for this workflow is inserted under the
                    // workflow's ID.
                    WorkflowTriggerDALC.InsertWorkflowTrigger(wfDesign.WorkflowID, trigger);
                }
            }
        }

        /// <summary>
        /// Publish a workflow from xml locally
        /// </summary>
        /// <param name="xml"></param>
        public static void PublishWorkflow(string xml)
        {
            WorkflowDesignDALC.PublishWorkflow(xml);
        }

        /// <summary>
        /// list all workflow names
        /// </summary>
        /// <returns></returns>
        public static List<string> ListWorkflowNames()
        {
            return WorkflowDesignDALC.ListWorkflowNames();
        }

        /// <summary>
        /// delete a workflow design
        /// </summary>
        /// <param name="workflowName"></param>
        public static void DeleteWorkflowByName(string workflowName)
        {
            WorkflowDesignDALC.DeleteWorkflowByName(workflowName);
        }

        /// <summary>
        /// delete a workflow design
        /// </summary>
        /// <param name="workflowID"></param>
        public static void DeleteWorkflow(Guid workflowID)
        {
            WorkflowDesignDALC.DeleteWorkflow(workflowID);
        }
        #endregion

        #region Trigger Manager

        /// <summary>
        /// Get the trigger component in the workflow
        /// </summary>
        /// <param name="wfDesign"></param>
        /// <returns></returns>
        public static WorkflowTrigger GetTrigger(WorkflowDesign wfDesign)
        {
            // The loop keeps the last trigger it sees and counts all of them, so the result can be
            // checked after the loop.
            int triggerCount = 0;
            WorkflowTrigger trigger = null;
            foreach (WorkflowComponentBase component in wfDesign.Components.Values)
            {
                // IsSubclassOf is false for WorkflowTrigger itself, so only components of a
                // derived type count as triggers.
                if (component.GetType().IsSubclassOf(typeof(WorkflowTrigger)))
                {
                    trigger = (WorkflowTrigger)component;
                    triggerCount++;
                }
            }

            // With zero triggers the method returns null, with one it returns that component, and
            // with two or more it throws.
            if (triggerCount == 1)
                return trigger;
            else if (triggerCount > 1)
                throw new Exception("Workflow can only have one trigger");
            else
                return null;
        }        

        public static void ResetWorkflowTrigger(WorkflowTrigger trigger)
        {
            // Unlike SaveWorkflow, this call does not clear LastRunTime and NextRunTime or restamp
            // ActivatedOn first; the trigger is passed as given.
            WorkflowTriggerDALC.ResetWorkflowTrigger(trigger);
        }

        /// <summary>
        /// Get workflow trigger by component id
        /// Because we cannot update a sub class of componentbase because its has field to be xml serialized,
        /// we need to have WorkflowTriggerInstructionBase as a xml serializable field to store the trigger properties
        /// in database, update the composite instruction instead of the trigger
        /// instruction itself.
        /// </summary>
        /// <param name="componentID"></param>
        /// <returns></returns>
        public static WorkflowTrigger GetWorkflowTrigger(Guid componentID)
        {
            // The stored trigger state is loaded first. It is then copied onto the instruction of
            // the same component rebuilt from its workflow design, so the returned trigger carries
            // the current run times and activity flag.
            WorkflowTriggerInstructionBase triggerInstruction = WorkflowTriggerDALC.GetWorkflowTrigger(componentID);

            WorkflowDesign wfDesign = WorkflowDesignDALC.GetWorkflowByComponent(componentID);
            WorkflowComponentBase component = wfDesign.Components[componentID];

            // Only the seven state fields below are copied. All other instruction properties keep
            // the values held by the design.
            if (component.GetType().IsSubclassOf(typeof(WorkflowTrigger)))
            {
                ((WorkflowTriggerInstructionBase)component.Instruction).TriggerType = triggerInstruction.TriggerType;
                ((WorkflowTriggerInstructionBase)component.Instruction).ActivatedOn = triggerInstruction.ActivatedOn;
                ((WorkflowTriggerInstructionBase)component.Instruction).IsActive = triggerInstruction.IsActive;
                ((WorkflowTriggerInstructionBase)component.Instruction).LastRunTime = triggerInstruction.LastRunTime;
                ((WorkflowTriggerInstructionBase)component.Instruction).NextRunTime = triggerInstruction.NextRunTime;
                ((WorkflowTriggerInstructionBase)component.Instruction).Span = triggerInstruction.Span;
                ((WorkflowTriggerInstructionBase)component.Instruction).SubmitTime = triggerInstruction.SubmitTime;

                return (WorkflowTrigger)component;
            }
            else
                throw new Exception("Component is not trigger");
        }

        /// <summary>
        /// Get workflow trigger by workflow
        /// </summary>
        /// <param name="wfDesign"></param>
        /// <returns></returns>
        public static WorkflowTrigger GetWorkflowTriggerByWorkflow(WorkflowDesign wfDesign)
        {
            // The stored state is looked up by workflow ID and applied to whichever trigger
            // GetTrigger finds in the design.
            WorkflowTriggerInstructionBase triggerInstruction = WorkflowTriggerDALC.GetWorkflowTriggerByWorkflow(wfDesign.WorkflowID);

            WorkflowTrigger trigger = GetTrigger(wfDesign);  

            // Unlike GetTrigger, a design without a trigger component throws here instead of
            // returning null.
            if (trigger != null)
            {
                ((WorkflowTriggerInstructionBase)trigger.Instruction).TriggerType = triggerInstruction.TriggerType;
                ((WorkflowTriggerInstructionBase)trigger.Instruction).ActivatedOn = triggerInstruction.ActivatedOn;
                ((WorkflowTriggerInstructionBase)trigger.Instruction).IsActive = triggerInstruction.IsActive;
                ((WorkflowTriggerInstructionBase)trigger.Instruction).LastRunTime = triggerInstruction.LastRunTime;
                ((WorkflowTriggerInstructionBase)trigger.Instruction).NextRunTime = triggerInstruction.NextRunTime;
                ((WorkflowTriggerInstructionBase)trigger.Instruction).Span = triggerInstruction.Span;
                ((WorkflowTriggerInstructionBase)trigger.Instruction).SubmitTime = triggerInstruction.SubmitTime;

                return trigger;
            }
            else
                throw new Exception("Component is not trigger");
        }

        public static WorkflowComponentBase GetComponent(Guid componentID)
        {
            WorkflowDesign wfDesign = WorkflowDesignDALC.GetWorkflowByComponent(componentID);
            // Loads the whole design that contains the component and returns that component
            // instance from it.
            return wfDesign.Components[componentID];
        }
        #endregion

        #region Run Manager

        public static void AddRun(Run run)
        {
            RunDALC.AddRun(run);
        }

        public static void SaveRun(Run run)
        {
            RunDALC.SaveRun(run);
        }

        public static List<Run> GetWorkflowRuns(Guid workflowID)
        {
            return RunDALC.GetWorkflowRuns(workflowID);
        }

        public static Run GetRunByJob(Guid jobID)
        {
            return RunDALC.GetRunByJob(jobID);
        }
        #endregion

        #region Job Manager

        /// <summary>
        /// Add job to queue
        /// </summary>
        /// <param name="job"></param>
        public static void AddJob(Job job)
        {
            JobDALC.AddJob(job);
        }

        public static void SaveJob(Job job) 
        {
            JobDALC.SaveJob(job);
        }

        /// <summary>
        /// Get job by job id
        /// </summary>
        /// <param name="jobID"></param>
        /// <returns></returns>
        public static Job GetJob(Guid jobID)
        {
            return JobDALC.GetJob(jobID);
        }

        /// <summary>
        /// Receive a queued job, by using the handlable component
        /// </summary>
        /// <param name="handlableComponentNames">component names handled by this engine</param>
        /// <returns></returns>
        public static List<Job> CheckOutJobs(List<string> handlableComponentNames)
        {
            
            // The queued list is read before the transaction opens, so only the reflector lookups,
            // upstream checks and writes below run inside it.
            List<Job> jobs = JobDALC.GetAllQueuedJobs();
            List<Job> assignedJobs = new List<Job>();
            // ReceiveJob and SaveRun writes commit together at Complete. An exception before then
            // rolls them all back on dispose, and no jobs are returned.
            using (TransactionScope ts = new TransactionScope())
            {
                foreach (Job job in jobs)
                {
                    ComponentReflector component = ComponentDALC.GetComponent(job.ComponentID);

                    // A job is taken only when its upstream jobs are done and its component has a
                    // reflector row. A job failing either test is left untouched by this call.
                    if (JobDALC.AreUpstreamJobsDone(job) && component != null)
                    {
                        string componentTypeName = component.ComponentTypeName;
                        // Strips a namespace so the name compares against short names, for example
                        // "A.B.Copy" becomes "Copy". Because the test is IndexOf > 0, a name whose
                        // only dot is its first character is left unchanged.
                        if (componentTypeName.IndexOf(".") > 0)
                            componentTypeName = componentTypeName.Substring(componentTypeName.LastIndexOf(".") + 1);
                        //then match component type
                        if (handlableComponentNames.Contains(componentTypeName))
                        {
                            // The receive time is set on the returned job object as well as
                            // written, along with this engine's machine and user names.
                            job.ReceiveTime = DateTime.Now;
                            JobDALC.ReceiveJob(job.JobID, job.ReceiveTime, Environment.MachineName, Environment.UserName);

                            //update run 
                            if (job.IsFirstJob)
                            {
                                // Only a run's first job stamps the run, and only once. A run that
                                // already has a ReceiveTime keeps it.
                                Run run = RunDALC.GetRunByJob(job.JobID);
                                if (!run.ReceiveTime.HasValue)
                                {
                                    run.ReceiveTime = DateTime.Now;
                                    RunDALC.SaveRun(run);
                                }
                            }
                            assignedJobs.Add(job);
                        }
                    }                        
                }
                // Without this call the scope rolls back every receive on dispose.
                ts.Complete();
            }

            return assignedJobs;
        }

        public static void SubmitJob(Guid jobID, DateTime? submitTime)
        {
            // Records submission with this machine's and user's names, as ReceiveJob does at
            // checkout.
            JobDALC.SubmitJob(jobID, submitTime, Environment.MachineName, Environment.UserName);
        }

        /// <summary>
        /// Disable a job, return all disabled jobs id list, can be used to clear scheduler's in memory queue
        /// </summary>
        /// <param name="jobID"></param>
        /// <returns></returns>
        public static List<Guid> DisableJob(Guid jobID)
        {
            // Collects each disabled job ID, starting with the requested one. The Contains check
            // below uses it to avoid disabling the same job twice.
            List<Guid> updatedJobs = new List<Guid>();

            JobDALC.DisableJob(jobID);
            updatedJobs.Add(jobID);
            //get component id.
            Job disabledJob = JobDALC.GetJob(jobID);
            //get all related component id
            WorkflowDesign wfDesign = WorkflowDesignDALC.GetWorkflowByComponent(disabledJob.ComponentID);
            // Downstream components are found by following success connectors from the disabled
            // job's component. Each one is then mapped to its job in the same run.
            List<Guid> relatedComponentIDs = GetDependentComponentIDs(wfDesign, disabledJob.ComponentID);

            foreach (Guid ID in relatedComponentIDs)
            {
                //get job id by the component id and the run id
                Job relatedJob = JobDALC.GetJobByComponent(ID, disabledJob.RunID);
                if (!updatedJobs.Contains(relatedJob.JobID))
                {
                    //disable jobs by relatedJobIDs.
                    JobDALC.DisableJob(relatedJob.JobID);
                    updatedJobs.Add(relatedJob.JobID);
                }
            }

            return updatedJobs;
        }

        /// <summary>
        /// Get all dependent component id
        /// </summary>
        /// <param name="wfDesign"></param>
        /// <param name="componentID"></param>
        /// <returns></returns>
        private static List<Guid> GetDependentComponentIDs(WorkflowDesign wfDesign, Guid componentID)
        {
            // Depth-first walk over SuccessConnectors, which maps a component ID to the IDs it
            // leads to. Example: with A→[B,C] and B→[C,D], a call for A adds B, then recurses into
            // B. That call returns [C,D], which is merged in. C is then found already present, so
            // the result is [B,C,D]. The starting component itself is not included.
            List<Guid> dependentComponentIDs = new List<Guid>();

            // A null connector map, or a component with no outgoing connectors, yields an empty
            // list, which ends the recursion.
            if (wfDesign.SuccessConnectors != null && wfDesign.SuccessConnectors.ContainsKey(componentID))
            {
                foreach (Guid successComponentID in wfDesign.SuccessConnectors[componentID])
                {
                    // This check covers only IDs gathered in the current call. A component
                    // reachable by two paths is listed once but can be walked more than once.
                    if (!dependentComponentIDs.Contains(successComponentID))
                    {
                        dependentComponentIDs.Add(successComponentID);
                        List<Guid> downStreamComponents = GetDependentComponentIDs(wfDesign, successComponentID);
                        if (downStreamComponents != null && downStreamComponents.Count > 0)
                        {
                            foreach (Guid downStreamID in downStreamComponents)
                            {
                                if (!dependentComponentIDs.Contains(downStreamID))
                                    dependentComponentIDs.Add(downStreamID);
                            }
                        }
                    }
                }
            }
            return dependentComponentIDs;
        }
        #endregion

        #region Job Instruction & Output

        public static void SaveJobInstruction(InstructionBase instruction)
        {
            JobDALC.SaveJobInstruction(instruction);
        }

        public static InstructionBase GetJobInstructionByJob(Guid jobID)
        {
            // The stored XML's root must carry a ComponentID attribute. That ID selects the
            // reflector row whose type name picks the concrete component type.
            string instruction = JobDALC.GetJobInstructionByJob(jobID);
            XDocument doc = XDocument.Parse(instruction);
            // A missing attribute makes .Value throw NullReferenceException, and a malformed value
            // makes the Guid constructor throw FormatException.
            Guid componentID = new Guid(doc.Root.Attribute("ComponentID").Value);

            ComponentReflector component = ComponentDALC.GetComponent(componentID);
            // A new component instance is created only to reach its Instruction. Instantiate on
            // that instruction builds the typed instruction from the same XML.
            WorkflowComponentBase wfComponent = (WorkflowComponentBase)Activator.CreateInstance(ComponentsRegister.ComponentTypes[component.ComponentTypeName]);
            InstructionBase instructionBase = wfComponent.Instruction.Instantiate(XElement.Parse(instruction));
            return instructionBase;
        }

        public static void SaveJobOutput(ResultBase output)
        {
            JobDALC.SaveJobOutput(output);
        }

        public static ResultBase GetJobOutputByJob(Guid jobID)
        {
            // Same steps as GetJobInstructionByJob, with the component's Output rebuilding the
            // typed result instead of its Instruction.
            string output = JobDALC.GetJobOutputByJob(jobID);
            XDocument doc = XDocument.Parse(output);
            Guid componentID = new Guid(doc.Root.Attribute("ComponentID").Value);

            ComponentReflector component = ComponentDALC.GetComponent(componentID);
            WorkflowComponentBase wfComponent = (WorkflowComponentBase)Activator.CreateInstance(ComponentsRegister.ComponentTypes[component.ComponentTypeName]);
            ResultBase result = wfComponent.Output.Instantiate(XElement.Parse(output));
            return result;
        }

        public static ResultBase GetJobOutputByComponent(Guid componentID, Guid runID)
        {
            // Finds the run's job for this component, then loads that job's output by job ID.
            Job job = JobDALC.GetJobByComponent(componentID, runID);
            return GetJobOutputByJob(job.JobID);
        }

        /// <summary>
        /// The instruction object is modified in place. The ref parameter itself is never
        /// reassigned here.
        /// </summary>
        public static void UpdateJobInstruction(ref InstructionBase instruction, ResultBase upstreamJobOutput, CodeFieldMapper[] fieldMappers)
        {
            // A null or empty mapper array leaves the instruction unchanged.
            if (fieldMappers != null && fieldMappers.Length > 0)
            {

                // Both member-name maps are built once. They are used to skip any mapping whose
                // target or source name is not among the bindable members.
                Dictionary<string, Type> instructionMembers = instruction.GetBindableMemberNames(null);
                Dictionary<string, Type> outputMembers = upstreamJobOutput.GetBindableMemberNames(null);

                foreach (CodeFieldMapper fieldMapper in fieldMappers)
                {
                    if (instructionMembers.ContainsKey(fieldMapper.ToFieldName) && outputMembers.ContainsKey(fieldMapper.FromFieldName))
                    {
                        object value = null;
                        // A public field with the exact name is tried before a property. GetField
                        // without binding flags sees only public members.
                        System.Reflection.FieldInfo field = upstreamJobOutput.GetType().GetField(fieldMapper.FromFieldName);
                        if (field != null)
                            value = field.GetValue(upstreamJobOutput);
                        else
                        {
                            System.Reflection.PropertyInfo property = upstreamJobOutput.GetType().GetProperty(fieldMapper.FromFieldName);
                            if (property != null)
                                value = property.GetValue(upstreamJobOutput, null);
                        }

                        // A null source value, or a name that matches neither a field nor a
                        // property, skips the mapping, so the target keeps its current value.
                        if (value != null)
                        {
                            // With Code set, the value goes to CodeDomUtil as the argument
                            // "fromObj" of a method "Convert". That method returns ToType and has
                            // the mapper's Code, and its result replaces the value.
                            if (!string.IsNullOrEmpty(fieldMapper.Code))
                            {
                                MethodArgument arg = new MethodArgument("fromObj", value.GetType(), false, value);
                                List<MethodArgument> args = new List<MethodArgument>();
                                args.Add(arg);

                                Type toType = fieldMapper.ToType;
                                MethodConstructInfo constructor = new MethodConstructInfo(toType, "Convert", args, fieldMapper.Code);
                                // The converted result is written even if it is null.
                                value = CodeDomUtil.ExecuteMethod(constructor);
                            }



                            // The value is written to a public field first, otherwise to a
                            // property. SetValue throws if the value's type does not fit the
                            // target member.
                            System.Reflection.FieldInfo targetField = instruction.GetType().GetField(fieldMapper.ToFieldName);
                            if (targetField != null)
                                targetField.SetValue(instruction, value);
                            else
                            {
                                System.Reflection.PropertyInfo targetProperty = instruction.GetType().GetProperty(fieldMapper.ToFieldName);
                                if (targetProperty != null)
                                    targetProperty.SetValue(instruction, value, null);
                            }
                        }
                    }
                }
            }
        }
        #endregion
    }
}
