using System;
using System.Xml.Linq;
using System.Threading;
using DO.Workflows;
namespace BLL.Workflows
{
    /// <summary>
    /// Base class for all Workers who perform jobs according to the instruction 
    /// given in the WorkItem
    /// </summary>
    public abstract class WorkerBase : IWorker 
    {

        private Thread _WorkerThread;
        private Guid _JobTicketID;
        private RunContext _Context;
        //[EXPERIMENTAL]
        private string _WorkflowName;
        //[EXPERIMENTAL]
        private string _ComponentName;

        #region "Virtual method and properties"

        public abstract InstructionBase Instruction { get; set; }
        public abstract ResultBase Output { get; }
        public abstract Type ComponentType { get; }
        public abstract Type InstructionType { get; }


        public abstract event WorkerFinished WorkerFinishedEvent;
        public abstract event WorkerHasError WorkerErredEvent;
        public abstract event WorkerStatusChanged WorkerStatusChangedEvent;

       
        protected abstract void StartWork();

        //[EXPERIMENTAL]
        public string ComponentName
        {
            get { return _ComponentName; }
        }

        //[EXPERIMENTAL]
        public string WorkflowName
        {
            get { return _WorkflowName; }
        }

        public Thread WorkerThread
        {
            get { return _WorkerThread; }
        }

        public Guid JobTicket
        {
            get { return _JobTicketID; }
            protected set { _JobTicketID = value; }
        }

        public RunContext Context
        {
            get { return _Context; }
            set { _Context = value; }
        }

        #endregion


        /// <summary>
        /// Initialize the Worker Object by specifying the job ticket [GUID], 
        /// the input (instruction) as XML - an instance of the actual instruction type 
        /// is created from it
        /// </summary>
        /// <param name="ticketGuid"></param>
        /// <param name="instructionXml"></param>
        /// <param name="workflowName"></param>
        /// <param name="componentName"></param>
        public void SetInstruction(Guid ticketGuid, string instructionXml, string workflowName, string componentName)
        {
            // Parsing comes first, so malformed XML throws before the ticket or instruction is
            // changed and the worker keeps its previous state.
            XElement xInstruction = XElement.Parse(instructionXml);

            this._JobTicketID = ticketGuid;           
            // InstructionType must have a public parameterless constructor; this blank instance
            // only serves to call Instantiate, whose result replaces it.
            InstructionBase baseInstruction = (InstructionBase)Activator.CreateInstance(this.InstructionType);
            
            // Each instruction type has its own settings, so it instantiates itself from the XML
            this.Instruction = baseInstruction.Instantiate(xInstruction);

            //[EXPERIMENTAL]
            _WorkflowName = workflowName;
            _ComponentName = componentName;
        }

        /// <summary>
        /// Initialize the Worker Object by specifying the run context, the job ticket [GUID] 
        /// and the input (instruction) object
        /// </summary>
        /// <param name="context"></param>
        /// <param name="ticketGuid"></param>
        /// <param name="request"></param>
        /// <param name="workflowName"></param>
        /// <param name="componentName"></param>
        public void SetInstruction(RunContext context, Guid ticketGuid, InstructionBase request, string workflowName, string componentName)
        {
            // This overload also sets Context, which the XML overload leaves untouched, so a
            // context from an earlier call survives that path.
            this._JobTicketID = ticketGuid;
            this.Instruction = request;
            this._Context = context;

            //[EXPERIMENTAL]
            _WorkflowName = workflowName;
            _ComponentName = componentName;
        }

        /// <summary>
        /// Performing the work synchronously - it's best to wrapped by the caller in another thread
        /// </summary>
        public void DoWork()
        {
            // The started event fires before the thread is recorded, so a handler that calls
            // CancelWork here finds no thread to abort.
            if (WorkerStartedEvent != null) WorkerStartedEvent(this.JobTicket, this, this.GetType(), this.Instruction);

            // The caller's own thread is recorded only while the work runs, so a later CancelWork
            // neither aborts the caller nor reports finished work as cancelled.
            this._WorkerThread = Thread.CurrentThread;
            try
            {
                this.StartWork(); // <-- actual do work
            }
            finally
            {
                this._WorkerThread = null;
            }
        }

        /// <summary>
        /// Ticket the process and begin it in another thread - for remoting purposes
        /// </summary>
        public void DoWorkAsync()
        {
            if (WorkerStartedEvent != null) WorkerStartedEvent(this.JobTicket, this, this.GetType(), this.Instruction);

            // The worker thread is assigned before Start, so CancelWork can see it as soon as this
            // method returns.
            this._WorkerThread = new Thread(new ThreadStart(StartWork));
            this._WorkerThread.Start();
        }


        /// <summary>
        /// Cancel the currently performing work - kill thread - could be anywhere, it's dangerous
        /// NOTE:: THIS WILL NOT WORK ON THE REMOTED THREAD WORK...
        /// </summary>
        public void CancelWork()
        {
            // Does nothing before DoWork or DoWorkAsync has run, once the thread has ended, or once
            // DoWork has returned; the field is read once, as DoWork clears it when its work ends.
            Thread workerThread = _WorkerThread;
            if (workerThread != null)
            {
                if (workerThread.IsAlive)
                {
                    // The cancelled event is raised only after Abort is requested, and only if the
                    // thread was alive at the check.
                    workerThread.Abort();
                    if (WorkerCancelledEvent != null) WorkerCancelledEvent(this.JobTicket, this.GetType(), this.Instruction);     
                }
            }
        }

        public event WorkerStarted WorkerStartedEvent;
        public event WorkerCancelled WorkerCancelledEvent;

    }
}
