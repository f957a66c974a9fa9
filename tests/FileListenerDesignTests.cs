/*
 * Tests the file listener's design side through its entry points: a job host that builds its
 * component from a factory type named in settings, the command web designer, the designer view
 * that DesignerHost renders from Default.aspx and takes back on a post, and the activity
 * designer's default job definition. The view tests read the page's form fields into a dictionary
 * keyed by posted control name, change some, post them with the Save button and compare the text
 * the host gives back, which starts with saved or refused.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using Example;
using SelleZo.Sequence.Design.Web;
using SelleZo.Sequence.Files.Jobs.Design.Web;
using SelleZo.Sequence.Files.Jobs.Design.Web.UI.Activities;
using SelleZo.Sequence.Files.Jobs.ObjectModel;
using SelleZo.Sequence.Jobs.Design;
using SelleZo.Sequence.Jobs.ObjectModel;
using Xunit;

namespace Enterprise.Tests
{
    public class FileListenerDesignTests
    {
        [Fact]
        public void JobHostLoadsTheComponentWhichRegistersTheCommand()
        {
            // The setting key is JobHost.FactoryPrefix plus a free name; its value is the
            // assembly-qualified factory type the host loads its component from.
            var host = new JobHost(new NameValueCollection { { JobHost.FactoryPrefix + "FileListener", "SelleZo.Sequence.Files.Jobs.Design.FileListenerJobHostComponentFactory, SelleZo.Sequence.Files.Jobs.Design" } });

            host.Open();
            var component = (JobHostComponent)host.Components.Single();

            Assert.True(component.IsOpen);
            // Opening registers FileListenerCommand as the context's only command type; closing
            // the host closes the component again.
            Assert.Equal(new[] { typeof(FileListenerCommand) }, host.Context.CommandTypes);
            host.Close();
            Assert.False(component.IsOpen);
        }

        [Fact]
        public void WebDesignerHasAViewForTheDefaultWindowOnly()
        {
            // Only the default window has a view, so the Properties window gets null.
            Assert.Null(new FileListenerCommandWebDesigner().GetView(WebDesignerWindowType.Properties));
            // The posted field names carry the View$ prefix of the view inside the page.
            Assert.Contains("View$SourcePathTextBox", DesignerHost.Fields(DesignerHost.Instance.Get("Default.aspx")).Keys);
        }

        /// <summary>
        /// Fills every view field, picks duplicate detection value 3 and the Delete action, and
        /// includes the Save button's field so the post runs the save; only the connection and the
        /// source path vary between calls.
        /// </summary>
        static string Save(string connection, string sourcePath)
        {
            var page = DesignerHost.Instance.Get("Default.aspx");
            var fields = DesignerHost.Fields(page);
            fields["View$ConnectionNameTextBox"] = connection;
            fields["View$SourcePathTextBox"] = sourcePath;
            fields["View$SearchPatternTextBox"] = "*.csv";
            fields["View$DuplicateDetectionMethodDropDownList"] = "3";
            fields["View$AcknowledgeActionDropDownList"] = "Delete";
            fields["SaveButton"] = "Save";
            return DesignerHost.Result(DesignerHost.Instance.Post("Default.aspx", DesignerHost.Encode(fields)));
        }

        [Fact]
        public void DesignerViewShowsTheCommandSavesTheFormAndWiresThePicker()
        {
            var page = DesignerHost.Instance.Get("Default.aspx");
            var fields = DesignerHost.Fields(page);

            // A fresh page shows the view's defaults: connection Incoming, duplicate detection
            // value 1 and the Move action.
            Assert.Equal("Incoming", fields["View$ConnectionNameTextBox"]);
            Assert.Equal("1", fields["View$DuplicateDetectionMethodDropDownList"]);
            Assert.Equal("Move", fields["View$AcknowledgeActionDropDownList"]);
            // The picker button's onclick must open the modal dialog and copy its answer val into
            // the connection text box, whose client id View_ConnectionNameTextBox uses _ where the
            // posted name uses $.
            var button = System.Text.RegularExpressions.Regex.Match(page, @"<input[^>]*View\$ConnectionNameButton[^>]*>").Value;
            Assert.Contains("showModalDialog", DesignerHost.Attribute(button, "onclick"));
            Assert.Contains("View_ConnectionNameTextBox.value = val", DesignerHost.Attribute(button, "onclick"));
            // The saved JSON shows dropdown value 3 stored by name as Checksum, with the other
            // fields as posted.
            Assert.Equal("saved: {\"ConnectionName\":\"Incoming\",\"SourcePath\":\"/data\",\"SearchPattern\":\"*.csv\",\"DuplicateDetectionMethod\":\"Checksum\",\"AcknowledgeAction\":\"Delete\"}", Save("Incoming", "/data"));
        }

        [Fact]
        public void SourcePathIsRequiredOnlyForAKnownConnectionOtherThanAzureBlobStorage()
        {
            // An empty source path is refused for Incoming but accepted for Archive and for a name
            // the host does not know; going by the test's name, Archive is the Azure Blob Storage
            // connection.
            Assert.StartsWith("refused", Save("Incoming", ""));
            Assert.StartsWith("saved", Save("Archive", ""));
            Assert.StartsWith("saved", Save("Unknown", ""));
        }

        [Fact]
        public void ActivityDesignerAllowsTheListenerAndGivesADefaultDefinition()
        {
            var designer = new FileListenerActivityDesigner();

            // With no trigger set, the designer builds a start trigger delayed 15 minutes, never
            // ending and with a repetition, plus a 30-minute execution limit.
            var definition = designer.CreateJobDefinition();

            Assert.Equal(new[] { typeof(FileListenerCommand) }, designer.Commands);
            var trigger = (StartTrigger)definition.Trigger;
            Assert.Equal(TimeSpan.FromMinutes(15), trigger.Delay);
            Assert.Equal(DateTime.MaxValue, trigger.EndBoundary);
            Assert.NotNull(trigger.Repetition);
            Assert.Equal(TimeSpan.FromMinutes(30), definition.ExecutionTimeLimit);
        }

        [Fact]
        public void ActivityDesignerLeavesAnExistingTriggerAsItIs()
        {
            var existing = new StartTrigger { Delay = TimeSpan.FromMinutes(1) };

            var definition = new FileListenerActivityDesigner { Trigger = existing }.CreateJobDefinition();

            // A given trigger is kept as the same instance and left unchanged: no repetition is
            // added and the execution limit stays zero.
            Assert.Same(existing, definition.Trigger);
            Assert.Null(existing.Repetition);
            Assert.Equal(TimeSpan.Zero, definition.ExecutionTimeLimit);
        }
    }
}
