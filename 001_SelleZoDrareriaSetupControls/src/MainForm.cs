using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SelleZo.Drareria.Setup.Controls;
using SelleZo.Drareria.Setup.Model;
using SelleZo.Sequence.Runtime;

namespace SelleZo.Drareria.Setup
{
    /// <summary>
    /// The setup's main window: it holds the install screen, which reads what to install and where
    /// from here. The values come from the program's settings and from the components manifest.
    /// </summary>
    public class MainForm : Form
    {
        public MainForm(NameValueCollection settings, string manifestPath)
        {
            User = new SequencePrincipal(int.Parse(settings["userId"] ?? "1"), settings["userName"] ?? Environment.UserName);
            Engine = new WorkflowEngine(settings);
            SharedResourcesPath = FullPath(settings["sharedResourcesPath"] ?? "Shared");
            MinImportTimeOut = int.Parse(settings["minImportTimeOut"] ?? "600");
            DllDeploymentLocations = (settings["dllDeploymentLocations"] ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(FullPath).ToList();
            JobsHost = new DrareriaJobsHost { FldName = settings["jobsHost"] };
            ListComponents = DrareriaSetupManifest.Load(manifestPath).Components;

            Text = "Setup";
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            Controls.Add(new Progress());
        }

        public SequencePrincipal User { get; }
        public IWorkflowEngine Engine { get; }
        public string SharedResourcesPath { get; }
        public int MinImportTimeOut { get; }
        public List<DrareriaComponentDesign> ListComponents { get; }
        public List<string> DllDeploymentLocations { get; }
        public DrareriaJobsHost JobsHost { get; }

        /// <summary>
        /// While the install is not finished, closing the setup asks the user first.
        /// </summary>
        public bool ShowCloseConfirmation { get; set; } = true;

        /// <summary>
        /// Cancels the setup: closes the window, once the user confirms while that is asked.
        /// </summary>
        public void Cancel()
        {
            if (!ShowCloseConfirmation || MessageBox.Show(this, "The setup is not finished. Do you want to cancel it?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                Close();
            }
        }

        static string FullPath(string path) => Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path));
    }
}
