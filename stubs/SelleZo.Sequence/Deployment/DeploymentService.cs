// Stand-in for the platform's deployment service. A package is a zip holding objects.xml: the
// workflow space, its Permissions and RoleAssignments nodes and its jobs (<object id="Job"
// name=".." jobHost=".." />). Import records the workflow space in the platform store and writes a
// log of what it imported, what it removed and which host each job got.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using SelleZo.Sequence.Deployment.Mappings;
using SelleZo.Sequence.Runtime;

namespace SelleZo.Sequence.Deployment.Mappings
{
    public class JobHostMapping
    {
        public string JobName { get; set; }
        public string SourceJobHostName { get; set; }
        public string TargetJobHostName { get; set; }
    }

    public class JobHostMappingCollection : Collection<JobHostMapping>
    {
    }
}

namespace SelleZo.Sequence.Deployment
{
    public enum ImportType
    {
        Create,
        Update
    }

    public class DeploymentException : Exception
    {
        public DeploymentException(string message) : base(message) { }
    }

    public class ImportDefinitions
    {
        internal ImportDefinitions(XElement objects, string packagePath, ImportType importType, string logFile)
        {
            Objects = objects;
            PackagePath = packagePath;
            ImportType = importType;
            LogFile = logFile;
        }

        internal XElement Objects { get; }
        internal JobHostMappingCollection JobHostMappings { get; private set; }
        internal bool IgnoreMissingExtensions { get; private set; }

        public string PackagePath { get; }
        public ImportType ImportType { get; }
        public string LogFile { get; }
        public bool OverwriteExistingFiles { get; set; } = true;

        public void SetIgnoreMissingExtensions(bool ignore) => IgnoreMissingExtensions = ignore;

        public void SetJobHostMappings(JobHostMappingCollection mappings) => JobHostMappings = mappings;
    }

    public interface IDeploymentService
    {
        string GetObjectsListFromPackage(string packagePath, ImportType importType);
        ImportDefinitions CreateImportDefinitions(string objectsListXml, string packagePath, string sharedResourcesPath, ImportType importType);
        JobHostMappingCollection GetJobHostMappings(ImportDefinitions definitions);
        void Import(ImportDefinitions definitions);
    }

    public class DeploymentService : WorkflowEngineService, IDeploymentService
    {
        public const string ObjectsListEntry = "objects.xml";

        public string GetObjectsListFromPackage(string packagePath, ImportType importType)
        {
            using (var zip = ZipFile.OpenRead(packagePath))
            {
                var entry = zip.GetEntry(ObjectsListEntry) ?? throw new DeploymentException("The package " + packagePath + " holds no objects list.");
                using (var reader = new StreamReader(entry.Open()))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// The log file goes into the shared resources' Logs folder, named after the package and the time.
        /// </summary>
        public ImportDefinitions CreateImportDefinitions(string objectsListXml, string packagePath, string sharedResourcesPath, ImportType importType)
        {
            var objects = XElement.Parse(objectsListXml);
            if (WorkflowSpace(objects) == null)
            {
                throw new DeploymentException("The objects list names no workflow space.");
            }
            var logFile = Path.Combine(sharedResourcesPath, "Logs", Path.GetFileNameWithoutExtension(packagePath) + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".log");
            return new ImportDefinitions(objects, packagePath, importType, logFile);
        }

        public JobHostMappingCollection GetJobHostMappings(ImportDefinitions definitions)
        {
            var jobs = Jobs(definitions.Objects).ToList();
            if (jobs.Count == 0) return null;
            var mappings = new JobHostMappingCollection();
            foreach (var job in jobs)
            {
                var host = (string)job.Attribute("jobHost");
                mappings.Add(new JobHostMapping { JobName = (string)job.Attribute("name"), SourceJobHostName = host, TargetJobHostName = host });
            }
            return mappings;
        }

        public void Import(ImportDefinitions definitions)
        {
            var space = WorkflowSpace(definitions.Objects);
            var spaceId = (Guid)space.Attribute("workflowSpaceId");
            var log = new List<string>
            {
                DateTime.Now.ToString("u") + " " + definitions.ImportType + " of workflow space " + (string)space.Attribute("name") + " (" + spaceId + ") from " + definitions.PackagePath,
                "Overwrite existing files: " + definitions.OverwriteExistingFiles + "; ignore missing extensions: " + definitions.IgnoreMissingExtensions
            };
            PlatformStore.Of(Engine).Change(store =>
            {
                var existing = store.Elements("workflowSpace").FirstOrDefault(w => (Guid)w.Attribute("id") == spaceId);
                if ((existing != null) != (definitions.ImportType == ImportType.Update))
                {
                    throw new DeploymentException("Incorrect import mode.");
                }
                existing?.Remove();
                store.Add(new XElement("workflowSpace", new XAttribute("id", spaceId), new XAttribute("name", (string)space.Attribute("name") ?? "")));
            });
            foreach (var item in definitions.Objects.Elements())
            {
                var removed = string.Equals((string)item.Attribute("remove"), bool.TrueString, StringComparison.OrdinalIgnoreCase);
                log.Add((removed ? "Removed: " : "Imported: ") + (string)item.Attribute("id") + (item.Attribute("name") != null ? " " + (string)item.Attribute("name") : ""));
            }
            foreach (var mapping in definitions.JobHostMappings ?? new JobHostMappingCollection())
            {
                log.Add("Job " + mapping.JobName + " mapped from host " + mapping.SourceJobHostName + " to host " + mapping.TargetJobHostName);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(definitions.LogFile));
            File.WriteAllLines(definitions.LogFile, log);
        }

        static XElement WorkflowSpace(XElement objects) => objects.Elements().FirstOrDefault(o => (string)o.Attribute("id") == "WorkflowSpace");

        static IEnumerable<XElement> Jobs(XElement objects) => objects.Elements().Where(o => (string)o.Attribute("id") == "Job");
    }
}
