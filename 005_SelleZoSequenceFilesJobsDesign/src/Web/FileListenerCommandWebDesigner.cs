using SelleZo.Sequence.ComponentModel;
using SelleZo.Sequence.Files.Jobs.ObjectModel;
using SelleZo.Sequence.Jobs.Design.Web;
using SelleZo.Sequence.Jobs.ObjectModel;
using SelleZo.Sequence.Design.Web;

namespace SelleZo.Sequence.Files.Jobs.Design.Web
{
    /// <summary>
    /// Defines a web designer class for managing <see cref="FileListenerCommand" />
    /// objects at design-time.
    /// </summary>
    public class FileListenerCommandWebDesigner : CommandWebDesigner<FileListenerCommand>
    {
        /// <summary>
        /// Overridden to retrieve the web UI for this component.
        /// </summary>
        /// <returns>content object or <c>null</c>.</returns>
        public override object GetView(WebDesignerWindowType viewType)
        {
            // Only the default window has a view; every other window type gets null, so callers
            // must handle a missing view.
            if (viewType == WebDesignerWindowType.Default)
            {
                var svc = Host.GetService<IControlLoaderService>();
                // The control path is resolved by the host's loader service, so moving the .ascx
                // file means updating this string.
                return svc.LoadControl(@"~/Web/UI/Files/Jobs/FileListenerCommandDesignerView.ascx");
            }
            return null;
        }
    }
}
