/*
 * Drives the setup program's MainForm end to end under Windows Forms. Each test writes a manifest
 * and component folders into a fresh temp directory, opens the setup window on a shared UI thread,
 * dismisses every message box, waits for the install to end, inspects the window and then clicks
 * Close. Results are checked in the files the install leaves: the XML store named by
 * sequenceStore, the log under Shared/Logs, the copied dlls and the templates. RunSetup blocks the
 * test thread until the window closes, and every callback it is given runs on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using SelleZo.Drareria.Setup;
using Xunit;

namespace Enterprise.Tests
{
    public class SetupTests
    {
        /// <summary>
        /// Static, so all tests in the class share one id; each test still gets its own root and
        /// store.
        /// </summary>
        static readonly Guid SpaceId = Guid.NewGuid();
        /// <summary>
        /// A new temp directory for each test instance, so files from one test never show up in
        /// another.
        /// </summary>
        readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "setup-" + Guid.NewGuid().ToString("N"))).FullName;
        readonly NameValueCollection settings;

        public SetupTests()
        {
            // dllDeploymentLocations lists two targets split by a semicolon, jobsHost is the host
            // that jobs are mapped to on import, and sequenceStore is the XML file the tests read
            // back.
            settings = new NameValueCollection
            {
                { "sharedResourcesPath", Path.Combine(root, "Shared") },
                { "dllDeploymentLocations", Path.Combine(root, "Web") + ";" + Path.Combine(root, "Jobs") },
                { "jobsHost", "TargetHost" },
                { "minImportTimeOut", "60" },
                { "userId", "7" },
                { "sequenceStore", Path.Combine(root, "store.xml") },
            };
            // Both deployment targets must exist before the install copies Orders.dll into them.
            Directory.CreateDirectory(Path.Combine(root, "Web", "bin"));
            Directory.CreateDirectory(Path.Combine(root, "Jobs"));
        }

        string Manifest(bool withPackage)
        {
            // CreateDirectory returns the Packages folder, so Parent gives the Orders component
            // folder.
            var orders = Directory.CreateDirectory(Path.Combine(root, "Orders", "Packages")).Parent.FullName;
            Directory.CreateDirectory(Path.Combine(orders, "Dlls"));
            File.WriteAllText(Path.Combine(orders, "Dlls", "Orders.dll"), "dll");
            // Without a package, the manifest still names orders.zip, which is then missing.
            if (withPackage)
            {
                using (var zip = ZipFile.Open(Path.Combine(orders, "Packages", "orders.zip"), ZipArchiveMode.Create))
                using (var writer = new StreamWriter(zip.CreateEntry("objects.xml").Open()))
                {
                    // The package's objects.xml holds the workflow space with SpaceId, permission
                    // and role-assignment entries, and job Nightly on SourceHost, which the
                    // install maps to jobsHost.
                    writer.Write("<objects><object id='WorkflowSpace' workflowSpaceId='" + SpaceId + "' name='Orders' /><object id='Permissions' remove='False' />" +
                        "<object id='RoleAssignments' remove='False' /><object id='Job' name='Nightly' jobHost='SourceHost' /></objects>");
                }
            }
            var templates = Path.Combine(root, "Templates", "Tpl");
            Directory.CreateDirectory(Path.Combine(templates, "ActivityTemplate", "Approve"));
            Directory.CreateDirectory(Path.Combine(templates, "DiagramTemplate", "Approve"));
            File.WriteAllText(Path.Combine(templates, "ActivityTemplate", "Approve", "approve.xml"), "<a/>");
            File.WriteAllText(Path.Combine(templates, "DiagramTemplate", "Approve", "approve.xml"), "<d/>");
            var manifest = Path.Combine(root, "manifest.xml");
            // Two component designs: Orders, with category 10 Finance at level 1 and its zip found
            // by WorkflowspaceId under Packages; and Templates, activity-only, whose Tpl folder
            // holds one activity and one diagram template.
            new XElement("DrareriaSetup", new XElement("Components",
                new XElement("ComponentDesign", new XAttribute("Name", "Orders"), new XAttribute("ActivityOnly", false),
                    new XElement("Component", new XAttribute("Name", "Orders"), new XAttribute("Location", orders),
                        new XElement("Category", new XAttribute("CategoryId", 10), new XAttribute("Name", "Finance"), new XAttribute("Description", "d"), new XAttribute("ParentId", 0), new XAttribute("Level", 1)),
                        new XElement("Workflows", new XElement("Workflow", new XAttribute("WorkflowspaceId", SpaceId), new XAttribute("ZipFileName", "orders.zip"), new XAttribute("Location", "Packages"))))),
                new XElement("ComponentDesign", new XAttribute("Name", "Templates"), new XAttribute("ActivityOnly", true),
                    new XElement("Component", new XAttribute("Name", "Templates"), new XAttribute("Location", Path.Combine(root, "Templates")),
                        new XElement("TemplateActivities", new XAttribute("Location", "Tpl")))))).Save(manifest);
            return manifest;
        }

        /// <summary>
        /// Depth first, with each child ahead of its own descendants: a form holding a panel that
        /// holds a bar yields panel, then bar.
        /// </summary>
        static IEnumerable<Control> All(Control control) => control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        /// <summary>
        /// Shared by all tests and built once by UiThread.
        /// </summary>
        static Control ui;

        /// <summary>
        /// One UI thread for all the setup windows: Mono's Windows Forms posts every worker's
        /// progress through a control made on the first UI thread, which must keep pumping.
        /// </summary>
        static Control UiThread()
        {
            if (ui == null)
            {
                var ready = new ManualResetEvent(false);
                var thread = new Thread(() =>
                {
                    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                    ui = new Control();
                    // CreateControl makes the handle now, so BeginInvoke on it works from other
                    // threads as soon as ready is set.
                    ui.CreateControl();
                    ready.Set();
                    // Runs the message loop with no main form, so it keeps pumping for every later
                    // setup window.
                    Application.Run();
                }) { IsBackground = true };
                // Windows Forms needs a single-threaded apartment.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                ready.WaitOne();
            }
            return ui;
        }

        /// <summary>
        /// Shows the setup window until the install has ended, clicking away each message box as
        /// a user would; hands the window to whenEnded, then clicks its Close button.
        /// </summary>
        List<string> RunSetup(string manifest, Action<MainForm> whenEnded)
        {
            var messages = new List<string>();
            var closed = new ManualResetEvent(false);
            // The window is made and shown on the UI thread; the test thread only waits on closed.
            UiThread().BeginInvoke(new Action(() =>
            {
                var form = new MainForm(settings, manifest);
                var timer = new System.Windows.Forms.Timer { Interval = 200 };
                timer.Tick += (sender, e) =>
                {
                    // Any open form other than the setup window is taken for a message box: its
                    // title is recorded and its first button is clicked, one box per tick.
                    var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
                    if (dialog != null)
                    {
                        messages.Add(dialog.Text);
                        dialog.Controls.OfType<Button>().First().PerformClick();
                    }
                    else if (All(form).OfType<ProgressBar>().Single().Style == ProgressBarStyle.Continuous)
                    {
                        timer.Stop();
                        whenEnded(form);
                        // whenEnded reads the controls before Close is clicked, while they are
                        // still live.
                        All(form).OfType<Button>().Single(b => b.Text == "Close").PerformClick();
                    }
                };
                form.FormClosed += (sender, e) => closed.Set();
                // Polling starts only once the window is shown.
                form.Shown += (sender, e) => timer.Start();
                form.Show();
            }));
            // Fails the test if the window has not closed within two minutes, so the run does not
            // hang.
            Assert.True(closed.WaitOne(TimeSpan.FromMinutes(2)), "the setup window did not close");
            // messages is filled on the UI thread, and closed is set only after the last tick, so
            // the list is complete here.
            return messages;
        }

        [Fact]
        public void InstallImportsPackagesFilesCategoriesAndCopiesDllsAndTemplates()
        {
            var manifest = Manifest(true);
            var bar = default(ProgressBar);

            var messages = RunSetup(manifest, form => bar = All(form).OfType<ProgressBar>().Single());

            // The first install raises exactly one message box, and the bar ends full.
            Assert.Single(messages);
            Assert.Equal(bar.Maximum, bar.Value);
            var store = XElement.Load(settings["sequenceStore"]);
            // The store holds the workflow space and the Finance category linked to it, both by
            // SpaceId.
            Assert.Equal(SpaceId, (Guid)store.Element("workflowSpace").Attribute("id"));
            Assert.Equal(SpaceId, (Guid)store.Element("category").Element("workflowSpace").Attribute("id"));
            // The first run writes exactly one log file.
            var log = File.ReadAllText(Directory.GetFiles(Path.Combine(root, "Shared", "Logs")).Single());
            Assert.Contains("Create of workflow space", log);
            Assert.Contains("Removed: Permissions", log);
            Assert.Contains("Removed: RoleAssignments", log);
            Assert.Contains("Job Nightly mapped from host SourceHost to host TargetHost", log);
            Assert.True(File.Exists(Path.Combine(root, "Web", "bin", "Orders.dll")));
            Assert.True(File.Exists(Path.Combine(root, "Jobs", "Orders.dll")));
            Assert.True(File.Exists(Path.Combine(root, "Shared", "Components", "Workflows", "ActivityTemplates", "System", "Approve", "approve.xml")));
            Assert.True(File.Exists(Path.Combine(root, "Shared", "Components", "Workflows", "DiagramElementTemplates", "System", "Approve", "approve.xml")));

            var text = "";
            // A second install of the same manifest finds the category on the server and updates
            // the space instead of creating it; the category still holds only one link to the
            // space.
            RunSetup(manifest, form => text = All(form).OfType<RichTextBox>().Single().Text);

            Assert.Contains("Category Finance found on the server.", text);
            Assert.Contains(Directory.GetFiles(Path.Combine(root, "Shared", "Logs")), f => File.ReadAllText(f).Contains("Update of workflow space"));
            Assert.Single(XElement.Load(settings["sequenceStore"]).Element("category").Elements("workflowSpace"));
        }

        /// <summary>
        /// Mono's Windows Forms swallows the error that the install screen raises on the UI thread,
        /// so the test sees what the user sees.
        /// </summary>
        [Fact]
        public void MissingPackageShowsTheRedPanelInsteadOfTheBar()
        {
            var panels = new List<Panel>();
            var bar = default(ProgressBar);

            // Both controls are captured in the callback and read after the window closes.
            var messages = RunSetup(Manifest(false), form => { panels = All(form).OfType<Panel>().ToList(); bar = All(form).OfType<ProgressBar>().Single(); });

            // With the zip missing, no message box appears, the only panel turns red, the bar is
            // hidden and no store file is written.
            Assert.Empty(messages);
            Assert.Equal(Color.Red, panels.Single().BackColor);
            Assert.False(bar.Visible);
            Assert.False(File.Exists(settings["sequenceStore"]));
        }

        [Fact]
        public void CloseButtonClosesTheWindowWithoutAskingOnceTheInstallHasEnded()
        {
            // Both start at the value that fails, so the asserts pass only if the callback ran.
            var confirmation = true;
            var inside = false;

            var messages = RunSetup(Manifest(true), form =>
            {
                confirmation = form.ShowCloseConfirmation;
                var close = All(form).OfType<Button>().Single(b => b.Text == "Close");
                // The Close button's bounds go to screen coordinates and back into the form's
                // client coordinates, and then must lie inside the client rectangle.
                inside = form.ClientRectangle.Contains(form.RectangleToClient(close.RectangleToScreen(close.ClientRectangle)));
            });

            Assert.False(confirmation);
            Assert.True(inside, "the Close button lies outside the window");
            // The one message box of the install has an empty title.
            Assert.Equal(new[] { "" }, messages);
        }
    }
}
