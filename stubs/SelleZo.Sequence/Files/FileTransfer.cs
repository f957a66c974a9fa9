// Stand-in for the platform's file transfer connections: the connections the web application's
// settings define (appSettings "fileTransferConnection:<name>" = connection type), and the options
// of the host's connection picker dialog.
using System.Web.Configuration;
using System.Web.UI;
using SelleZo.Sequence.Design.Web;

namespace SelleZo.Sequence.Files.Transfer
{
    public class FileTransferConnectionDefinition
    {
        public const string SettingPrefix = "fileTransferConnection:";

        public string ConnectionType { get; private set; }

        public static bool TryGetConnection(Control control, string name, out FileTransferConnectionDefinition connection)
        {
            var type = WebConfigurationManager.AppSettings[SettingPrefix + name];
            connection = type == null ? null : new FileTransferConnectionDefinition { ConnectionType = type };
            return connection != null;
        }
    }
}

namespace SelleZo.Sequence.Files.Transfer.Design
{
    public static class FileTransferDesignPages
    {
        /// <summary>
        /// The host's connection picker; it takes the current connection name at the end.
        /// </summary>
        public const string ConnectionsWizard = "~/Files/Transfer/ConnectionsWizard.aspx?connection=";
    }
}

namespace SelleZo.Sequence.Files.Transfer.Design.Web.UI
{
    public class FileTransferConnectionsWizardOptions : ModalDialogOptions
    {
        public FileTransferConnectionsWizardOptions(Control owner) : base(owner, Design.FileTransferDesignPages.ConnectionsWizard)
        {
        }

        /// <summary>
        /// Client id of the input whose value the wizard starts from.
        /// </summary>
        public string ClientValueControl { get; set; }

        public override string Arguments => "encodeURIComponent(document.getElementById('" + ClientValueControl + "').value)";
    }
}
