/*
 * Web form view that edits a job definition's file listener command. On first load it binds the
 * acknowledge action list and copies the command's connection, path, pattern and enum settings
 * into the controls; SaveTo later writes them back, creating the command if absent. Before
 * rendering, the connection button is wired to a modal wizard that fills the connection box, and a
 * server validator requires a source path for resolved connections that are not Azure blob
 * storage.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using SelleZo.Sequence.Design.Web.UI;
using SelleZo.Sequence.Files.Jobs.ObjectModel;
using SelleZo.Sequence.Jobs.Design.Web;
using SelleZo.Sequence.Files.Transfer.Design.Web.UI;
using SelleZo.Sequence.Files.Transfer.Design;
using SelleZo.Sequence.Jobs.ObjectModel;
using SelleZo.Sequence.Jobs;
using SelleZo.Sequence.Files.Transfer;

namespace SelleZo.Sequence.Files.Jobs.Design.Web.UI
{
    /// <summary>
    /// Defines the default UI for designing a file listener job.
    /// </summary>
    public class FileListenerCommandDesignerView : JobDefinitionDesignerView
    {
        protected Panel ConnectionPanel;
        protected TextBox ConnectionNameTextBox;
        protected Button ConnectionNameButton;
        protected Panel SourcePathPanel;
        protected TextBox SourcePathTextBox;
        protected TextBox SearchPatternTextBox;
        protected DropDownList AcknowledgeActionDropDownList;
        protected DropDownList DuplicateDetectionMethodDropDownList;

        /// <summary>
        /// Kept in view state so the flag survives postbacks; OnLoad uses it to fill the controls
        /// from the definition once, so user edits on later posts are not overwritten.
        /// </summary>
        private bool Initialized { get { return ViewState.Get("Initialized", false); } set { ViewState.Set<bool>("Initialized", value); } }

        #region IJobDefinitionDesignerView

        /// <summary>
        /// Overridden to saves the current display to definition.
        /// </summary>
        protected override void SaveTo(JobDefinition definition)
        {
            if (definition.Command == null)
            {
                definition.Command = new FileListenerCommand();
            }
            var command = definition.Command as FileListenerCommand;
            DuplicateDetectionMethod duplicate;
            // The parse result is ignored: an unparsable selection leaves the enum at its zero
            // value, and Enum.TryParse accepts either a member name or a numeric string.
            Enum.TryParse(DuplicateDetectionMethodDropDownList.SelectedValue, out duplicate);
            AcknowledgeAction acknowledge;
            Enum.TryParse(AcknowledgeActionDropDownList.SelectedValue, out acknowledge);
            command.ConnectionName = ConnectionNameTextBox.Text;
            command.SourcePath = SourcePathTextBox.Text;
            command.SearchPattern = SearchPatternTextBox.Text;
            command.DuplicateDetectionMethod = duplicate;
            command.AcknowledgeAction = acknowledge;
        }

        #endregion

        #region Life-time

        /// <summary>
        /// Overridden to initializes view display.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (!Initialized)
            {
                var definition = Definition;
                // Bound from the enum members, so the item values are the member names that the
                // selection below matches against.
                AcknowledgeActionDropDownList.DataSource = Enum.GetValues(typeof(AcknowledgeAction)).Cast<AcknowledgeAction>();
                AcknowledgeActionDropDownList.DataBind();
                if (definition != null)
                {
                    var command = definition.Command as FileListenerCommand;
                    if (command != null)
                    {
                        ConnectionNameTextBox.Text = command.ConnectionName;
                        SourcePathTextBox.Text = command.SourcePath;
                        SearchPatternTextBox.Text = command.SearchPattern;
                        // The duplicate detection list is matched on the enum's integer value,
                        // e.g. a member valued 2 selects the item "2", whereas the acknowledge
                        // list below is matched by member name.
                        DuplicateDetectionMethodDropDownList.TrySetSelectedValue(((int)command.DuplicateDetectionMethod).ToString());
                        AcknowledgeActionDropDownList.TrySetSelectedValue(command.AcknowledgeAction.ToString());
                    }
                }
                Initialized = true;
            }
        }

        /// <summary>
        /// Overridden to initialize client-side references.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // Reassigned on each render using the text box's current client ID; the callback
            // copies a defined dialog result into the connection box and returns false.
            ConnectionNameButton.OnClientClick = ScriptManager.GetCurrent(Page).GetShowModalDialogReference(new FileTransferConnectionsWizardOptions(this)
            {
                ClientValueControl = ConnectionNameTextBox.ClientID,
                ClientCallback = "function(val) { if (val != undefined) { " + ConnectionNameTextBox.ClientID + ".value = val; } return false; }"
            });
        }

        #endregion

        #region Events

        /// <summary>
        /// Passes when the connection name is blank or does not resolve; e.g. a resolved
        /// AzureBlobStorage connection with an empty path is valid, while any other resolved type
        /// with a blank path fails.
        /// </summary>
        protected void OnSourcePathServerValidate(object source, ServerValidateEventArgs args)
        {
            args.IsValid = true;
            FileTransferConnectionDefinition connectionDefinition;
            if (!String.IsNullOrWhiteSpace(ConnectionNameTextBox.Text)
                && FileTransferConnectionDefinition.TryGetConnection(this, ConnectionNameTextBox.Text, out connectionDefinition)
                && connectionDefinition.ConnectionType != "AzureBlobStorage"
                && String.IsNullOrWhiteSpace(SourcePathTextBox.Text))
            {
                args.IsValid = false;
            }
        }

        #endregion
    }
}
