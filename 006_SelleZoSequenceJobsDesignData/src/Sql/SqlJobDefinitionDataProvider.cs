/*
 * Stores and loads job definitions through stored procedures on the database access object
 * inherited from the base class. Writes build a command, add typed parameters from a
 * JobDefinitionMetadata and execute it without reading results. Reads execute a reader and turn
 * each row into metadata through one shared mapping method, so every query depends on the
 * procedures returning the same column names.
 */
using System;
using System.Collections.Generic;
using System.Data;
using SelleZo.Sequence.Data;

namespace SelleZo.Sequence.Jobs.Design.Data.Sql
{
    internal sealed class SqlJobDefinitionDataProvider : JobDefinitionDataProvider
    {
        internal SqlJobDefinitionDataProvider()
        {
        }

        internal override void AddJobDefinition(JobDefinitionMetadata jobDefinition)
        {
            // The using block disposes the command after execution, even if execution throws.
            using (var command = Provider.CreateStoredProcCommand("spJobs_AddJobDefinition"))
            {
                command.AddInParameter("@jobDefinitionId", DbType.Guid, jobDefinition.Id);
                // Name and host name are sized at 50 characters and the description at 1000; the
                // three XML fields are sent as DbType.Xml without a size.
                command.AddInParameter("@jobDefinitionName", DbType.String, 50, jobDefinition.Name);
                command.AddInParameter("@jobHostName", DbType.String, 50, jobDefinition.HostName);
                command.AddInParameter("@jobDefinitionDescription", DbType.String, 1000, jobDefinition.Description);
                command.AddInParameter("@settingsXml", DbType.Xml, jobDefinition.SettingsXml);
                command.AddInParameter("@commandXml", DbType.Xml, jobDefinition.CommandXml);
                command.AddInParameter("@triggerXml", DbType.Xml, jobDefinition.TriggerXml);
                Provider.ExecuteNonQuery(command);
            }
        }

        internal override void DeleteJobDefinition(Guid jobId)
        {
            using (var command = Provider.CreateStoredProcCommand("spJobs_DeleteJobDefinition"))
            {
                command.AddInParameter("@jobDefinitionId", DbType.Guid, jobId);
                Provider.ExecuteNonQuery(command);
            }
        }

        internal override JobDefinitionMetadata GetJobDefinition(Guid jobDefinitionId)
        {
            // Only the first row is read, and an unknown id yields null. The reader is disposed
            // both on the return inside the block and on the fall-through.
            using (var reader = Provider.ExecuteReader(CommandType.StoredProcedure, "spJobs_GetJobDefinition", Provider.CreateInParameter("@jobDefinitionId", DbType.Guid, jobDefinitionId)))
            {
                if (reader.Read())
                {
                    return CreateJobDefinitionMetadataFromReader(reader);
                }
            }
            return null;
        }

        internal override JobDefinitionMetadata GetJobDefinition(string name)
        {
            // Same pattern as the id lookup, keyed by name; if several rows match, only the first
            // is mapped.
            using (var reader = Provider.ExecuteReader(CommandType.StoredProcedure, "spJobs_GetJobDefinitionByName", Provider.CreateInParameter("@jobName", DbType.String, name)))
            {
                if (reader.Read())
                {
                    return CreateJobDefinitionMetadataFromReader(reader);
                }
            }
            return null;
        }

        internal override IList<JobDefinitionMetadata> GetJobDefinitions()
        {
            // The list is created before the query, so a result with no rows returns an empty list
            // rather than null.
            List<JobDefinitionMetadata> jobDefinitions = new List<JobDefinitionMetadata>();
            using (var reader = Provider.ExecuteReader(CommandType.StoredProcedure, "spJobs_GetJobDefinitions"))
            {
                while (reader.Read())
                {
                    var jobDefinition = CreateJobDefinitionMetadataFromReader(reader);
                    jobDefinitions.Add(jobDefinition);
                }
            }
            return jobDefinitions;
        }

        internal override IList<JobDefinitionMetadata> GetJobDefinitions(string jobHostName)
        {
            List<JobDefinitionMetadata> jobDefinitions = new List<JobDefinitionMetadata>();
            // Unlike the parameterless overload, the command is built explicitly so the host name
            // parameter can be sized at 50. The reader is closed before the command is disposed.
            using (var command = Provider.CreateStoredProcCommand("spJobs_GetJobDefinitionsByHostName"))
            {
                command.AddInParameter("@jobHostName", DbType.String, 50, jobHostName);
                using (var reader = Provider.ExecuteReader(command))
                {
                    while (reader.Read())
                    {
                        var jobDefinition = CreateJobDefinitionMetadataFromReader(reader);
                        jobDefinitions.Add(jobDefinition);
                    }
                }
            }
            return jobDefinitions;
        }

        internal override void UpdateJobDefinition(JobDefinitionMetadata jobDefinition)
        {
            using (var command = Provider.CreateStoredProcCommand("spJobs_UpdateJobDefinition"))
            {
                // Host name is not passed here, so an update cannot change the host a definition
                // belongs to. Every other column written by AddJobDefinition is sent again in
                // full.
                command.AddInParameter("@jobDefinitionId", DbType.Guid, jobDefinition.Id);
                command.AddInParameter("@jobDefinitionName", DbType.String, 50, jobDefinition.Name);
                command.AddInParameter("@jobDefinitionDescription", DbType.String, 1000, jobDefinition.Description);
                command.AddInParameter("@settingsXml", DbType.Xml, jobDefinition.SettingsXml);
                command.AddInParameter("@commandXml", DbType.Xml, jobDefinition.CommandXml);
                command.AddInParameter("@triggerXml", DbType.Xml, jobDefinition.TriggerXml);
                Provider.ExecuteNonQuery(command);
            }
        }

        /// <summary>
        /// Maps one row by column name into a new metadata object. UpdatedAt is only read here,
        /// since neither write method sends it.
        /// </summary>
        private JobDefinitionMetadata CreateJobDefinitionMetadataFromReader(System.Data.IDataReader reader)
        {
            return new JobDefinitionMetadata
            {
                Id = reader.Get<Guid>("fldGuid"),
                Name = reader.Get<string>("fldName"),
                HostName = reader.Get<string>("fldHostName"),
                Description = reader.Get<string>("fldDescription"),
                SettingsXml = reader.Get<string>("fldSettingsXml"),
                CommandXml = reader.Get<string>("fldCommandXml"),
                TriggerXml = reader.Get<string>("fldTriggerXml"),
                UpdatedAt = reader.Get<DateTime>("fldUpdatedAt")
            };
        }
    }
}
