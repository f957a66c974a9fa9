/*
 * A jobs verb that runs one add, get, list, update or delete on the engine's job definition
 * provider and prints the result. After each change the definition is read back from the provider,
 * so the printout shows what is stored. A definition the provider doesn't return prints as "No job
 * definition found."
 */
using System;
using System.Collections.Generic;
using SelleZo.Sequence.Jobs.Design;

namespace Example
{
    /// <summary>
    /// Job definition verbs, through the engine's IJobDefinitionDataProvider.
    /// </summary>
    internal static class JobVerbs
    {
        internal static int Run(string[] args)
        {
            var provider = Program.Engine.GetDataProviderWithCheck<IJobDefinitionDataProvider>();
            // Each case also checks the argument count, so a known word with the wrong count falls
            // through to the usage text and returns 2.
            switch (args.Length > 0 ? args[0] : null)
            {
                case "add" when args.Length == 4:
                    var definition = new JobDefinitionMetadata { Id = Guid.NewGuid(), Name = args[1], HostName = args[2], Description = args[3] };
                    provider.AddJobDefinition(definition);
                    Print(provider.GetJobDefinition(definition.Id));
                    return 0;
                case "get" when args.Length == 2:
                    // An argument that parses as a Guid is looked up by id, and any other argument
                    // by name; for example, "Nightly" is looked up as a name.
                    Print(Guid.TryParse(args[1], out var id) ? provider.GetJobDefinition(id) : provider.GetJobDefinition(args[1]));
                    return 0;
                case "list" when args.Length <= 2:
                    Print(args.Length == 2 ? provider.GetJobDefinitions(args[1]) : provider.GetJobDefinitions());
                    return 0;
                case "update" when args.Length == 4:
                    // Guid.Parse throws on a malformed id, and Program.Main prints the message. An
                    // unknown id skips the update and prints the not-found line.
                    var existing = provider.GetJobDefinition(Guid.Parse(args[1]));
                    if (existing != null)
                    {
                        existing.Name = args[2];
                        existing.Description = args[3];
                        provider.UpdateJobDefinition(existing);
                        existing = provider.GetJobDefinition(existing.Id);
                    }
                    Print(existing);
                    return 0;
                case "delete" when args.Length == 2:
                    provider.DeleteJobDefinition(Guid.Parse(args[1]));
                    // The deleted id is read back, and a null from the provider prints the
                    // not-found line.
                    Print(provider.GetJobDefinition(Guid.Parse(args[1])));
                    return 0;
            }
            Console.WriteLine("usage: jobs add <name> <host> <description> | get <id or name> | list [host] | update <id> <name> <description> | delete <id>");
            return 2;
        }

        /// <summary>
        /// A null single result becomes an empty array, so both overloads share one printout.
        /// </summary>
        static void Print(JobDefinitionMetadata definition) => Print(definition == null ? new JobDefinitionMetadata[0] : new[] { definition });

        static void Print(IList<JobDefinitionMetadata> definitions)
        {
            if (definitions.Count == 0)
            {
                Console.WriteLine("No job definition found.");
            }
            foreach (var d in definitions)
            {
                Console.WriteLine("{0}  {1}  host={2}  \"{3}\"  updated {4:u}", d.Id, d.Name, d.HostName, d.Description, d.UpdatedAt);
            }
        }
    }
}
