/*
 * Takes one ManualStartWorker through its lifecycle. A synchronous DoWork raises the started and
 * finished events with the job ticket, and a CancelWork after completion raises nothing. A
 * malformed SetInstruction throws without replacing the ticket or instruction. Finally, an
 * asynchronous run is cancelled while its finish handler is still busy.
 */
using System;
using System.Threading;
using System.Xml;
using BLL.Workflows;
using DO.Workflows;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Workflows.Tests
{
    public class WorkerTests
    {
        [Fact]
        public void ManualStartWorkerFinishesCancelsAndKeepsItsStateOnMalformedXml()
        {
            ManualStartWorker worker = new ManualStartWorker();
            Guid ticket = Guid.NewGuid();
            ManualStartInstruction instruction = new ManualStartInstruction { ComponentID = Guid.NewGuid(), TriggerType = "Manual" };
            Guid started = Guid.Empty, finished = Guid.Empty, cancelled = Guid.Empty;
            ResultBase output = null;
            worker.WorkerStartedEvent += (t, w, type, i) => started = t;
            worker.WorkerFinishedEvent += (t, type, i, o) => { finished = t; output = o; };
            worker.WorkerCancelledEvent += (t, type, i) => cancelled = t;

            worker.SetInstruction(ticket, instruction.ToXml().ToString(), "workflow", "start");
            worker.DoWork();

            Assert.Equal(ticket, started);
            Assert.Equal(ticket, finished);
            Assert.IsType<ManualStartOutput>(output);
            Assert.Equal("Manual", ((ManualStartInstruction)worker.Instruction).TriggerType);
            worker.CancelWork();
            Assert.Equal(Guid.Empty, cancelled);

            InstructionBase before = worker.Instruction;
            Assert.ThrowsAny<XmlException>(() => worker.SetInstruction(Guid.NewGuid(), "<ManualStartInstruction", "workflow", "start"));
            Assert.Equal(ticket, worker.JobTicket);
            Assert.Same(before, worker.Instruction);

            ManualResetEvent working = new ManualResetEvent(false);
            // This handler signals and then sleeps, holding the worker thread inside the finish
            // event so CancelWork arrives while work is still running.
            worker.WorkerFinishedEvent += (t, type, i, o) => { working.Set(); Thread.Sleep(30000); };
            worker.DoWorkAsync();
            Assert.True(working.WaitOne(10000));
            worker.CancelWork();
            Assert.Equal(ticket, cancelled);
            // Join must succeed within ten seconds, well short of the thirty-second sleep, so
            // cancelling has to end the thread.
            Assert.True(worker.WorkerThread.Join(10000));
        }
    }
}
