/*
 * Entry point that takes the first argument as the verb, passes the remaining arguments to that
 * verb's handler and returns its exit code. An exception from a handler prints its message and
 * returns 1, and a missing or unknown verb prints the verb list and returns 2. The job and source
 * control verbs share one engine, built from App.config on first use.
 */
using System;
using System.Configuration;
using System.Linq;
using SelleZo.Sequence.Runtime;

namespace Example
{
    /// <summary>
    /// The host's part for the hosted parts and libraries: one short verb per job group.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no arguments the verb is null, which matches no case and reaches the verb list.
            var verb = args.FirstOrDefault();
            var rest = args.Skip(1).ToArray();
            try
            {
                switch (verb)
                {
                    case "comprehend": return AwsVerbs.Comprehend(rest);
                    case "rekognition": return AwsVerbs.Rekognition(rest);
                    case "translate": return AwsVerbs.Translate(rest);
                    case "jobs": return JobVerbs.Run(rest);
                    case "sourcecontrol": return SourceControlVerbs.Run();
                    case "jobhost": return FileListenerVerbs.JobHost();
                    case "activity": return FileListenerVerbs.Activity();
                    case "designer": return FileListenerVerbs.Designer(rest);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }
            Console.WriteLine("verbs: comprehend language|entities|keyphrases|sentiment <languageCode> <text>, rekognition <image file>, translate <source> <target> <text>, jobs add|get|list|update|delete ..., sourcecontrol (commands on standard input), jobhost, activity, designer <connection> <sourcePath> <pattern> <duplicate> <acknowledge>");
            return 2;
        }

        /// <summary>
        /// Created on the first read of Engine and reused after that.
        /// </summary>
        static WorkflowEngine engine;

        /// <summary>
        /// The engine built from the example's App.config settings.
        /// </summary>
        internal static WorkflowEngine Engine => engine ?? (engine = new WorkflowEngine(ConfigurationManager.AppSettings));

        internal static void Print(object value)
        {
            // Strings print as they are. Any other value, null included, is written by Json.NET as
            // indented JSON.
            Console.WriteLine(value as string ?? Newtonsoft.Json.JsonConvert.SerializeObject(value, Newtonsoft.Json.Formatting.Indented));
        }
    }
}
