using System;

namespace DO.Workflows
{
    public delegate void WorkerStarted(Guid ticket, IWorker worker, Type workerType, InstructionBase instruction);
    public delegate void WorkerFinished(Guid ticket, Type workerType, InstructionBase instruction, ResultBase output);
    public delegate void WorkerHasError(Guid ticket, Type workerType, InstructionBase instruction, string message, bool isFatal);
    public delegate void WorkerStatusChanged(Guid ticket, Type workerType, InstructionBase instruction, string workflowName, string componentName, string message, int percent);
    public delegate void WorkerCancelled(Guid ticket, Type workerType, InstructionBase instruction);

    /// <summary>
    /// A worker as an engine drives it: one job's instruction in, its work run or cancelled, its
    /// output out.
    /// </summary>
    public interface IWorker
    {
        Guid JobTicket { get; }
        InstructionBase Instruction { get; set; }
        ResultBase Output { get; }
        void SetInstruction(Guid ticketGuid, string instructionXml, string workflowName, string componentName);
        void DoWork();
        void DoWorkAsync();
        void CancelWork();
    }

    /// <summary>
    /// What the engine hands a worker about the run it works for.
    /// </summary>
    public class RunContext
    {
    }
}
