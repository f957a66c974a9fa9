/*
 * Command-line verbs that call the three AWS wrappers with keys and region from the environment
 * and print each result through Program.Print, as a string or as indented JSON. Each verb returns
 * 0 after printing a result, or prints its usage and returns 2 when the arguments don't fit.
 */
using System;
using System.IO;
using Mibezo.Drareria.Orchestration.Aws.Comprehend;
using Mibezo.Drareria.Orchestration.Aws.Rekognition;
using Mibezo.Drareria.Orchestration.Aws.Translator;

namespace Example
{
    /// <summary>
    /// Verbs of the three AWS wrappers; keys and region come from AWS_ACCESS_KEY_ID,
    /// AWS_SECRET_ACCESS_KEY and AWS_REGION.
    /// </summary>
    internal static class AwsVerbs
    {
        /// <summary>
        /// These three properties read the environment on every use. A missing key or secret gives
        /// an empty string, and a missing region falls back to us-east-1.
        /// </summary>
        static string Key => Environment.GetEnvironmentVariable("AWS_ACCESS_KEY_ID") ?? "";
        static string Secret => Environment.GetEnvironmentVariable("AWS_SECRET_ACCESS_KEY") ?? "";
        static string Region => Environment.GetEnvironmentVariable("AWS_REGION") ?? "us-east-1";

        internal static int Comprehend(string[] args)
        {
            var comprehend = new Comprehend();
            // Exactly three arguments are required, so language detection still takes a language
            // code in args[1] that it ignores. Any other count switches on null and falls through
            // to the usage text.
            switch (args.Length == 3 ? args[0] : null)
            {
                case "language": Program.Print(comprehend.DetectDominantLanguage(Key, Secret, Region, args[2])); return 0;
                case "entities": Program.Print(comprehend.DetectEntities(Key, Secret, Region, args[1], args[2])); return 0;
                case "keyphrases": Program.Print(comprehend.DetectKeyPhrases(Key, Secret, Region, args[1], args[2])); return 0;
                case "sentiment": Program.Print(comprehend.DeteSentiment(Key, Secret, Region, args[1], args[2])); return 0;
            }
            Console.WriteLine("usage: comprehend language|entities|keyphrases|sentiment <languageCode> <text>");
            return 2;
        }

        internal static int Rekognition(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: rekognition <image file>");
                return 2;
            }
            // The whole image file is read into memory and sent as bytes. A missing file throws,
            // and Program.Main prints the exception's message.
            Program.Print(new AwsRekognition().DetectText(Key, Secret, Region, File.ReadAllBytes(args[0])));
            return 0;
        }

        internal static int Translate(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("usage: translate <source> <target> <text>");
                return 2;
            }
            Program.Print(new AwsTranslator().TranslateText(Key, Secret, Region, args[0], args[1], args[2]));
            return 0;
        }
    }
}
