/*
 * Reads commands from standard input one line at a time and runs each against the engine's source
 * control and design services, on one in-memory workflow that the workflow command builds. Each
 * command echoes its line first, and a thrown exception prints as "refused" without ending the
 * loop. Elements are found by name among the workflow, its activities and its forms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SelleZo.Sequence;
using SelleZo.Sequence.Activities;
using SelleZo.Sequence.Forms;
using SelleZo.Sequence.Runtime;
using SelleZo.Sequence.SourceControl;

namespace Example
{
    /// <summary>
    /// The host's part for source control: one command a line from standard input, on workflows
    /// this verb creates in the engine, with SourceControlService started from App.config.
    /// </summary>
    internal static class SourceControlVerbs
    {
        const string Usage = "commands: workflow <name> <activity>... (form:<name> for a FormActivity), user <id>, rename <element> <new name>, add <activity>, remove <activity>, checkout|undo <element> [-r], checkin <element> [-r] [label] [description], status, mine, cangetversion, versions <element>, getversion <element> <version or label> [-r], show";

        /// <summary>
        /// Set by the workflow command. The commands that need a workflow (all but user and the
        /// usage text) throw while it is null, and the loop prints that as refused.
        /// </summary>
        static Workflow workflow;

        internal static int Run()
        {
            // Starts as user 1, and the user command replaces this principal between lines.
            Thread.CurrentPrincipal = new SequencePrincipal(1, "user1");
            var engine = Program.Engine;
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                Console.WriteLine("> " + line);
                try
                {
                    Execute(engine, words);
                }
                catch (Exception ex)
                {
                    // Catching here keeps the loop reading, so a refused command doesn't stop the
                    // rest of the input.
                    Console.WriteLine("refused: " + ex.Message);
                }
            }
            return 0;
        }

        static void Execute(WorkflowEngine engine, string[] words)
        {
            // The user id is read again for each command, so it follows any earlier user command.
            var service = engine.GetServiceWithCheck<ISourceControlService>();
            var design = engine.GetServiceWithCheck<IWorkflowDesignService>();
            var userId = engine.GetCurrentUser().UserId;
            // The -r flag may appear anywhere and is removed before the positional arguments are
            // read. For example, "checkin A -r v1 note" gives element A, label v1, description
            // "note" and recursive true.
            var recursive = words.Contains("-r");
            var args = words.Where(w => w != "-r").ToArray();
            switch (args[0])
            {
                case "workflow":
                    workflow = new Workflow { Name = args[1] };
                    foreach (var name in args.Skip(2))
                    {
                        // A word "form:Name" adds a form named NameForm and a FormActivity called
                        // Name that refers to it by id; for example, "form:Order" adds form
                        // OrderForm and activity Order.
                        if (name.StartsWith("form:"))
                        {
                            var form = new Form { Name = name.Substring(5) + "Form" };
                            workflow.Forms.Add(form);
                            workflow.Activities.Add(new FormActivity { Name = name.Substring(5), FormId = form.Id });
                        }
                        else
                        {
                            workflow.Activities.Add(new Activity { Name = name });
                        }
                    }
                    engine.GetService<WorkflowDefinitionService>().AddWorkflow(workflow);
                    Show();
                    break;
                case "user":
                    Thread.CurrentPrincipal = new SequencePrincipal(int.Parse(args[1]), "user" + args[1]);
                    break;
                case "rename":
                    using (var context = design.RequestEditContext(Find(args[1])))
                    {
                        context.RootWorkflowElement.Name = args[2];
                        context.SubmitChanges();
                    }
                    Show();
                    break;
                case "add":
                case "remove":
                    // The activity list is changed on the workflow while its edit context is open.
                    // The cast throws when the name belongs to the workflow or to a form.
                    using (var context = design.RequestEditContext(workflow))
                    {
                        if (args[0] == "add") workflow.Activities.Add(new Activity { Name = args[1] });
                        else workflow.Activities.Remove((Activity)Find(args[1]));
                        context.SubmitChanges();
                    }
                    Show();
                    break;
                case "checkout":
                    service.CheckOut(Find(args[1]), userId, recursive);
                    Status(service);
                    break;
                case "undo":
                    service.UndoCheckOut(Find(args[1]), userId, recursive);
                    Show();
                    Status(service);
                    break;
                case "checkin":
                    // The third argument, if there is one, is the label, and the words after it
                    // are joined with spaces into the description. Without them the label is null
                    // and the description is empty.
                    service.CheckIn(Find(args[1]), userId, args.ElementAtOrDefault(2), string.Join(" ", args.Skip(3)), recursive);
                    Status(service);
                    break;
                case "status":
                    Status(service);
                    break;
                case "mine":
                    Console.WriteLine("  checked out by user " + userId + ": " + string.Join(", ", service.GetCheckedoutByUser(workflow, userId).Select(e => e.Name)));
                    break;
                case "cangetversion":
                    foreach (var item in service.GetCanGetVersionRecursive(workflow, userId))
                    {
                        Console.WriteLine("  {0}: checked out {1} by {2}, new {3}", NameOf(item.WorkflowElementId), item.IsCheckedOut, item.CheckedOutByUserId, item.IsNewWorkflowElement);
                    }
                    break;
                case "versions":
                    foreach (var version in service.GetVersions(workflow.Id, Find(args[1])))
                    {
                        Console.WriteLine("  version {0} label '{1}' '{2}' by {3} at {4:u}", version.VersionId, version.LabelName, version.Description, version.UserDisplayName, version.CheckInDate);
                    }
                    break;
                case "getversion":
                    // A number is taken as a version id with no label, and any other word as a
                    // label with version id 0. For example, "getversion A 3" asks for version 3,
                    // and "getversion A release" asks for the label "release".
                    var byNumber = int.TryParse(args[2], out var versionId);
                    service.GetVersion(Find(args[1]), userId, versionId, byNumber ? null : args[2], recursive);
                    Show();
                    break;
                case "show":
                    Show();
                    break;
                default:
                    Console.WriteLine(Usage);
                    break;
            }
        }

        /// <summary>
        /// The workflow comes first, so Find returns it over an activity or form with the same
        /// name.
        /// </summary>
        static IEnumerable<WorkflowElement> Elements() =>
            new WorkflowElement[] { workflow }.Concat(workflow.Activities).Concat(workflow.Forms);

        static WorkflowElement Find(string name) =>
            Elements().FirstOrDefault(e => e.Name == name) ?? throw new ArgumentException("No element named " + name + ".");

        /// <summary>
        /// An id that is no longer among the elements prints as deleted, with the id in place of a
        /// name.
        /// </summary>
        static string NameOf(Guid id) => Elements().FirstOrDefault(e => e.Id == id)?.Name ?? "(deleted " + id + ")";

        static void Show()
        {
            Console.WriteLine("  workflow " + workflow.Name + ": " + string.Join(", ", workflow.Activities.Select(a => a.Name + (a is FormActivity f && f.Form != null ? " [" + f.Form.Name + "]" : ""))));
        }

        static void Status(ISourceControlService service)
        {
            // Only elements that the service reports as checked out are listed, each with the id
            // of the user who holds it.
            Console.WriteLine("  checked out: " + string.Join(", ", service.GetWorkflowElementsStatus(workflow).Values.Where(s => s.IsCheckedOut).Select(s => s.WorkflowElement.Name + " by " + s.CheckedOutByUserId)));
        }
    }
}
