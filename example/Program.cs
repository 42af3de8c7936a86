/*
 * Runs one workflow design from start to finish without an engine service. It parses and saves the
 * design, adds a run, and adds one job per component, saving each component's instruction stamped
 * with that job's ID. It then keeps asking CheckOutJobs for jobs of the components that the two
 * workers handle, and gives each job to a new worker whose finished event saves the output and
 * submits the job. When a checkout returns no jobs, it reprints the run and its jobs as stored and
 * exits with 0 only if every job has a submit time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BLL.Workflows;
using DO.Workflows;

namespace Example
{
    /// <summary>
    /// Does an engine's part for one workflow design: saves it, starts a run, and runs the run's
    /// jobs with ManualStartWorker and EmailWorker until none is left to check out.
    /// Usage: mono Example.exe design.xml
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            WorkflowDesign design = WorkflowDesign.Parse(File.ReadAllText(args[0]));
            WorkflowManager.SaveWorkflow(design);

            Run run = new Run { RunID = Guid.NewGuid(), WorkflowID = design.WorkflowID };
            WorkflowManager.AddRun(run);
            List<Job> runJobs = new List<Job>();
            foreach (WorkflowComponentBase component in design.Components.Values)
            {
                Job job = new Job
                {
                    JobID = Guid.NewGuid(),
                    RunID = run.RunID,
                    ComponentID = component.ComponentID,
                    IsFirstJob = !design.SuccessConnectors.Values.Any(next => next.Contains(component.ComponentID))
                };
                WorkflowManager.AddJob(job);
                // The instruction takes its component's and job's IDs before it is saved, so the
                // stored instruction names the job it belongs to.
                component.Instruction.ComponentID = component.ComponentID;
                component.Instruction.JobID = job.JobID;
                WorkflowManager.SaveJobInstruction(component.Instruction);
                runJobs.Add(job);
            }

            WorkerBase[] workers = { new ManualStartWorker(), new EmailWorker() };
            List<string> componentNames = workers.Select(w => w.ComponentType.Name).ToList();
            List<Job> jobs;
            while ((jobs = WorkflowManager.CheckOutJobs(componentNames)).Count > 0)
            {
                foreach (Job job in jobs)
                {
                    InstructionBase instruction = WorkflowManager.GetJobInstructionByJob(job.JobID);
                    // The workers in the array only serve as patterns. Each job gets a new
                    // instance of the worker whose InstructionType equals the instruction's
                    // runtime type, and First throws when no worker matches.
                    WorkerBase worker = (WorkerBase)Activator.CreateInstance(workers.First(w => w.InstructionType == instruction.GetType()).GetType());
                    // outcome stays "failed" unless the finished event fires during DoWork.
                    string componentName = worker.ComponentType.Name, outcome = "failed";
                    worker.WorkerFinishedEvent += (ticket, type, done, output) =>
                    {
                        output.ComponentID = done.ComponentID;
                        output.JobID = ticket;
                        WorkflowManager.SaveJobOutput(output);
                        WorkflowManager.SubmitJob(ticket, DateTime.Now);
                        outcome = "submitted";
                    };
                    worker.WorkerErredEvent += (ticket, type, failed, message, isFatal) =>
                    {
                        string text = string.Format("{0} job {1}: {2}", componentName, ticket, message);
                        if (isFatal) Logger.Error(text); else Logger.Warn(text);
                        Console.WriteLine((isFatal ? "Error: " : "Warning: ") + text);
                    };
                    worker.SetInstruction(new RunContext(), job.JobID, instruction, design.WorkflowName, componentName);
                    worker.DoWork();
                    Console.WriteLine("{0} job {1}: {2}", componentName, job.JobID, outcome);
                }
            }

            // runJobs[0] needs the design to hold at least one component.
            Console.WriteLine("Run {0} received {1}", run.RunID, WorkflowManager.GetRunByJob(runJobs[0].JobID).ReceiveTime);
            // The jobs are read again because the Job objects built above do not carry the submit
            // times stored since.
            runJobs = runJobs.Select(j => WorkflowManager.GetJob(j.JobID)).ToList();
            foreach (Job job in runJobs)
                Console.WriteLine("  job {0}: received {1}, submitted {2}", job.JobID, job.ReceiveTime, job.SubmitTime);
            return runJobs.All(j => j.SubmitTime.HasValue) ? 0 : 1;
        }
    }
}
