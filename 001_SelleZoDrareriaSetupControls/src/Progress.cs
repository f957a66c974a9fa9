/*
 * Runs a setup import on a background worker and shows its progress as a scrolling text log. When
 * the control loads, the worker goes through each component in the parent form's list. An
 * activity-only component has its template folders copied into the shared System template folders.
 * Any other component has each workflow package imported, with permissions stripped, job hosts
 * remapped and the workflow space filed under its category. Every step posts one log line back to
 * the UI thread, and a completion handler either confirms success or marks the progress bar red
 * and rethrows the error.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

using SelleZo.Drareria.Setup.Model;
using SelleZo.Sequence;
using SelleZo.Sequence.Deployment;
using System.ComponentModel;
using System.Threading;
using System.IO;
using System.Xml;
using System.Reflection;
using System.Transactions;
using SelleZo.Sequence.Runtime;
using SelleZo.Sequence.Administration;
using System.Linq;
using SelleZo.Sequence.Deployment.Mappings;
using SelleZo.Sequence.Utility;

namespace SelleZo.Drareria.Setup.Controls
{
    public partial class Progress : UserControl
    {
        /// <summary>
        /// Parent form. It supplies the engine, the user, paths, settings and the component list,
        /// and is set in Progress_Load before the worker starts.
        /// </summary>
        private MainForm form;
        private BackgroundWorker installer;
        /// <summary>
        /// Log file names taken from each import definition, in the order the workflows are
        /// imported.
        /// </summary>
        private List<string> logFiles;

        public Progress()
        {
            // WorkerReportsProgress must be true, or each ReportProgress call in the work methods
            // throws InvalidOperationException.
            InitializeComponent();
            installer = new BackgroundWorker();
            installer.DoWork += Installer_DoWork;
            installer.RunWorkerCompleted += Installer_RunWorkerCompleted;
            installer.WorkerReportsProgress = true;
            installer.ProgressChanged += Installer_ProgressChanged;

            logFiles = new List<string>();
        }
        
        private void Progress_Load(object sender, EventArgs e)
        {
            // The parent is cast with as, so this is null unless the control sits on a MainForm.
            // It must be set before RunWorkerAsync, because Installer_DoWork reads it at once.
            form = this.ParentForm as MainForm;
            installer.RunWorkerAsync();
        }

        private void Installer_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Every message is sent with a fixed percentage of 100, so only UserState carries
            // information here. The handler runs on the thread that started the worker, so it can
            // touch txtLog directly. Each line rewrites the whole Text, and then the caret moves
            // to the end so the newest line scrolls into view.
            txtLog.Text += (e.UserState as String) + "\n";
            txtLog.SelectionStart = txtLog.Text.Length;
            txtLog.ScrollToCaret();
        }

        private void Installer_DoWork(object sender, DoWorkEventArgs e)
        {
            // Sets the principal on the worker thread itself, so the engine services called from
            // this thread run as the form's user.
            System.Threading.Thread.CurrentPrincipal = form.User;
            IDeploymentService deploymentService = form.Engine.GetService<IDeploymentService>();
            IAdministrationService adminService = form.Engine.GetServiceWithCheck<IAdministrationService>();
            IWorkflowDefinitionService defService = form.Engine.GetService<IWorkflowDefinitionService>();
            ImportType importType = ImportType.Create;
            ImportDefinitions importDef = null;
            

            BackgroundWorker bcg = sender as BackgroundWorker;

            // Fixed destination folders under the shared resources path. Activity-only components
            // copy their templates into these two folders.
            string activityTemplatePath = Path.Combine(form.SharedResourcesPath, @"Components\Workflows\ActivityTemplates\System");
            string diagramTemplatePath = Path.Combine(form.SharedResourcesPath, @"Components\Workflows\DiagramElementTemplates\System");

            // Both values are taken as seconds and the larger one wins. For example, a
            // MinImportTimeOut of 300 and a CommandTimeout of 30 give a 300-second scope timeout.
            TimeSpan timeSpan = TimeSpan.FromSeconds(Math.Max(form.MinImportTimeOut, ConfigUtil.GetDatabase().CommandTimeout));
            
            foreach (DrareriaComponentDesign item in form.ListComponents)
            {
                // Suppress runs this component's work with no ambient transaction. Each component
                // gets its own scope with the same timeout.
                using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Suppress, timeSpan))
                {
                    bcg.ReportProgress(100, "Start Importing " + item.Component.Name);
                    bcg.ReportProgress(100, "-------------------------------------------");
                    // The component's Location is resolved against the folder of the running
                    // assembly. If Location is already an absolute path, Path.Combine returns it
                    // unchanged.
                    var basePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), item.Component.Location);
                    bcg.ReportProgress(100, "BasePath for workflow batch " + item.Component.Name + " : " + basePath);

                    // An activity-only component copies only its ActivityTemplate and
                    // DiagramTemplate folders into the shared System template folders. A missing
                    // source folder is logged and its copy skipped.
                    if (item.ActivityOnly)
                    {
                        string templateActivityPath = Path.Combine(basePath, Path.Combine( item.Component.TemplateActivities.Location , "ActivityTemplate"));
                        
                        bcg.ReportProgress(100, "Template Activity Source Path : " + templateActivityPath);

                        if (!Directory.Exists(templateActivityPath))
                        {
                            bcg.ReportProgress(100, "Failed to install Template Diagram for " + item.Name + ". Source Directory \"" + templateActivityPath + "\" for diagram template does not exists.");
                        }
                        else
                        {
                            bcg.ReportProgress(100, "Copying templateActivity files");
                            CopyDirectoryContent(templateActivityPath, activityTemplatePath, bcg);
                        }

                        templateActivityPath = Path.Combine(basePath, Path.Combine(item.Component.TemplateActivities.Location, "DiagramTemplate"));

                        bcg.ReportProgress(100, "Template Diagram Source Path : " + templateActivityPath);

                        if (!Directory.Exists(templateActivityPath))
                        {
                            bcg.ReportProgress(100, "Source Directory \"" + templateActivityPath + "\" for diagram template does not exists. Failed to install template Daigram for " + item.Name);
                        }
                        else
                        {
                            bcg.ReportProgress(100, "Copying templateDiagram files");
                            CopyDirectoryContent(templateActivityPath, diagramTemplatePath, bcg);
                        }
                    }
                    else
                    {
                        // Each workflow follows the same order: choose the import mode, read the
                        // package XML, strip permissions, build definitions, map job hosts,
                        // import, then file it under a category.
                        foreach (DrareriaWorkflow workflow in item.Component.Workflows)
                        {
                            importType = ImportType.Create;
                            // The mode is Update when the engine already has a workflow space with
                            // this id, and Create otherwise. It is reset for every workflow so no
                            // earlier choice carries over.
                            if (defService.WorkflowSpaces.Any(w => w.Id == workflow.WorkflowspaceId))
                            {
                                importType = ImportType.Update;
                            }

                            bcg.ReportProgress(100, "Importing " + workflow.ZipFileName + ". WorkflowSpaceID : " + workflow.WorkflowspaceId.ToString());

                            // FileInfo.FullName turns the combined, possibly relative path into an
                            // absolute one before it goes to the deployment service.
                            string path = new FileInfo(Path.Combine(basePath, Path.Combine(workflow.Location, workflow.ZipFileName))).FullName;
                            bcg.ReportProgress(100, "Package Path for workflow " + workflow.ZipFileName + " : " + path);
                            bcg.ReportProgress(100, "Getting XML for " + workflow.ZipFileName);
                            // The object list is always read in Create mode. The chosen importType
                            // is applied later, in CreateImportDefinitions.
                            string xml = deploymentService.GetObjectsListFromPackage(path, ImportType.Create);
                            XmlDocument doc = new XmlDocument();
                            doc.LoadXml(xml);
                            bcg.ReportProgress(100, "Removing permission " + workflow.ZipFileName);
                            // Any element whose id attribute is Permissions gets remove set to
                            // "True". An element without a remove attribute is left as it is.
                            foreach (XmlNode node in doc.SelectNodes("//*[@id = 'Permissions']"))
                            {
                                if (node.Attributes["remove"] != null)
                                {
                                    node.Attributes["remove"].Value = bool.TrueString;
                                }
                            }

                            // The same change is made for RoleAssignments elements, so the edited
                            // XML asks for neither permissions nor role assignments to be kept.
                            foreach (XmlNode node in doc.SelectNodes("//*[@id = 'RoleAssignments']"))
                            {
                                if (node.Attributes["remove"] != null)
                                {
                                    node.Attributes["remove"].Value = bool.TrueString;
                                }
                            }
                            
                            xml = doc.OuterXml;

                            bcg.ReportProgress(100, "Generating definition for " + workflow.ZipFileName);
                            importDef = deploymentService.CreateImportDefinitions(xml, path, form.SharedResourcesPath, importType); 

                            // Must run after the definitions exist and before Import, since it
                            // rewrites their job host mappings.
                            MapJobsHost(deploymentService, importDef, bcg, workflow);

                            // These settings are applied after the mapping, so they hold for the
                            // Import call that follows.
                            importDef.OverwriteExistingFiles = false;
                            importDef.SetIgnoreMissingExtensions(true);
                            bcg.ReportProgress(100, "Definition generated for " + workflow.ZipFileName);
                            bcg.ReportProgress(100, "Log file name from definition : " + importDef.LogFile);
                            logFiles.Add(importDef.LogFile);

                            try
                            {
                                bcg.ReportProgress(100, "Importing " + workflow.ZipFileName);
                               deploymentService.Import(importDef);
                            }
                            catch (DeploymentException ex)
                            {
                                // A DeploymentException whose message contains "Incorrect import
                                // mode." (case ignored) is swallowed, and the workflow still goes
                                // on to ManageCategory. Every other exception ends DoWork and
                                // reaches RunWorkerCompleted as e.Error.
                                if (ex.Message.IndexOf("Incorrect import mode.", StringComparison.OrdinalIgnoreCase) == -1)
                                {
                                    throw ex;
                                }
                            }
                            catch (Exception ex)
                            {
                                throw ex;
                            }

                            ManageCategory(adminService, bcg, item, workflow);

                            bcg.ReportProgress(100, "\n");
                        }

                    }

                    // This check runs for both component kinds. A Dlls folder under basePath is
                    // deployed whether the component is activity-only or not.
                    if (Directory.Exists(Path.Combine(basePath, "Dlls")))
                    {
                        DeployDlls(Path.Combine(basePath, "Dlls"), form.DllDeploymentLocations, bcg);
                    }

                    // Reached only when nothing above threw. An exception skips this call and
                    // stops the loop, so later components are not processed.
                    scope.Complete();
                    bcg.ReportProgress(100, "\n\n");
                }
            }

        }

        /// <summary>
        /// Copies every .dll in dllPath into each deployment location, overwriting any file with
        /// the same name. If a location has a bin subfolder, the files go there; otherwise they go
        /// into the location itself.
        /// </summary>
        private void DeployDlls(string dllPath, List<string> dllDeploymentLocations, BackgroundWorker bcg)
        {
            foreach (string path in dllDeploymentLocations)
            {
                bcg.ReportProgress(100, "Deploying dll(s) in " + path + ".");

                foreach (string dllFile in Directory.GetFiles(dllPath, "*.dll"))
                {
                    string loc = path;
                    if (Directory.Exists(Path.Combine(path,"bin")))
                    {
                        loc = Path.Combine(path, "bin");
                    }

                    bcg.ReportProgress(100, "Deploying " + Path.GetFileName(dllFile) + " in " + loc + ".");

                    File.Copy(dllFile, Path.Combine(loc, Path.GetFileName(dllFile)), true);
                }
            }

        }

        /// <summary>
        /// Points every job host mapping in the definition at the form's selected job host. If the
        /// service returns no collection, the definition is left unchanged.
        /// </summary>
        private void MapJobsHost(IDeploymentService deploymentService ,ImportDefinitions definition, BackgroundWorker bcg, DrareriaWorkflow workflow)
        {
            bcg.ReportProgress(100, "Getting the JobHostMapping for " + workflow.ZipFileName);
            JobHostMappingCollection jobHostMap = deploymentService.GetJobHostMappings(definition);
            if (jobHostMap == null)
            {
                bcg.ReportProgress(100, "JobHostMappingCollection not Found.");
                return;
            }

            bcg.ReportProgress(100, jobHostMap.Count.ToString() + " JobHostMappingCollection Found.");
            foreach (JobHostMapping mapping in jobHostMap)
            {
                mapping.TargetJobHostName = form.JobsHost.FldName;
            }

            // The edited collection has to be written back to the definition, or the changed
            // target names would not reach the import.
            definition.SetJobHostMappings(jobHostMap);
        }

        /// <summary>
        /// Makes sure the component's category exists and that the workflow space is listed under
        /// it. Every exception is caught and logged, so a category failure never stops the install.
        /// </summary>
        private void ManageCategory(IAdministrationService administrationService, BackgroundWorker bcg, DrareriaComponentDesign item, DrareriaWorkflow workflow)
        {
            IDataReader cat = null;
            DataTable catDataTable = null;
            try
            {
                using (cat = administrationService.GetCategory(item.Component.Category.CategoryId))
                {
                    // No row means the category is missing, so it is created from the component's
                    // category data. After a one-second wait it is read again, and the success
                    // line is logged only if it is found.
                    if (!cat.Read())
                    {
                        bcg.ReportProgress(100, "Category " + item.Component.Category.Name + " is not found.\nCreating category : " + item.Component.Category.Name);
                        administrationService.AddCategory(item.Component.Category.CategoryId, item.Component.Category.Name, item.Component.Category.Description, item.Component.Category.ParentId, item.Component.Category.Level);
                        Thread.Sleep(1000);
                        using (cat = administrationService.GetCategory(item.Component.Category.CategoryId))
                        {
                            if (cat.Read())
                            {
                                bcg.ReportProgress(100, "Category " + item.Component.Category.Name + " created on the server.");
                            }
                        }
                    }
                    else
                    {
                        bcg.ReportProgress(100, "Category " + item.Component.Category.Name + " found on the server.");
                    }
                }

                catDataTable = new DataTable();
                // Loads the category's subtree for the current user into a DataTable so it can be
                // filtered in memory.
                using (cat = administrationService.GetCategorySubTree(form.User.UserId, item.Component.Category.CategoryId, true))
                {
                    catDataTable.Load(cat);
                }

                // The filter looks for rows with fldType 2 whose fldNumber matches the id as a
                // string. For id 42 the filter is "fldType=2 and fldNumber='42'". If no row
                // matches, the workspace is added to the category.
                if (catDataTable.Select("fldType=2 and fldNumber='" + workflow.WorkflowspaceId.ToString() + "'").Length == 0)
                {
                    bcg.ReportProgress(100, "Workflow with WorkflowSpaceID " + workflow.WorkflowspaceId.ToString() + " is not found in the category " + item.Component.Category.Name + ".");
                    administrationService.AddWorkflowSpaceToCategory(workflow.WorkflowspaceId, item.Component.Category.CategoryId);
                    bcg.ReportProgress(100, "Workflow with WorkflowSpaceID " + workflow.WorkflowspaceId.ToString() + " is added to the category " + item.Component.Category.Name + ".");
                }
                else
                {
                    bcg.ReportProgress(100, "Workflow with WorkflowSpaceID " + workflow.WorkflowspaceId.ToString() + " already exists in the category " + item.Component.Category.Name + ".");
                }
            }
            catch (Exception ex)
            {
                bcg.ReportProgress(100, "Failed to create category " + item.Component.Category.Name + "\nException : " + ex.Message);
            }
        }

        /// <summary>
        /// Works one level down at a time. For each subfolder of src it creates the matching folder
        /// under destinationPath, copies that folder's files with overwrite, and recurses only when
        /// the subfolder has subfolders of its own.
        /// </summary>
        private void CopyDirectoryContent(string src, string destinationPath, BackgroundWorker bcg)
        {
            
            DirectoryInfo dir = new DirectoryInfo(src);
            bcg.ReportProgress(100, "Copying file from " + src);
            foreach (var subDir in dir.GetDirectories())
            {
                var destinationSubDir = Path.Combine(destinationPath, subDir.Name);
                if (!Directory.Exists(destinationSubDir))
                {
                    Directory.CreateDirectory(destinationSubDir);
                }

                foreach (var file in subDir.GetFiles())
                {
                    file.CopyTo(Path.Combine(destinationSubDir, file.Name), true);
                }

                if (subDir.GetDirectories().Count() > 0)
                {
                    CopyDirectoryContent(subDir.FullName, destinationSubDir, bcg);
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread after DoWork ends, whether it ended normally or by an exception.
        /// </summary>
        private void Installer_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Setting Minimum to 1 lifts Value to 1. PerformStep then adds 10, and the result of
            // 11 is clamped to the Maximum of 10, so the bar shows full.
            progressBar1.Style = ProgressBarStyle.Continuous;
            progressBar1.Minimum = 1;
            progressBar1.Maximum = 10;
            progressBar1.Step = 10;
            progressBar1.PerformStep();

            if (e.Error == null)
            {
                form.ShowCloseConfirmation = false;
                MessageBox.Show("Workflows successfully imported. Restart IIS to update your system.");
            }
            else
            {
                // On failure a red panel is placed exactly over the progress bar's bounds, and the
                // bar is hidden so only the panel shows.
                Panel errorPanel = new Panel();
                errorPanel.Visible = true;
                errorPanel.Location = progressBar1.Location;
                errorPanel.Size = progressBar1.Size;
                errorPanel.BackColor = Color.Red;
                errorPanel.ForeColor = Color.Red;

                progressBar1.Visible = false;

                this.Controls.Add(errorPanel);
                form.ShowCloseConfirmation = false;
                // The worker's error is rethrown here on the UI thread after the display is
                // updated and close confirmation is turned off.
                throw e.Error;
            }
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            // The button is available while the worker is still running, and it hands control to
            // the form's Cancel method.
            form.Cancel();
        }
    }
}
