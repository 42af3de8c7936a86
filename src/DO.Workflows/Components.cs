/*
 * Defines the component kinds a design can hold. Each component carries an ID, an instruction and
 * an output. Concrete components create their instruction and output types in their constructors,
 * and WorkflowDesign.Parse relies on this by calling Instantiate on the default instruction to
 * read the XML. ComponentsRegister finds the component types by scanning the loaded assemblies, so
 * design XML can name them by short type name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Reflection;

namespace DO.Workflows
{
    public abstract class WorkflowComponentBase
    {
        public Guid ComponentID { get; set; }
        /// <summary>
        /// Program chooses a worker by this instruction's runtime type.
        /// </summary>
        public InstructionBase Instruction { get; set; }
        public ResultBase Output { get; set; }
    }

    /// <summary>
    /// The base of the components that start a workflow; a design holds at most one.
    /// </summary>
    public abstract class WorkflowTrigger : WorkflowComponentBase
    {
    }

    /// <summary>
    /// A trigger's schedule and state, kept in the trigger table apart from the design.
    /// </summary>
    public class WorkflowTriggerInstructionBase : InstructionBase
    {
        public string TriggerType { get; set; }
        public DateTime ActivatedOn { get; set; }
        public bool IsActive { get; set; }
        public DateTime? LastRunTime { get; set; }
        public DateTime? NextRunTime { get; set; }
        public TimeSpan Span { get; set; }
        public DateTime? SubmitTime { get; set; }
    }

    public class ManualStart : WorkflowTrigger
    {
        public ManualStart()
        {
            // Parse calls Instantiate on this default instruction, so a component without one in
            // its constructor fails to load from XML.
            Instruction = new ManualStartInstruction();
            Output = new ManualStartOutput();
        }
    }

    public class ManualStartInstruction : WorkflowTriggerInstructionBase
    {
    }

    public class ManualStartOutput : ResultBase
    {
    }

    public class EmailComponent : WorkflowComponentBase
    {
        public EmailComponent()
        {
            Instruction = new EmailInstruction();
            Output = new EmailOutput();
        }
    }

    public class EmailInstruction : InstructionBase
    {
        public bool UseOutlook { get; set; }
        public string FromAddress { get; set; }
        public string ToAddress { get; set; }
        public string CC { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public Dictionary<string, string> BodyPlaceHolders { get; set; }
        public List<string> Attachments { get; set; }
        public MailPriority Priority { get; set; }
        public string SmtpServer { get; set; }
        public bool RequireAuthentication { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool EnableSSL { get; set; }
    }

    public class EmailOutput : ResultBase
    {
    }

    public static class ComponentsRegister
    {
        /// <summary>
        /// Short type name to type, for every non-abstract component type of the loaded assemblies.
        /// </summary>
        public static Dictionary<string, Type> ComponentTypes
        {
            // The map is rebuilt by a new scan of every loaded assembly on each read.
            get
            {
                Dictionary<string, Type> types = new Dictionary<string, Type>();
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type[] assemblyTypes;
                    try { assemblyTypes = assembly.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { assemblyTypes = e.Types.Where(t => t != null).ToArray(); }
                    // IsSubclassOf leaves out WorkflowComponentBase itself, and the abstract
                    // filter leaves out WorkflowTrigger.
                    foreach (Type type in assemblyTypes.Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(WorkflowComponentBase))))
                        types[type.Name] = type;
                }
                return types;
            }
        }
    }
}
