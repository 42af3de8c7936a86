/*
 * Worker for the ManualStart component that does no work of its own. When started, it creates a
 * new ManualStartOutput and reports completion at once. Results leave the worker only through
 * WorkerFinishedEvent on success and WorkerErredEvent on an exception. Each event receives the job
 * ticket, this worker's runtime type and the instruction, followed by either the output or the
 * exception message.
 */
using System;
using DO.Workflows;

namespace BLL.Workflows
{
    public class ManualStartWorker : WorkerBase
    {

        #region required code by WorkerBase

        private ManualStartInstruction _Instruction;
        private ManualStartOutput _Output;
        protected override void StartWork()
        {
            try
            {
                //Raise a finished event
                _Output = new ManualStartOutput();
                // The event is raised only when a handler is attached; with none, the completion
                // goes unreported.
                if (WorkerFinishedEvent != null)
                    WorkerFinishedEvent(JobTicket, GetType(), Instruction, Output);
            }
            catch (Exception e)
            {
                //Raise an error
                if (WorkerErredEvent != null)
                    WorkerErredEvent(JobTicket, GetType(), Instruction, e.Message, true);
            }
        }

        public override InstructionBase Instruction
        {
            get
            {
                return _Instruction;
            }
            set
            {
                // The cast throws InvalidCastException if any instruction type other than
                // ManualStartInstruction is assigned.
                _Instruction = (ManualStartInstruction)value;
            }
        }

        public override ResultBase Output
        {
            get
            {
                // Null until StartWork has run.
                return _Output;
            }
        }

        public override Type ComponentType
        {
            get { return typeof(ManualStart); }
        }

        public override Type InstructionType
        {
            get { return typeof(ManualStartInstruction); }
        }

        public override event WorkerFinished WorkerFinishedEvent;

        public override event WorkerHasError WorkerErredEvent;

        public override event WorkerStatusChanged WorkerStatusChangedEvent;
        #endregion

    }
}
