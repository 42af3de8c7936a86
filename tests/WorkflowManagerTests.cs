/*
 * Covers WorkflowManager against its store: saving, loading, publishing and deleting designs,
 * keeping trigger state, and tracking runs and their jobs. Each test saves a fresh design through
 * SavedDesign, a ManualStart trigger linked by a success connector to an EmailComponent. Tests
 * that need a run add one through AddRun, which creates a first job for the trigger and a job for
 * the email component. New guids and names keep tests from colliding in the shared store, and
 * loaded designs are compared through ToXml.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BLL.Workflows;
using DAL.Workflows;
using DO.Workflows;
using Xunit;

namespace Workflows.Tests
{
    public class WorkflowManagerTests
    {
        /// <summary>
        /// A fixed time stored as the trigger's last run time, so later reads have a known value to
        /// match.
        /// </summary>
        private static readonly DateTime Time = new DateTime(2026, 1, 2, 3, 4, 5);

        /// <summary>
        /// A saved design: a ManualStart trigger joined by a success connector to an EmailComponent.
        /// </summary>
        private static WorkflowDesign SavedDesign(out ManualStart start, out EmailComponent email)
        {
            start = new ManualStart { ComponentID = Guid.NewGuid() };
            email = new EmailComponent { ComponentID = Guid.NewGuid() };
            // Instructions carry their component's ID so stored instructions and triggers can be
            // found by component.
            start.Instruction.ComponentID = start.ComponentID;
            email.Instruction.ComponentID = email.ComponentID;
            ((ManualStartInstruction)start.Instruction).LastRunTime = Time;
            ((EmailInstruction)email.Instruction).Subject = "Report";
            WorkflowDesign design = new WorkflowDesign { WorkflowID = Guid.NewGuid(), WorkflowName = "Workflow " + Guid.NewGuid() };
            design.Components.Add(start.ComponentID, start);
            design.Components.Add(email.ComponentID, email);
            // SuccessConnectors maps a component to the components that run after it succeeds.
            design.SuccessConnectors.Add(start.ComponentID, new List<Guid> { email.ComponentID });
            // Saving also stores the trigger's row with its last run time, which tests then read
            // through WorkflowTriggerDALC.
            WorkflowManager.SaveWorkflow(design);
            return design;
        }

        /// <summary>
        /// Only the trigger's job is marked IsFirstJob; the email job becomes ready only after that
        /// job is submitted, as the check-out test shows.
        /// </summary>
        private static Run AddRun(WorkflowDesign design, out Job startJob, out Job emailJob, ManualStart start, EmailComponent email)
        {
            Run run = new Run { RunID = Guid.NewGuid(), WorkflowID = design.WorkflowID };
            WorkflowManager.AddRun(run);
            startJob = new Job { JobID = Guid.NewGuid(), RunID = run.RunID, ComponentID = start.ComponentID, IsFirstJob = true };
            emailJob = new Job { JobID = Guid.NewGuid(), RunID = run.RunID, ComponentID = email.ComponentID };
            WorkflowManager.AddJob(startJob);
            WorkflowManager.AddJob(emailJob);
            return run;
        }

        [Fact]
        public void SavedDesignLoadsBackAndSavingAgainResetsItsTrigger()
        {
            WorkflowDesign design = SavedDesign(out ManualStart start, out _);

            // Comparing XML checks that every field comes back, whether loaded by ID, by name or
            // in the full list.
            Assert.Equal(design.ToXml(), WorkflowManager.GetWorkflow(design.WorkflowID).ToXml());
            Assert.Equal(design.ToXml(), WorkflowManager.GetWorkflowByName(design.WorkflowName).ToXml());
            Assert.Contains(WorkflowManager.GetAllWorkflows(), w => w.ToXml() == design.ToXml());
            Assert.Contains(design.WorkflowName, WorkflowManager.ListWorkflowNames());
            Assert.Equal(Time, WorkflowTriggerDALC.GetWorkflowTrigger(start.ComponentID).LastRunTime);

            ((ManualStartInstruction)start.Instruction).NextRunTime = Time;
            // Saving again with a changed NextRunTime is expected to clear both stored run times
            // rather than keep them.
            WorkflowManager.SaveWorkflow(design);
            WorkflowTriggerInstructionBase stored = WorkflowTriggerDALC.GetWorkflowTrigger(start.ComponentID);
            Assert.Null(stored.LastRunTime);
            Assert.Null(stored.NextRunTime);
        }

        [Fact]
        public void PublishedDesignLoads()
        {
            WorkflowDesign design = SavedDesign(out _, out _);
            // A new ID makes publishing create a separate workflow instead of matching the one
            // just saved.
            design.WorkflowID = Guid.NewGuid();
            WorkflowManager.PublishWorkflow(design.ToXml());
            Assert.Equal(design.ToXml(), WorkflowManager.GetWorkflow(design.WorkflowID).ToXml());
        }

        [Fact]
        public void DeletedDesignsAreGoneWithTheirComponentsAndTriggers()
        {
            WorkflowDesign byName = SavedDesign(out ManualStart start, out EmailComponent email);
            WorkflowDesign byID = SavedDesign(out _, out _);

            // One design is deleted by name and the other by ID, covering both delete paths.
            WorkflowManager.DeleteWorkflowByName(byName.WorkflowName);
            WorkflowManager.DeleteWorkflow(byID.WorkflowID);

            Assert.Null(WorkflowManager.GetWorkflow(byName.WorkflowID));
            Assert.Null(WorkflowManager.GetWorkflow(byID.WorkflowID));
            // Deleting is expected to also remove the design's component rows and its trigger
            // link.
            Assert.Null(ComponentDALC.GetComponent(email.ComponentID));
            Assert.False(WorkflowTriggerDALC.TriggerExistInWorkflow(start.ComponentID, byName.WorkflowID));
        }

        [Fact]
        public void TriggerStateIsStoredAndMergedIntoTheDesignsTrigger()
        {
            WorkflowDesign design = SavedDesign(out ManualStart start, out EmailComponent email);
            ManualStartInstruction state = (ManualStartInstruction)start.Instruction;
            state.IsActive = true;
            state.NextRunTime = Time;
            state.Span = TimeSpan.FromMinutes(5);
            // Stores the active flag, next run time and span held in the trigger's instruction.
            WorkflowManager.ResetWorkflowTrigger(start);

            // Both lookups, by component ID and by the loaded workflow, must return the stored
            // state merged with the last run time from the original save.
            foreach (WorkflowTrigger trigger in new[] { WorkflowManager.GetWorkflowTrigger(start.ComponentID),
                WorkflowManager.GetWorkflowTriggerByWorkflow(WorkflowManager.GetWorkflow(design.WorkflowID)) })
            {
                ManualStartInstruction merged = Assert.IsType<ManualStartInstruction>(trigger.Instruction);
                Assert.True(merged.IsActive);
                Assert.Equal(Time, merged.NextRunTime);
                Assert.Equal(Time, merged.LastRunTime);
                Assert.Equal(TimeSpan.FromMinutes(5), merged.Span);
            }
            // The email component is not a trigger, so the trigger lookup throws, while the
            // component itself still loads with its subject.
            Assert.Throws<Exception>(() => WorkflowManager.GetWorkflowTrigger(email.ComponentID));
            Assert.Equal("Report", ((EmailInstruction)WorkflowManager.GetComponent(email.ComponentID).Instruction).Subject);

            // Adding a second trigger component is expected to make SaveWorkflow throw.
            design.Components.Add(Guid.NewGuid(), new ManualStart());
            Assert.Throws<Exception>(() => WorkflowManager.SaveWorkflow(design));
        }

        [Fact]
        public void RunsAreStoredAndFound()
        {
            WorkflowDesign design = SavedDesign(out ManualStart start, out EmailComponent email);
            Run run = AddRun(design, out Job startJob, out _, start, email);
            run.ReceiveTime = Time;
            // SaveRun updates the existing run, so exactly one run with the new receive time is
            // expected.
            WorkflowManager.SaveRun(run);

            Assert.Equal(Time, WorkflowManager.GetWorkflowRuns(design.WorkflowID).Single().ReceiveTime);
            Assert.Equal(run.RunID, WorkflowManager.GetRunByJob(startJob.JobID).RunID);
            Assert.Equal(design.WorkflowID, WorkflowManager.GetWorkflowByRun(run.RunID).WorkflowID);
        }

        [Fact]
        public void CheckOutHandsOutReadyJobsOfTheAskedTypesOnce()
        {
            WorkflowDesign design = SavedDesign(out ManualStart start, out EmailComponent email);
            Run run = AddRun(design, out Job startJob, out Job emailJob, start, email);
            // Limits results to this run, because jobs from other tests share the store, and keeps
            // only job IDs.
            Func<string[], List<Guid>> checkOut = names => WorkflowManager.CheckOutJobs(names.ToList())
                .Where(j => j.RunID == run.RunID).Select(j => j.JobID).ToList();

            // At first only the first job is ready, so asking for email components alone returns
            // nothing.
            Assert.Empty(checkOut(new[] { "EmailComponent" }));
            Assert.Equal(new[] { startJob.JobID }, checkOut(new[] { "ManualStart", "EmailComponent" }));
            // Checking out a job stamps its run's ReceiveTime.
            DateTime? received = WorkflowManager.GetRunByJob(startJob.JobID).ReceiveTime;
            Assert.NotNull(received);
            // A job already checked out is not handed out again.
            Assert.Empty(checkOut(new[] { "ManualStart", "EmailComponent" }));

            // Submitting the first job makes the job after it on the success connector ready; the
            // run keeps the receive time from the first check-out.
            WorkflowManager.SubmitJob(startJob.JobID, DateTime.Now);
            Assert.NotNull(WorkflowManager.GetJob(startJob.JobID).SubmitTime);
            Assert.Empty(checkOut(new[] { "ManualStart" }));
            Assert.Equal(new[] { emailJob.JobID }, checkOut(new[] { "EmailComponent" }));
            Assert.Equal(received, WorkflowManager.GetRunByJob(startJob.JobID).ReceiveTime);
        }

        [Fact]
        public void DisableJobDisablesTheJobsAfterIt()
        {
            WorkflowDesign design = SavedDesign(out ManualStart start, out EmailComponent email);
            AddRun(design, out Job startJob, out Job emailJob, start, email);

            // DisableJob returns the disabled job followed by the jobs after it along the
            // connectors.
            Assert.Equal(new[] { startJob.JobID, emailJob.JobID }, WorkflowManager.DisableJob(startJob.JobID));
            Assert.True(WorkflowManager.GetJob(emailJob.JobID).IsDisabled);
        }

        [Fact]
        public void JobInstructionAndOutputLoadBackAsTheirOwnTypes()
        {
            WorkflowDesign design = SavedDesign(out ManualStart start, out EmailComponent email);
            Run run = AddRun(design, out _, out Job emailJob, start, email);
            EmailInstruction instruction = (EmailInstruction)email.Instruction;
            instruction.JobID = emailJob.JobID;
            instruction.Priority = System.Net.Mail.MailPriority.High;
            // An empty body, a two-item list and a null placeholder value check serialisation edge
            // cases: empty stays empty, null stays null, and the unset CC loads as null.
            instruction.Body = "";
            instruction.Attachments = new List<string> { "a.txt", "b.txt" };
            instruction.BodyPlaceHolders = new Dictionary<string, string> { { "Name", "Ann" }, { "Empty", null } };
            WorkflowManager.SaveJobInstruction(instruction);
            WorkflowManager.SaveJobOutput(new EmailOutput { ComponentID = email.ComponentID, JobID = emailJob.JobID });

            EmailInstruction loaded = Assert.IsType<EmailInstruction>(WorkflowManager.GetJobInstructionByJob(emailJob.JobID));
            Assert.Equal(instruction.ToXml().ToString(), loaded.ToXml().ToString());
            Assert.Equal(System.Net.Mail.MailPriority.High, loaded.Priority);
            Assert.Equal("", loaded.Body);
            Assert.Equal(new[] { "a.txt", "b.txt" }, loaded.Attachments);
            Assert.Equal("Ann", loaded.BodyPlaceHolders["Name"]);
            Assert.Null(loaded.BodyPlaceHolders["Empty"]);
            Assert.Null(loaded.CC);
            Assert.Equal(emailJob.JobID, WorkflowManager.GetJobOutputByJob(emailJob.JobID).JobID);
            // Looking up output by component and run returns the concrete output type.
            Assert.IsType<EmailOutput>(WorkflowManager.GetJobOutputByComponent(email.ComponentID, run.RunID));
        }
    }
}
