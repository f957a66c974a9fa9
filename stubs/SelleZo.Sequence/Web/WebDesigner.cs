// Stand-in for the platform's web designer: command designers, designer views hosted in the
// host's page, activity designers, and the page helpers the views call.
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using SelleZo.Sequence.Jobs;
using SelleZo.Sequence.Jobs.ObjectModel;

namespace SelleZo.Sequence.ComponentModel
{
    public static class ServiceProviderExtensions
    {
        public static T GetService<T>(this IServiceProvider provider) where T : class => (T)provider.GetService(typeof(T));
    }
}

namespace SelleZo.Sequence.Design.Web
{
    public enum WebDesignerWindowType
    {
        Default,
        Properties,
        Help
    }

    /// <summary>
    /// Loads a user control of the host's web application by its virtual path.
    /// </summary>
    public interface IControlLoaderService
    {
        Control LoadControl(string virtualPath);
    }

    /// <summary>
    /// What the host shows in a modal dialog, and the client function that gets its answer.
    /// </summary>
    public abstract class ModalDialogOptions
    {
        protected ModalDialogOptions(Control owner, string url)
        {
            Url = owner.ResolveClientUrl(url);
        }

        public string Url { get; }
        public string ClientCallback { get; set; }
        public virtual string Arguments => null;
    }
}

namespace SelleZo.Sequence.Design.Web.UI
{
    public static class WebUIExtensions
    {
        public static T Get<T>(this StateBag state, string key, T defaultValue) => state[key] is T value ? value : defaultValue;

        public static void Set<T>(this StateBag state, string key, T value) => state[key] = value;

        public static bool TrySetSelectedValue(this ListControl list, string value)
        {
            if (list.Items.FindByValue(value) == null) return false;
            list.SelectedValue = value;
            return true;
        }

        /// <summary>
        /// Client script that opens the dialog modally and hands its answer to the callback, whose
        /// result the script returns.
        /// </summary>
        public static string GetShowModalDialogReference(this ScriptManager scriptManager, Design.Web.ModalDialogOptions options)
        {
            var url = HttpUtility.JavaScriptStringEncode(options.Url);
            var arguments = options.Arguments ?? "''";
            return "return (" + (options.ClientCallback ?? "function(val) { return false; }") + ")(window.showModalDialog('" + url + "' + " + arguments + ", null, 'dialogWidth:640px;dialogHeight:480px'));";
        }
    }
}

namespace SelleZo.Sequence.Jobs.Design.Web
{
    public interface IJobDefinitionDesignerView
    {
        JobDefinition Definition { get; set; }
        void SaveTo(JobDefinition definition);
    }

    /// <summary>
    /// A designer view of a job definition; the host calls SaveTo when the user saves.
    /// </summary>
    public abstract class JobDefinitionDesignerView : UserControl, IJobDefinitionDesignerView
    {
        public JobDefinition Definition { get; set; }

        protected abstract void SaveTo(JobDefinition definition);

        void IJobDefinitionDesignerView.SaveTo(JobDefinition definition) => SaveTo(definition);
    }

    public abstract class CommandWebDesigner<T> where T : JobCommand
    {
        /// <summary>
        /// The designer host, which serves IControlLoaderService among others.
        /// </summary>
        public IServiceProvider Host { get; set; }

        public virtual object GetView(Sequence.Design.Web.WebDesignerWindowType viewType) => null;
    }

    public abstract class JobListenerActivityDesigner
    {
        public virtual Type[] Commands => new Type[0];

        /// <summary>
        /// A trigger the activity already carries; the definition starts from it.
        /// </summary>
        public Trigger Trigger { get; set; }

        public virtual JobDefinition CreateJobDefinition() => new JobDefinition { Trigger = Trigger };
    }
}
