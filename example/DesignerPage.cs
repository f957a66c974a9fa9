/*
 * An ASP.NET page that builds the file listener designer view in OnInit and binds it to an
 * in-memory job definition. When the save button posts back and the page is valid, it writes the
 * view's values into that definition and shows the command as JSON. The page is its own designer
 * host, and it returns itself for IControlLoaderService and null for any other service.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using SelleZo.Sequence.Design.Web;
using SelleZo.Sequence.Files.Jobs.Design.Web;
using SelleZo.Sequence.Files.Jobs.ObjectModel;
using SelleZo.Sequence.Jobs;
using SelleZo.Sequence.Jobs.Design.Web;

namespace Example
{
    /// <summary>
    /// The host's designer page (web/Default.aspx): it shows the file listener designer view for a
    /// job definition and, when the user saves a valid form, saves the view into the definition.
    /// </summary>
    public class DesignerPage : Page, IServiceProvider, IControlLoaderService
    {
        protected PlaceHolder ViewHolder;
        protected Button SaveButton;
        protected Literal Result;

        /// <summary>
        /// A new page instance handles each request, so this preset definition is built afresh
        /// every time and a save changes only that request's copy.
        /// </summary>
        readonly JobDefinition definition = new JobDefinition
        {
            Command = new FileListenerCommand
            {
                ConnectionName = "Incoming",
                SourcePath = "/inbox",
                SearchPattern = "*.xml",
                DuplicateDetectionMethod = DuplicateDetectionMethod.FileName,
                AcknowledgeAction = AcknowledgeAction.Move
            }
        };
        IJobDefinitionDesignerView view;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            var designer = new FileListenerCommandWebDesigner { Host = this };
            var control = (Control)designer.GetView(WebDesignerWindowType.Default);
            // The fixed ID keeps the view's child control names the same on the GET and on the
            // postback, so posted fields map back to the same controls.
            control.ID = "View";
            view = (IJobDefinitionDesignerView)control;
            view.Definition = definition;
            ViewHolder.Controls.Add(control);
            SaveButton.Click += (sender, args) =>
            {
                if (IsValid)
                {
                    view.SaveTo(definition);
                    // The JSON is HTML-encoded because a Literal writes its text as raw markup.
                    // StringEnumConverter writes the enums by name.
                    Result.Text = HttpUtility.HtmlEncode("saved: " + JsonConvert.SerializeObject(definition.Command, new StringEnumConverter()));
                }
                else
                {
                    Result.Text = "refused: the source path is required.";
                }
            };
        }

        object IServiceProvider.GetService(Type serviceType) => serviceType == typeof(IControlLoaderService) ? this : null;
    }
}
