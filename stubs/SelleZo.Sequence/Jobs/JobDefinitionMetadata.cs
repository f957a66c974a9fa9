// Stand-in for the platform's job definition storage contract, which data provider plug-ins implement.
using System;
using System.Collections.Generic;

namespace SelleZo.Sequence.Jobs.Design
{
    public class JobDefinitionMetadata
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string HostName { get; set; }
        public string Description { get; set; }
        public string SettingsXml { get; set; }
        public string CommandXml { get; set; }
        public string TriggerXml { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    public interface IJobDefinitionDataProvider
    {
        void AddJobDefinition(JobDefinitionMetadata jobDefinition);
        void DeleteJobDefinition(Guid jobId);
        JobDefinitionMetadata GetJobDefinition(Guid jobId);
        JobDefinitionMetadata GetJobDefinition(string name);
        IList<JobDefinitionMetadata> GetJobDefinitions();
        IList<JobDefinitionMetadata> GetJobDefinitions(string jobHostName);
        void UpdateJobDefinition(JobDefinitionMetadata jobDefinition);
    }
}
