/*
 * Defines the base for job definition storage. The interface methods forward unchanged to internal
 * abstract members that a subclass implements. The database access those members use is created
 * from configuration. Initialize must run before any other call, because it is the only place the
 * provider field is set.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using SelleZo.Sequence.Data;

namespace SelleZo.Sequence.Jobs.Design.Data
{
    internal abstract class JobDefinitionDataProvider : IJobDefinitionDataProvider, IDataProvider
    {
        /// <summary>
        /// Stays null until IDataProvider.Initialize assigns it; subclasses read it through
        /// Provider.
        /// </summary>
        DataProvider provider;

        protected DataProvider Provider => provider;

        void IDataProvider.Initialize(NameValueCollection config)
        {
            provider = DataProviderFactory.Create(config);
        }
        
        /// <summary>
        /// The interface members are explicit, so they are reachable only through an interface
        /// reference. Each passes its arguments straight to the matching abstract member and
        /// returns its result.
        /// </summary>
        void IJobDefinitionDataProvider.AddJobDefinition(JobDefinitionMetadata jobDefinition)
        {
            AddJobDefinition(jobDefinition);
        }

        void IJobDefinitionDataProvider.DeleteJobDefinition(Guid jobId)
        {
            DeleteJobDefinition(jobId);
        }

        JobDefinitionMetadata IJobDefinitionDataProvider.GetJobDefinition(Guid jobId)
        {
            return GetJobDefinition(jobId);
        }

        JobDefinitionMetadata IJobDefinitionDataProvider.GetJobDefinition(string name)
        {
            return GetJobDefinition(name);
        }

        IList<JobDefinitionMetadata> IJobDefinitionDataProvider.GetJobDefinitions()
        {
            return GetJobDefinitions();
        }

        IList<JobDefinitionMetadata> IJobDefinitionDataProvider.GetJobDefinitions(string jobHostName)
        {
            return GetJobDefinitions(jobHostName);
        }

        void IJobDefinitionDataProvider.UpdateJobDefinition(JobDefinitionMetadata jobDefinition)
        {
            UpdateJobDefinition(jobDefinition);
        }

        internal abstract void AddJobDefinition(JobDefinitionMetadata jobDefinition);

        internal abstract void DeleteJobDefinition(Guid jobId);

        internal abstract JobDefinitionMetadata GetJobDefinition(Guid jobDefinitionId);

        internal abstract JobDefinitionMetadata GetJobDefinition(string name);

        internal abstract IList<JobDefinitionMetadata> GetJobDefinitions();

        internal abstract IList<JobDefinitionMetadata> GetJobDefinitions(string jobHostName);

        internal abstract void UpdateJobDefinition(JobDefinitionMetadata jobDefinition);
    }
}
