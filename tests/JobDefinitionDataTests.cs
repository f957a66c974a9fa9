/*
 * Round-trips job definition metadata through the data provider that the workflow engine builds
 * from the program's app settings, checking add, lookup by id and by name, listing by host, update
 * and delete. Every definition gets a new id and a randomized name, and the host-specific listing
 * uses a randomized host, so the tests do not depend on rows that earlier runs left in the shared
 * store.
 */
using System;
using System.Configuration;
using System.Linq;
using SelleZo.Sequence.Jobs.Design;
using SelleZo.Sequence.Runtime;
using Xunit;

namespace Enterprise.Tests
{
    public class JobDefinitionDataTests
    {
        /// <summary>
        /// The engine creates the provider from the setting "dataProvider:" plus the interface's
        /// full name, and throws if that setting is missing; each test instance builds its own
        /// engine and provider.
        /// </summary>
        readonly IJobDefinitionDataProvider provider = new WorkflowEngine(ConfigurationManager.AppSettings).GetDataProviderWithCheck<IJobDefinitionDataProvider>();

        JobDefinitionMetadata Add(string host)
        {
            // Names are "job" plus 20 hex digits, 23 characters in all, so repeated adds do not
            // collide on name.
            var definition = new JobDefinitionMetadata
            {
                Id = Guid.NewGuid(),
                Name = "job" + Guid.NewGuid().ToString("N").Substring(0, 20),
                HostName = host,
                Description = "description",
                CommandXml = "<command />",
                TriggerXml = "<trigger />"
            };
            provider.AddJobDefinition(definition);
            return definition;
        }

        [Fact]
        public void AddedDefinitionIsFoundByIdAndByName()
        {
            var added = Add("host");

            var byId = provider.GetJobDefinition(added.Id);
            Assert.Equal(added.Name, byId.Name);
            Assert.Equal("host", byId.HostName);
            Assert.Equal("<command />", byId.CommandXml);
            // The test never sets UpdatedAt, so the store fills it in on add.
            Assert.True(byId.UpdatedAt > DateTime.MinValue);
            Assert.Equal(added.Id, provider.GetJobDefinition(added.Name).Id);
        }

        [Fact]
        public void ListByHostHoldsOnlyThatHostsDefinitions()
        {
            var host = "h" + Guid.NewGuid().ToString("N").Substring(0, 12);
            var first = Add(host);
            var other = Add("other");

            // Only the one definition added under the fresh host comes back for it, while the
            // unfiltered list also holds the other host's definition.
            Assert.Equal(new[] { first.Id }, provider.GetJobDefinitions(host).Select(d => d.Id));
            Assert.Contains(provider.GetJobDefinitions(), d => d.Id == other.Id);
        }

        [Fact]
        public void UpdateChangesTheDefinitionButNotItsHost()
        {
            var added = Add("host");
            added.Name = "renamed" + Guid.NewGuid().ToString("N").Substring(0, 12);
            added.Description = "changed";
            added.HostName = "elsewhere";

            provider.UpdateJobDefinition(added);

            var updated = provider.GetJobDefinition(added.Id);
            Assert.Equal(added.Name, updated.Name);
            Assert.Equal("changed", updated.Description);
            // Name and description change, but HostName keeps its added value.
            Assert.Equal("host", updated.HostName);
        }

        [Fact]
        public void DeletedOrUnknownDefinitionIsNull()
        {
            var added = Add("host");

            provider.DeleteJobDefinition(added.Id);

            Assert.Null(provider.GetJobDefinition(added.Id));
            // A deleted id and a name never added both give null rather than throwing.
            Assert.Null(provider.GetJobDefinition("no such job " + Guid.NewGuid()));
        }
    }
}
