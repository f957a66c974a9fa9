using System;
using System.Linq;

namespace Example
{
    /// <summary>
    /// The host's part for the hosted parts and libraries: one short verb per job group.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var verb = args.FirstOrDefault();
            var rest = args.Skip(1).ToArray();
            try
            {
                switch (verb)
                {
                    case "comprehend": return AwsVerbs.Comprehend(rest);
                    case "rekognition": return AwsVerbs.Rekognition(rest);
                    case "translate": return AwsVerbs.Translate(rest);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }
            Console.WriteLine("verbs: comprehend language|entities|keyphrases|sentiment <languageCode> <text>, rekognition <image file>, translate <source> <target> <text>");
            return 2;
        }

        internal static void Print(object value)
        {
            Console.WriteLine(value as string ?? Newtonsoft.Json.JsonConvert.SerializeObject(value, Newtonsoft.Json.Formatting.Indented));
        }
    }
}
