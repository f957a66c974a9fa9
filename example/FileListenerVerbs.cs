/*
 * Three verbs around the file listener designer. One opens and closes a job host built from
 * App.config and prints what it registered, and one prints the activity designer's allowed
 * commands and its default job definition. The third fetches the hosted designer page, fills the
 * parsed form fields from its five arguments, posts the form back with the save button and prints
 * the page's result.
 */
using System;
using System.Configuration;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using SelleZo.Sequence.Design.Web.UI;
using SelleZo.Sequence.Files.Jobs.Design.Web.UI.Activities;
using SelleZo.Sequence.Jobs.Design;

namespace Example
{
    /// <summary>
    /// The host's part for the file listener designer: the job host, the activity designer, and the
    /// designer view in the web designer page.
    /// </summary>
    internal static class FileListenerVerbs
    {
        internal static int JobHost()
        {
            var host = new JobHost(ConfigurationManager.AppSettings);
            host.Open();
            Console.WriteLine("opened {0} component(s); registered commands: {1}", host.Components.Count, string.Join(", ", host.Context.CommandTypes.Select(t => t.FullName)));
            host.Close();
            Console.WriteLine("closed");
            return 0;
        }

        internal static int Activity()
        {
            var designer = new FileListenerActivityDesigner();
            Console.WriteLine("allowed commands: " + string.Join(", ", designer.Commands.Select(t => t.FullName)));
            Console.WriteLine("default job definition: " + JsonConvert.SerializeObject(designer.CreateJobDefinition(), Formatting.Indented, new StringEnumConverter()));
            return 0;
        }

        internal static int Designer(string[] args)
        {
            if (args.Length != 5)
            {
                Console.WriteLine("usage: designer <connection> <sourcePath> <pattern> <duplicate> <acknowledge>");
                return 2;
            }
            var host = DesignerHost.Instance;
            var page = host.Get("Default.aspx");
            var fields = DesignerHost.Fields(page);
            Console.WriteLine("form shows:");
            // Names starting with two underscores are ASP.NET's hidden state fields. They stay in
            // the dictionary for the post but are not printed.
            foreach (var field in fields.Where(f => !f.Key.StartsWith("__")))
            {
                Console.WriteLine("  {0} = {1}", field.Key, field.Value);
            }
            Set(fields, "ConnectionNameTextBox", args[0]);
            Set(fields, "SourcePathTextBox", args[1]);
            Set(fields, "SearchPatternTextBox", args[2]);
            // A dropdown posts an option's value, not its text, so the shown text is mapped to its
            // value first. Text that matches no option is posted as given.
            Set(fields, "DuplicateDetectionMethodDropDownList", Option(page, "DuplicateDetectionMethodDropDownList", args[3]));
            Set(fields, "AcknowledgeActionDropDownList", Option(page, "AcknowledgeActionDropDownList", args[4]));
            // Putting the button's name among the posted fields is what makes ASP.NET raise its
            // Click handler on the postback.
            fields["SaveButton"] = "Save";
            Console.WriteLine(DesignerHost.Result(host.Post("Default.aspx", DesignerHost.Encode(fields))));
            return 0;
        }

        /// <summary>
        /// Single throws when no field name, or more than one, ends with nameEnd. A suffix is used
        /// because the posted names carry their containers' prefixes.
        /// </summary>
        static void Set(System.Collections.Generic.Dictionary<string, string> fields, string nameEnd, string value) =>
            fields[fields.Keys.Single(k => k.EndsWith(nameEnd))] = value;

        /// <summary>
        /// The value of the option shown with this text, or the text itself when it is a value.
        /// </summary>
        static string Option(string page, string nameEnd, string text) =>
            DesignerHost.Options(DesignerHost.Select(page, nameEnd)).FirstOrDefault(o => o.Value == text).Key ?? text;
    }
}
