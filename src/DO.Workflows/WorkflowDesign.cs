using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace DO.Workflows
{
    public class WorkflowDesign
    {
        public Guid WorkflowID { get; set; }
        public string WorkflowName { get; set; }
        public Dictionary<Guid, WorkflowComponentBase> Components { get; set; } = new Dictionary<Guid, WorkflowComponentBase>();
        /// <summary>
        /// A component's ID to the IDs of the components that run after it succeeds.
        /// </summary>
        public Dictionary<Guid, List<Guid>> SuccessConnectors { get; set; } = new Dictionary<Guid, List<Guid>>();

        /// <summary>
        /// The design's XML form: each component is an element named after its short type name,
        /// holding its instruction's XML form; each success connector is a Connector element.
        /// </summary>
        public string ToXml()
        {
            return new XElement("WorkflowDesign", new XAttribute("WorkflowID", WorkflowID), new XAttribute("WorkflowName", WorkflowName),
                new XElement("Components", Components.Values.Select(c =>
                    new XElement(c.GetType().Name, new XAttribute("ComponentID", c.ComponentID), c.Instruction.ToXml()))),
                new XElement("SuccessConnectors", SuccessConnectors.SelectMany(p => p.Value.Select(to =>
                    new XElement("Connector", new XAttribute("From", p.Key), new XAttribute("To", to)))))).ToString();
        }

        public static WorkflowDesign Parse(string xml)
        {
            XElement root = XElement.Parse(xml);
            WorkflowDesign design = new WorkflowDesign { WorkflowID = (Guid)root.Attribute("WorkflowID"), WorkflowName = (string)root.Attribute("WorkflowName") };
            Dictionary<string, Type> componentTypes = ComponentsRegister.ComponentTypes;
            foreach (XElement element in root.Element("Components").Elements())
            {
                WorkflowComponentBase component = (WorkflowComponentBase)Activator.CreateInstance(componentTypes[element.Name.LocalName]);
                component.ComponentID = (Guid)element.Attribute("ComponentID");
                component.Instruction = component.Instruction.Instantiate(element.Elements().First());
                design.Components.Add(component.ComponentID, component);
            }
            foreach (XElement connector in root.Element("SuccessConnectors").Elements("Connector"))
            {
                Guid from = (Guid)connector.Attribute("From");
                if (!design.SuccessConnectors.ContainsKey(from))
                    design.SuccessConnectors[from] = new List<Guid>();
                design.SuccessConnectors[from].Add((Guid)connector.Attribute("To"));
            }
            return design;
        }
    }

    /// <summary>
    /// Where a stored component's type is found: its assembly and short type name.
    /// </summary>
    public class ComponentReflector
    {
        public Guid ComponentID { get; set; }
        public string AssemblyFileName { get; set; }
        public string ComponentTypeName { get; set; }
        public Guid WorkflowID { get; set; }
    }

    public class Run
    {
        public Guid RunID { get; set; }
        public Guid WorkflowID { get; set; }
        public DateTime? ReceiveTime { get; set; }
    }

    public class Job
    {
        public Guid JobID { get; set; }
        public Guid RunID { get; set; }
        public Guid ComponentID { get; set; }
        public bool IsFirstJob { get; set; }
        public DateTime? ReceiveTime { get; set; }
        public DateTime? SubmitTime { get; set; }
        public bool IsDisabled { get; set; }
    }

    /// <summary>
    /// Maps an upstream output member to an instruction member, converted by Code when it is set.
    /// </summary>
    public class CodeFieldMapper
    {
        public string FromFieldName { get; set; }
        public string ToFieldName { get; set; }
        public string Code { get; set; }
        public Type ToType { get; set; }
    }
}
