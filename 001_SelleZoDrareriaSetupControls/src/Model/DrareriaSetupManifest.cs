using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace SelleZo.Drareria.Setup.Model
{
    /// <summary>
    /// The components manifest: the components the setup installs, in order.
    /// </summary>
    [XmlRoot("DrareriaSetup")]
    public class DrareriaSetupManifest
    {
        [XmlArrayItem("ComponentDesign")]
        public List<DrareriaComponentDesign> Components { get; set; } = new List<DrareriaComponentDesign>();

        public static DrareriaSetupManifest Load(string path)
        {
            using (var reader = File.OpenRead(path))
            {
                return (DrareriaSetupManifest)new XmlSerializer(typeof(DrareriaSetupManifest)).Deserialize(reader);
            }
        }
    }

    /// <summary>
    /// One component of the setup; an activity-only component installs templates, no workflows.
    /// </summary>
    public class DrareriaComponentDesign
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public bool ActivityOnly { get; set; }

        public DrareriaComponent Component { get; set; }
    }

    public class DrareriaComponent
    {
        [XmlAttribute]
        public string Name { get; set; }

        /// <summary>
        /// The component's folder: absolute, or relative to the program's folder.
        /// </summary>
        [XmlAttribute]
        public string Location { get; set; }

        public DrareriaCategory Category { get; set; }

        public DrareriaTemplateActivities TemplateActivities { get; set; }

        [XmlArrayItem("Workflow")]
        public List<DrareriaWorkflow> Workflows { get; set; } = new List<DrareriaWorkflow>();
    }

    /// <summary>
    /// Where an activity-only component keeps its ActivityTemplate and DiagramTemplate folders,
    /// relative to the component's folder.
    /// </summary>
    public class DrareriaTemplateActivities
    {
        [XmlAttribute]
        public string Location { get; set; }
    }

    public class DrareriaCategory
    {
        [XmlAttribute]
        public int CategoryId { get; set; }

        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string Description { get; set; }

        [XmlAttribute]
        public int ParentId { get; set; }

        [XmlAttribute]
        public int Level { get; set; }
    }

    /// <summary>
    /// A workflow package: its zip in Location, relative to the component's folder.
    /// </summary>
    public class DrareriaWorkflow
    {
        [XmlAttribute]
        public Guid WorkflowspaceId { get; set; }

        [XmlAttribute]
        public string ZipFileName { get; set; }

        [XmlAttribute]
        public string Location { get; set; }
    }

    /// <summary>
    /// The job host the packages' jobs are mapped to.
    /// </summary>
    public class DrareriaJobsHost
    {
        public string FldName { get; set; }
    }
}
