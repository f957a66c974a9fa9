/*
 * Tracks and changes the source-control state of workflows, their activities and their forms,
 * storing serialized XML snapshots through the engine's ISourceControlDataProvider. Public members
 * test a WorkflowElement as Workflow, Activity or Form, in that order, and forward it to a typed
 * private overload. Reverting to the latest or a chosen version deserializes stored XML and pushes
 * it into the live definition through an edit context from IWorkflowDesignService, then releases
 * the checkout in the provider. Check-in, check-out and undo first call EnsureSourceControlTable,
 * which persists the per-workflow tables once per service instance. After start, every new edit
 * context gets handlers that try to check out elements as they are changed or added.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Text;
using System.ComponentModel.Design;
using SelleZo.Sequence.Runtime;
using SelleZo.Sequence.Activities;
using SelleZo.Sequence.Forms;
using SelleZo.Sequence.Utility;

namespace SelleZo.Sequence.SourceControl
{
    /// <summary>
    /// WorkflowEngine service managing source control of workflow elements: check in, check out, undo check out and versions
    /// of workflows, activities and forms.
    /// </summary>
    public partial class SourceControlService : WorkflowEngineService, ISourceControlService
    {
        #region [Variable Declarations]

        /// <summary>
        /// Maps a workflow id to the table name reported by its
        /// SourceControlWorkflowPersistenceManager. An entry with a non-null name means this
        /// instance already persisted that workflow's tables, so later calls skip the work.
        /// </summary>
        private Dictionary<Guid, string> sourceControlTables;
        private object lockObject = new object();

        #endregion
        
        #region [Constructor]

        public SourceControlService()
        {
            sourceControlTables = new Dictionary<Guid, string>();
        }

        #endregion
        
        #region [Private Methods]

        /// <summary>
        /// With recursive set, this overload writes no XML of its own: it hands off every element
        /// this user has checked out, one at a time. Without recursive, only the workflow is
        /// serialized and stored, using its own id as both workflow id and element id and
        /// Guid.Empty as its element type.
        /// </summary>
        private void CheckIn(Workflow workflow, int userId, string labelName, string labelDescription, bool recursive)
        {
            ISourceControlDataProvider dataProvider = Engine.GetDataProviderWithCheck<ISourceControlDataProvider>();
            EnsureSourceControlTable(workflow);

            if (recursive)
            {
                // GetCheckedoutByUser covers the workflow, its activities and its forms. Each one
                // goes through the public dispatcher with recursive off, so the workflow itself,
                // if checked out, is stored by the non-recursive branch below.
                foreach (WorkflowElement workflowElement in GetCheckedoutByUser(workflow, userId))
                {
                    CheckIn(workflowElement, userId, labelName, labelDescription, false);
                }
            }
            else
            {
                string xml = Serialize(workflow);
                // Only reached with recursive false, so the provider always receives false from
                // this call.
                dataProvider.CheckIn(workflow.Id, workflow.Id, Guid.Empty, xml, userId, labelName, labelDescription, recursive);
            }
        }

        /// <summary>
        /// Stores the activity under its workflow id and activity type id. When recursive is set
        /// and the activity is a FormActivity with a form, that form is checked in too, but only if
        /// the provider says this same user holds it. A form that is held by someone else, or not
        /// checked out at all, is left alone without an error.
        /// </summary>
        private void CheckIn(Activity activity, int userId, string labelName, string labelDescription, bool recursive)
        {
            ISourceControlDataProvider dataProvider = Engine.GetDataProviderWithCheck<ISourceControlDataProvider>();
            Workflow workflow = activity.Workflow;
            FormActivity formActivity = activity as FormActivity;

            EnsureSourceControlTable(workflow);
            string xml = Serialize(activity);
            // The activity's snapshot is stored before its form is handled, so a failure in the
            // form check-in leaves the activity already checked in.
            dataProvider.CheckIn(workflow.Id, activity.Id, WfUtil.GetActivityTypeId(activity), xml, userId, labelName, labelDescription, recursive);

            if (recursive && formActivity != null && formActivity.Form != null)
            {
                SourceControlWorkflowItem formItem = IsCheckedOut(formActivity.Form);
                if (formItem.IsCheckedOut && formItem.CheckedOutByUserId == userId)
                {
                    CheckIn(formActivity.Form, userId, labelName, labelDescription, recursive);
                }
            }
        }

        /// <summary>
        /// Standalone forms are skipped with no error and no provider call. Any other form is
        /// stored under its owning workflow with its form type id.
        /// </summary>
        private void CheckIn(Form form, int userId, string labelName, string labelDescription, bool recursive)
        {
            if (!(form is StandaloneForm))
            {
                ISourceControlDataProvider dataProvider = Engine.GetDataProviderWithCheck<ISourceControlDataProvider>();
                Workflow workflow = form.Workflow;

                EnsureSourceControlTable(workflow);
                string xml = Serialize(form);
                dataProvider.CheckIn(workflow.Id, form.Id, WfUtil.GetFormTypeId(form), xml, userId, labelName, labelDescription, recursive);
            }
        }

        /// <summary>
        /// Creates the tables if needed, then asks the provider to mark the workflow checked out,
        /// keyed by its id twice and Guid.Empty as type. The recursive flag goes straight to the
        /// provider.
        /// </summary>
        private void CheckOut(Workflow workflow, int userId, bool recursive)
        {
            EnsureSourceControlTable(workflow);
            Engine.GetDataProviderWithCheck<ISourceControlDataProvider>().CheckOut(workflow.Id, workflow.Id, Guid.Empty, userId, recursive);
        }

        /// <summary>
        /// Keyed by the activity's workflow id, its own id and its activity type id; recursive is
        /// handed to the provider unchanged.
        /// </summary>
        private void CheckOut(Activity activity, int userId, bool recursive)
        {
            EnsureSourceControlTable(activity.Workflow);
            Engine.GetDataProviderWithCheck<ISourceControlDataProvider>().CheckOut(activity.Workflow.Id, activity.Id, WfUtil.GetActivityTypeId(activity), userId, recursive);
        }

        /// <summary>
        /// Standalone forms are ignored. Any other form is checked out under its owning workflow
        /// with its form type id.
        /// </summary>
        private void CheckOut(Form form, int userId, bool recursive)
        {
            if (!(form is StandaloneForm))
            {
                EnsureSourceControlTable(form.Workflow);
                Engine.GetDataProviderWithCheck<ISourceControlDataProvider>().CheckOut(form.Workflow.Id, form.Id, WfUtil.GetFormTypeId(form), userId, recursive);
            }
        }

        /// <summary>
        /// Recursive calls go to UndoCheckOutRecursive and skip every check below. Otherwise the
        /// caller may pass a status it already holds; null means the status is read from the
        /// provider here. The call throws CheckoutException when the workflow is not checked out,
        /// or is held by another user. It then overwrites the workflow's own properties from the
        /// latest stored XML.
        /// </summary>
        private void UndoCheckOut(Workflow workflow, int userId, bool recursive, SourceControlWorkflowItem item)
        {
            EnsureSourceControlTable(workflow);

            if (recursive)
            {
                UndoCheckOutRecursive(workflow, userId);
                return;
            }

            ISourceControlDataProvider dataProvider = Engine.GetDataProviderWithCheck<ISourceControlDataProvider>();
            Guid elementType = WfUtil.GetWorkflowTypeId(typeof(Workflow));

            if (item == null)
            {
                item = dataProvider.IsCheckedOut(workflow.Id, workflow.Id, elementType);
            }

            if (!item.IsCheckedOut)
            {
                throw new CheckoutException("The workflow is not checked out.");
            }

            if (item.IsCheckedOut && item.CheckedOutByUserId != userId)
            {
                throw new CheckoutException("The workflow is checked out by another user.");
            }

            string xml = dataProvider.GetLatestWorkflowElementXml(workflow.Id, workflow.Id, elementType, userId);

            // With no stored XML, or for an element the provider marks as new, nothing is
            // overwritten. The provider's undo-checkout is then not called either, so the checkout
            // stays.
            if (xml != null && !item.IsNewWorkflowElement)
            {
                using (WorkflowEditContext context = Engine.GetServiceWithCheck<IWorkflowDesignService>().RequestEditContext(workflow))
                {
                    Workflow latestWorkflow = (Workflow)Deserialize(xml);
                    ApplyChangesOptions options = new ApplyChangesOptions();
                    // Activities, forms, diagrams and links are excluded, so only the workflow's
                    // own settings are reverted. Child elements are reverted by their own undo
                    // calls.
                    options.IgnoreProperties.Add(new ApplyChangesIgnorePropery(typeof(Workflow), "Activities"));
                    options.IgnoreProperties.Add(new ApplyChangesIgnorePropery(typeof(Workflow), "Forms"));
                    options.IgnoreProperties.Add(new ApplyChangesIgnorePropery(typeof(Workflow), "Diagrams"));
                    options.IgnoreProperties.Add(new ApplyChangesIgnorePropery(typeof(Workflow), "Links"));
                    context.OverrideFrom(latestWorkflow, new Dictionary<Guid, bool>(), options);
                    context.SubmitChanges();
                }

                // The provider releases the checkout only after the edit is submitted. If applying
                // the XML throws, the workflow stays checked out.
                dataProvider.UndoCheckOut(workflow.Id, workflow.Id, Guid.Empty, userId, recursive);
            }
        }

        /// <summary>
        /// Applies the same not-checked-out and other-user checks as the workflow path, then
        /// reverts the whole activity from its latest XML. When recursive is set and the activity
        /// is a FormActivity, its form is reverted first, but only if this user holds it. A form
        /// held by another user is left untouched instead of raising the form's own error.
        /// </summary>
        private void UndoCheckOut(Activity activity, int userId, bool recursive, SourceControlWorkflowItem item)
        {
            EnsureSourceControlTable(activity.Workflow);

            ISourceControlDataProvider dataProvider = Engine.GetDataProviderWithCheck<ISourceControlDataProvider>();
            FormActivity formActivity = activity as FormActivity;
            Guid elementType = WfUtil.GetActivityTypeId(activity);

            if (item == null)
            {
                item = dataProvider.IsCheckedOut(activity.Workflow.Id, activity.Id, elementType);
            }

            if (!item.IsCheckedOut)
            {
                throw new CheckoutException("The activity is not checked out.");
            }

            if (item.IsCheckedOut && item.CheckedOutByUserId != userId)
            {
                throw new CheckoutException("The activity is checked out by another user.");
            }

            string xml = dataProvider.GetLatestWorkflowElementXml(activity.Workflow.Id, activity.Id, elementType, userId);

            if (xml != null && !item.IsNewWorkflowElement)
            {
                IWorkflowDesignService designService = Engine.GetServiceWithCheck<IWorkflowDesignService>();

                // A null Form needs no test here: IsCheckedOut(Form) reports it as not checked out
                // with user -1, so the inner undo is skipped.
                if (recursive && formActivity != null)
                {
                    SourceControlWorkflowItem formItem = IsCheckedOut(formActivity.Form);
                    if (formItem.IsCheckedOut && formItem.CheckedOutByUserId == userId)
                    {
                        UndoCheckOut(formActivity.Form, userId, recursive, formItem);
                    }
                }

                // The activity is overridden from its XML with no ignore list, unlike the workflow
                // path.
                using (WorkflowEditContext context = designService.RequestEditContext(activity))
                {
                    Activity latestActivity = (Activity)Deserialize(xml);
                    context.OverrideFrom(latestActivity);
                    context.SubmitChanges();
                }

                // Released only after the activity edit is submitted. The recursive flag is passed
                // on to the provider.
                dataProvider.UndoCheckOut(activity.Workflow.Id, activity.Id, elementType, userId, recursive);
            }
        }

        /// <summary>
        /// Standalone forms are skipped silently. Other forms go through the same checks as
        /// activities, are overridden from their latest XML, and are then released in the provider.
        /// </summary>
        private void UndoCheckOut(Form form, int userId, bool recursive, SourceControlWorkflowItem item)
        {
            if (!(form is StandaloneForm))
            {
                EnsureSourceControlTable(form.Workflow);

                ISourceControlDataProvider dataProvider = Engine.GetDataProviderWithCheck<ISourceControlDataProvider>();
                Guid elementType = WfUtil.GetFormTypeId(form);

                if (item == null)
                {
                    item = dataProvider.IsCheckedOut(form.Workflow.Id, form.Id, elementType);
                }

                if (!item.IsCheckedOut)
                {
                    throw new CheckoutException("The form is not checked out.");
                }

                if (item.IsCheckedOut && item.CheckedOutByUserId != userId)
                {
                    throw new CheckoutException("The form is checked out by another user.");
                }

                string xml = dataProvider.GetLatestWorkflowElementXml(form.Workflow.Id, form.Id, elementType, userId);

                if (xml != null && !item.IsNewWorkflowElement)
                {
                    using (WorkflowEditContext context = Engine.GetServiceWithCheck<IWorkflowDesignService>().RequestEditContext(form))
                    {
                        Form latestForm = (Form)Deserialize(xml);
                        context.OverrideFrom(latestForm);
                        context.SubmitChanges();
                    }

                    dataProvider.UndoCheckOut(form.Workflow.Id, form.Id, elementType, userId, recursive);
                }
            }
        }

        /// <summary>
        /// Replaces the workflow's own properties with the stored XML the provider selects from
        /// versionId and labelName. Unlike undo, a workflow that is not checked out is accepted;
        /// only one held by another user is refused. Recursive calls go to GetVersionRecursive with
        /// no checks here.
        /// </summary>
        private void GetVersion(Workflow workflow, int userId, int versionId, string labelName, bool recursive, SourceControlWorkflowItem item)
        {
            if (recursive)
            {
                GetVersionRecursive(workflow, userId, versionId, labelName);
                return;
            }

            ISourceControlDataProvider dataProvider = Engine.GetDataProviderWithCheck<ISourceControlDataProvider>();
            Guid elementType = WfUtil.GetWorkflowTypeId(typeof(Workflow));

            if (item == null)
            {
                item = dataProvider.IsCheckedOut(workflow.Id, workflow.Id, elementType);
            }

            if (item.IsCheckedOut && item.CheckedOutByUserId != userId)
            {
                throw new CheckoutException("The workflow is checked out by another user.");
            }

            string xml = dataProvider.GetWorkflowElementXmlByVersion(workflow.Id, workflow.Id, elementType, userId, versionId, labelName);

            if (xml != null && !item.IsNewWorkflowElement)
            {
                using (WorkflowEditContext context = Engine.GetServiceWithCheck<IWorkflowDesignService>().RequestEditContext(workflow))
                {
                    Workflow versionWorkflow = (Workflow)Deserialize(xml);
                    ApplyChangesOptions options = new ApplyChangesOptions();
                    // Only activities and forms are excluded here, so diagrams and links are also
                    // taken from the chosen version, whereas the undo path keeps both.
                    options.IgnoreProperties.Add(new ApplyChangesIgnorePropery(typeof(Workflow), "Activities"));
                    options.IgnoreProperties.Add(new ApplyChangesIgnorePropery(typeof(Workflow), "Forms"));
                    context.OverrideFrom(versionWorkflow, new Dictionary<Guid, bool>(), options);
                    context.SubmitChanges();
                }

                // The context_WorkflowElementChanging handler attached in OnStarted tries to check
                // out persisted elements while they change. So when the workflow was not checked
                // out on entry, the provider's undo-checkout is called to leave it unchecked after
                // the override.
                if (!item.IsCheckedOut)
                {
                    dataProvider.UndoCheckOut(workflow.Id, workflow.Id, elementType, userId, recursive);
                }
            }
        }

        /// <summary>
        /// Refuses only an activity held by another user. When recursive is set and the activity is
        /// a FormActivity with a form, the form is set through GetFormVersion before the activity
        /// itself is overridden. This happens only if the form is free or held by this user.
        /// </summary>
        private void GetVersion(Activity activity, int userId, int versionId, string labelName, bool recursive, SourceControlWorkflowItem item)
        {
            ISourceControlDataProvider dataProvider = Engine.GetDataProviderWithCheck<ISourceControlDataProvider>();
            Guid elementType = WfUtil.GetActivityTypeId(activity);

            if (item == null)
            {
                item = dataProvider.IsCheckedOut(activity.Workflow.Id, activity.Id, elementType);
            }

            if (item.IsCheckedOut && item.CheckedOutByUserId != userId)
            {
                throw new CheckoutException("The activity is checked out by another user.");
            }

            FormActivity formActivity = activity as FormActivity;
            string xml = dataProvider.GetWorkflowElementXmlByVersion(activity.Workflow.Id, activity.Id, elementType, userId, versionId, labelName);

            if (xml != null && !item.IsNewWorkflowElement)
            {
                IWorkflowDesignService designService = Engine.GetServiceWithCheck<IWorkflowDesignService>();

                if (recursive && formActivity != null && formActivity.Form != null)
                {
                    SourceControlWorkflowItem formItem = IsCheckedOut(formActivity.Form);
                    // && binds tighter than ||, so this reads: not checked out, or checked out by
                    // this user. A form held by someone else is skipped without error.
                    if (!formItem.IsCheckedOut || formItem.IsCheckedOut && formItem.CheckedOutByUserId == userId)
                    {
                        GetFormVersion(formActivity, formActivity.Form, userId, versionId, labelName, recursive, formItem);
                    }
                }

                using (WorkflowEditContext context = designService.RequestEditContext(activity))
                {
                    Activity versionActivity = (Activity)Deserialize(xml);
                    context.OverrideFrom(versionActivity);
                    context.SubmitChanges();
                }

                // Same reset as the workflow path: an activity that was not checked out on entry
                // gets the provider's undo-checkout after the override is submitted.
                if (!item.IsCheckedOut)
                {
                    dataProvider.UndoCheckOut(activity.Workflow.Id, activity.Id, elementType, userId, recursive);
                }
            }
        }

        /// <summary>
        /// Same steps as the activity path, for a form: refuse one held by another user, override
        /// it from the selected version, then release it if it was not checked out on entry.
        /// </summary>
        private void GetVersion(Form form, int userId, int versionId, string labelName, bool recursive, SourceControlWorkflowItem item)
        {
            ISourceControlDataProvider dataProvider = Engine.GetDataProviderWithCheck<ISourceControlDataProvider>();
            Guid elementType = WfUtil.GetFormTypeId(form);

            if (item == null)
            {
                item = dataProvider.IsCheckedOut(form.Workflow.Id, form.Id, elementType);
            }

            if (item.IsCheckedOut && item.CheckedOutByUserId != userId)
            {
                throw new CheckoutException("The form is checked out by another user.");
            }

            string xml = dataProvider.GetWorkflowElementXmlByVersion(form.Workflow.Id, form.Id, elementType, userId, versionId, labelName);

            if (xml != null && !item.IsNewWorkflowElement)
            {
                using (WorkflowEditContext context = Engine.GetServiceWithCheck<IWorkflowDesignService>().RequestEditContext(form))
                {
                    Form versionForm = (Form)Deserialize(xml);
                    context.OverrideFrom(versionForm);
                    context.SubmitChanges();
                }

                if (!item.IsCheckedOut)
                {
                    dataProvider.UndoCheckOut(form.Workflow.Id, form.Id, elementType, userId, recursive);
                }
            }
        }

        /// <summary>
        /// Unlike GetVersion(Form), the stored XML is looked up with the owning activity's id and
        /// type id alongside the form's own. It comes from the provider's closest-to-parent-version
        /// query for the given versionId and labelName.
        /// </summary>
        private void GetFormVersion(FormActivity activity, Form form, int userId, int versionId, string labelName, bool recursive, SourceControlWorkflowItem item)
        {
            ISourceControlDataProvider dataProvider = Engine.GetDataProviderWithCheck<ISourceControlDataProvider>();
            Guid elementType = WfUtil.GetFormTypeId(form);
            Guid activityType = WfUtil.GetActivityTypeId(activity);

            if (item == null)
            {
                item = dataProvider.IsCheckedOut(form.Workflow.Id, form.Id, elementType);
            }

            if (item.IsCheckedOut && item.CheckedOutByUserId != userId)
            {
                throw new CheckoutException("The form is checked out by another user.");
            }

            // The workflow id comes from the activity, while the checkout status above is read
            // with the form's workflow id.
            string xml = dataProvider.GetWorkflowElementXmlClosestToParentVersion(activity.Workflow.Id, activity.Id, activityType, form.Id, elementType, userId, versionId, labelName);

            if (xml != null && !item.IsNewWorkflowElement)
            {
                using (WorkflowEditContext context = Engine.GetServiceWithCheck<IWorkflowDesignService>().RequestEditContext(form))
                {
                    Form versionForm = (Form)Deserialize(xml);
                    context.OverrideFrom(versionForm);
                    context.SubmitChanges();
                }

                if (!item.IsCheckedOut)
                {
                    dataProvider.UndoCheckOut(form.Workflow.Id, form.Id, elementType, userId, recursive);
                }
            }
        }

        /// <summary>
        /// Keyed by the workflow id twice and Guid.Empty as type, the same keys used when the
        /// workflow is checked in or out.
        /// </summary>
        private SourceControlWorkflowItem IsCheckedOut(Workflow workflow)
        {
            return Engine.GetDataProviderWithCheck<ISourceControlDataProvider>().IsCheckedOut(workflow.Id, workflow.Id, Guid.Empty);
        }

        private SourceControlWorkflowItem IsCheckedOut(Activity activity)
        {
            return Engine.GetDataProviderWithCheck<ISourceControlDataProvider>().IsCheckedOut(activity.Workflow.Id, activity.Id, WfUtil.GetActivityTypeId(activity));
        }

        /// <summary>
        /// A null form reports not checked out, with user -1 and empty ids, so callers can pass
        /// FormActivity.Form without testing it first. A standalone form is never looked up and
        /// reports not checked out with user 0. Other forms are looked up with a fixed type GUID
        /// written in the code.
        /// </summary>
        private SourceControlWorkflowItem IsCheckedOut(Form form)
        {
            if (form == null)
                return new SourceControlWorkflowItem(Guid.Empty, Guid.Empty, false, -1, false);

            ISourceControlDataProvider dataProvider = Engine.GetDataProviderWithCheck<ISourceControlDataProvider>();

            if (!(form is StandaloneForm))
            {
                return dataProvider.IsCheckedOut(form.Workflow.Id, form.Id, new Guid("00000000-0000-0000-0000-000000000202"));
            }

            return new SourceControlWorkflowItem(form.Id, new Guid("00000000-0000-0000-0000-000000000202"), false, 0, false);
        }
        
        /// <summary>
        /// Writes the element as XML into a StringBuilder. The nested usings dispose the
        /// XmlTextWriter and the StringWriter before ToString, so any buffered output has been
        /// flushed into the builder.
        /// </summary>
        private string Serialize(WorkflowElement workflowElement)
        {
            SourceControlXmlWorkflowElementSerializer serializer = new SourceControlXmlWorkflowElementSerializer();
            StringBuilder xml = new StringBuilder();
            
            using (StringWriter textWriter = new StringWriter(xml))
            {
                using (XmlTextWriter writer = new XmlTextWriter(textWriter))
                {
                    serializer.Serialize(writer, workflowElement);
                }
            }

            return xml.ToString();
        }
        
        /// <summary>
        /// Reads an element back from stored XML. Callers cast the result to the kind they expect,
        /// so XML holding another kind of element throws InvalidCastException at the caller.
        /// </summary>
        private WorkflowElement Deserialize(string xml)
        {
            WorkflowElement workflowElement = null;
            SourceControlXmlWorkflowElementSerializer serializer = new SourceControlXmlWorkflowElementSerializer();

            using (TextReader textReader = new StringReader(xml))
            {
                using (XmlReader reader = XmlReaderUtil.CreateSafeXmlReader(textReader))
                {
                    // MoveToContent skips the XML declaration, comments and whitespace, so the
                    // serializer starts on the root element.
                    reader.MoveToContent();
                    workflowElement = serializer.Deserialize(reader);
                }
            }

            return workflowElement;
        }

        /// <summary>
        /// Runs the persist step at most once per workflow id per instance. Both the element and
        /// label persistence managers persist, then the element manager's TableName is cached. If
        /// Persist throws, nothing is cached and the next call tries again.
        /// </summary>
        private void EnsureSourceControlTable(Workflow workflow)
        {
            if (!ValidateSourceControlTableExists(workflow.Id))
            {
                SourceControlWorkflowPersistenceManager manager = new SourceControlWorkflowPersistenceManager(Engine, workflow);
                SourceControlWorkflowLabelPersistenceManager labelManager = new SourceControlWorkflowLabelPersistenceManager(Engine, workflow);
                manager.Persist();
                labelManager.Persist();
                sourceControlTables[workflow.Id] = manager.TableName;
            }
        }

        private bool ValidateSourceControlTableExists(Guid workflowId)
        {
            // Both tests matter: a key mapped to a null name counts as missing, so
            // EnsureSourceControlTable persists again for it.
            return sourceControlTables.ContainsKey(workflowId) && sourceControlTables[workflowId] != null;
        }

        #endregion

        #region [ISourceControlService Members]

        /// <summary>
        /// Dispatches on the runtime type: workflow first, then activity, then form. A null
        /// element, or any other WorkflowElement type, is ignored without error.
        /// </summary>
        public void CheckIn(WorkflowElement workflowElement, int userId, string labelName, string labelDescription, bool recursive)
        {
            Workflow workflow = workflowElement as Workflow;
            Activity activity = workflowElement as Activity;
            Form form = workflowElement as Form;

            if (workflow != null)
            {
                CheckIn(workflow, userId, labelName, labelDescription, recursive);
            }
            else if(activity != null)
            {
                CheckIn(activity, userId, labelName, labelDescription, recursive);
            }
            else if (form != null)
            {
                CheckIn(form, userId, labelName, labelDescription, recursive);
            }
        }

        /// <summary>
        /// Same dispatch as CheckIn; null or another element type does nothing.
        /// </summary>
        public void CheckOut(WorkflowElement workflowElement, int userId, bool recursive)
        {
            Workflow workflow = workflowElement as Workflow;
            Activity activity = workflowElement as Activity;
            Form form = workflowElement as Form;

            if (workflow != null)
            {
                CheckOut(workflow, userId, recursive);
            }
            else if (activity != null)
            {
                CheckOut(activity, userId, recursive);
            }
            else if (form != null)
            {
                CheckOut(form, userId, recursive);
            }
        }

        /// <summary>
        /// Passes a null status, so each typed overload reads the current checkout state from the
        /// provider itself.
        /// </summary>
        public void UndoCheckOut(WorkflowElement workflowElement, int userId, bool recursive)
        {
            Workflow workflow = workflowElement as Workflow;
            Activity activity = workflowElement as Activity;
            Form form = workflowElement as Form;

            if (workflow != null)
            {
                UndoCheckOut(workflow, userId, recursive, null);
            }
            else if (activity != null)
            {
                UndoCheckOut(activity, userId, recursive, null);
            }
            else if (form != null)
            {
                UndoCheckOut(form, userId, recursive, null);
            }
        }

        /// <summary>
        /// Unlike the other dispatchers, an element that is none of the three types, null included,
        /// is not ignored. It is reported as checked out by the current engine user, using a fixed
        /// type GUID.
        /// </summary>
        public WorkflowElementSourceControlStatus IsCheckedOut(WorkflowElement workflowElement)
        {
            Workflow workflow = workflowElement as Workflow;
            Activity activity = workflowElement as Activity;
            Form form = workflowElement as Form;
            SourceControlWorkflowItem item = null;
            
            if (workflow != null)
            {
                item = IsCheckedOut(workflow);
            }
            else if (activity != null)
            {
                item = IsCheckedOut(activity);
            }
            else if (form != null)
            {
                item = IsCheckedOut(form);
            }
            else //default
            {
                item = new SourceControlWorkflowItem(Guid.Empty, new Guid("00000000-0000-0000-0000-000000000203"), true, Engine.GetCurrentUser().UserId, true);
            }

            return new WorkflowElementSourceControlStatus(workflowElement) { CheckedOutByUserId = item.CheckedOutByUserId, IsCheckedOut = item.IsCheckedOut };
        }

        /// <summary>
        /// Loads the definition by id through IWorkflowDefinitionService and builds the status map
        /// from it.
        /// </summary>
        public IDictionary<WorkflowElement, WorkflowElementSourceControlStatus> GetWorkflowElementsStatus(Guid workflowId)
        {
            Workflow workflow = Engine.GetServiceWithCheck<IWorkflowDefinitionService>().GetWorkflow(workflowId);
            return GetWorkflowElementsStatus(workflow);
        }

        /// <summary>
        /// Makes one provider call for the whole workflow, then looks up the workflow, each
        /// activity and each form under a key made of its id and its type id. Elements with no
        /// entry in the provider's map are reported as not checked out by user 0.
        /// </summary>
        public IDictionary<WorkflowElement, WorkflowElementSourceControlStatus> GetWorkflowElementsStatus(Workflow workflow)
        {
            Dictionary<WorkflowElement, WorkflowElementSourceControlStatus> result = new Dictionary<WorkflowElement, WorkflowElementSourceControlStatus>();
            string elementKey = null;
            WorkflowElementSourceControlStatus status = null;
            var statuses = Engine.GetDataProviderWithCheck<ISourceControlDataProvider>().GetWorkflowElementsStatus(workflow.Id);
            Guid elementType = WfUtil.GetWorkflowTypeId(workflow);

            // String plus Guid uses Guid.ToString(), the hyphenated 36-character form. An element
            // id followed by a type id therefore gives a 72-character key with no separator.
            elementKey = workflow.Id.ToString() + elementType;
            if (statuses.ContainsKey(elementKey))
            {
                status = new WorkflowElementSourceControlStatus(workflow, statuses[elementKey].IsCheckedOut, statuses[elementKey].CheckedOutByUserId);
            }
            else
            {
                status = new WorkflowElementSourceControlStatus(workflow, false, 0);
            }
            result.Add(workflow, status);


            foreach (Activity activity in workflow.Activities)
            {
                elementType = WfUtil.GetActivityTypeId(activity);
                elementKey = activity.Id.ToString() + elementType;
                if (statuses.ContainsKey(elementKey))
                {
                    status = new WorkflowElementSourceControlStatus(activity, statuses[elementKey].IsCheckedOut, statuses[elementKey].CheckedOutByUserId);
                }
                else
                {
                    status = new WorkflowElementSourceControlStatus(activity, false, 0);
                }
                result.Add(activity, status);
            }
            
            foreach (Form form in workflow.Forms)
            {
                elementType = WfUtil.GetFormTypeId(form);
                elementKey = form.Id.ToString() + elementType;
                if (statuses.ContainsKey(elementKey))
                {
                    status = new WorkflowElementSourceControlStatus(form, statuses[elementKey].IsCheckedOut, statuses[elementKey].CheckedOutByUserId);
                }
                else
                {
                    status = new WorkflowElementSourceControlStatus(form, false, 0);
                }
                result.Add(form, status);
            }

            return result;
        }

        public IEnumerable<WorkflowElement> GetCheckedoutByUser(Guid workflowId, int userId)
        {
            Workflow workflow = Engine.GetServiceWithCheck<IWorkflowDefinitionService>().GetWorkflow(workflowId);
            return GetCheckedoutByUser(workflow, userId);
        }

        /// <summary>
        /// Keeps, in order, the workflow, then its activities, then its forms whose id-plus-type
        /// key appears in the provider's map for this user. Entries for elements no longer in the
        /// definition are not returned.
        /// </summary>
        public IEnumerable<WorkflowElement> GetCheckedoutByUser(Workflow workflow, int userId)
        {
            List<WorkflowElement> result = new List<WorkflowElement>();
            string elementKey = null;
            Guid elementType;
            var statuses = Engine.GetDataProviderWithCheck<ISourceControlDataProvider>().GetCheckedoutByUser(workflow.Id, userId);

            elementType = WfUtil.GetWorkflowTypeId(workflow);
            elementKey = workflow.Id.ToString() + elementType;
            if (statuses.ContainsKey(elementKey))
            {
                result.Add(workflow);
            }

            foreach (Activity activity in workflow.Activities)
            {
                elementType = WfUtil.GetActivityTypeId(activity);
                elementKey = activity.Id.ToString() + elementType;
                if (statuses.ContainsKey(elementKey))
                {
                    result.Add(activity);
                }
            }

            foreach (Form form in workflow.Forms)
            {
                elementType = WfUtil.GetFormTypeId(form);
                elementKey = form.Id.ToString() + elementType;
                if (statuses.ContainsKey(elementKey))
                {
                    result.Add(form);
                }
            }

            return result;
        }

        /// <summary>
        /// Exposes the values of the provider's per-user map, the same map the recursive undo and
        /// get-version paths walk.
        /// </summary>
        public IEnumerable<SourceControlWorkflowItem> GetCanGetVersionRecursive(Workflow workflow, int userId)
        {
            return Engine.GetDataProviderWithCheck<ISourceControlDataProvider>().GetCanGetVersionByUser(workflow.Id, userId).Values;
        }

        /// <summary>
        /// Returns null when the element is none of the three types.
        /// </summary>
        public IEnumerable<SourceControlVersion> GetVersions(Guid workflowId, WorkflowElement workflowElement)
        {
            Workflow workflow = workflowElement as Workflow;
            Activity activity = workflowElement as Activity;
            Form form = workflowElement as Form;
            IEnumerable<SourceControlVersion> result = null;

            if (workflow != null)
            {
                result = GetVersions(workflowId, workflow);
            }
            else if (activity != null)
            {
                result = GetVersions(workflowId, activity);
            }
            else if (form != null)
            {
                result = GetVersions(workflowId, form);
            }
            
            return result;
        }

        /// <summary>
        /// Passes a null status, so each typed overload reads the checkout state itself before
        /// applying the chosen version.
        /// </summary>
        public void GetVersion(WorkflowElement workflowElement, int userId, int versionId, string labelName, bool recursive)
        {
            Workflow workflow = workflowElement as Workflow;
            Activity activity = workflowElement as Activity;
            Form form = workflowElement as Form;

            if (workflow != null)
            {
                GetVersion(workflow, userId, versionId, labelName, recursive, null);
            }
            else if (activity != null)
            {
                GetVersion(activity, userId, versionId, labelName, recursive, null);
            }
            else if (form != null)
            {
                GetVersion(form, userId, versionId, labelName, recursive, null);
            }
        }
        #endregion

        #region [Overrides]

        /// <summary>
        /// Hooks the design service once the engine starts this service, so every edit context
        /// created afterwards gets this class's handlers.
        /// </summary>
        protected override void OnStarted()
        {
            base.OnStarted();

            var wfDesignService = Engine.GetServiceWithCheck<IWorkflowDesignService>();
            wfDesignService.WorkflowEditContextCreating += new EventHandler<WorkflowElementEventArgs>(service_WorkflowEditContextCreating);
            wfDesignService.WorkflowEditContextCreated += new EventHandler<WorkflowContextEventArgs>(service_WorkflowEditContextCreated);
        }

        #endregion

        #region [Event Handlers]

        protected void service_WorkflowEditContextCreating(object sender, WorkflowElementEventArgs e)
        {
        }

        /// <summary>
        /// Attaches four handlers to each new context; context_ContextDisposing later detaches the
        /// changing, changed and disposing ones.
        /// </summary>
        protected void service_WorkflowEditContextCreated(object sender, WorkflowContextEventArgs e)
        {
            WorkflowEditContext context = e.Context;
            context.WorkflowElementChanging += new EventHandler<WorkflowElementChangingEventArgs>(context_WorkflowElementChanging);
            context.WorkflowElementChanged += new EventHandler<WorkflowElementChangedEventArgs>(context_WorkflowElementChanged);
            context.ChangesSaved += new EventHandler<WorkflowEditContextChangesSavedEventArgs>(context_ChangesSaved);
            context.ContextDisposing += context_ContextDisposing;
        }

        /// <summary>
        /// Before elements change, each one that is already persisted goes through
        /// TryCheckoutWorkflowElement with the context's user, so editing an element tries to check
        /// it out. Removals are skipped. Elements not yet persisted are left to
        /// context_ChangesSaved, which checks them out once they are saved.
        /// </summary>
        private void context_WorkflowElementChanging(object sender, WorkflowElementChangingEventArgs e)
        {
            int userId = (sender as WorkflowEditContext).User.UserId;
            
            if (e.Action == WorkflowElementChangeAction.Remove) return;

            foreach (var workflowElement in e.WorkflowElements.Where(we => we.IsPersisted))
            {
                TryCheckoutWorkflowElement(workflowElement, userId);
            }

        }

        private void context_WorkflowElementChanged(object sender, WorkflowElementChangedEventArgs e)
        {
        }

        /// <summary>
        /// After a save, the elements the context reports as added are checked out for the saving
        /// user. These are the ones the changing handler passed over as not persisted.
        /// </summary>
        private void context_ChangesSaved(object sender, WorkflowEditContextChangesSavedEventArgs e)
        {
            WorkflowEditContext context = sender as WorkflowEditContext;

            if (context != null)
            {
                int userId = context.User.UserId;

                //Check out new elements
                foreach (var workflowElement in context.Changes.AddedWorkflowElements)
                {
                    TryCheckoutWorkflowElement(workflowElement, userId);
                }
            }
        }

        /// <summary>
        /// Detaches this service's handlers from the context that is being disposed.
        /// </summary>
        protected void context_ContextDisposing(object sender, EventArgs e)
        {
            WorkflowEditContext context = (WorkflowEditContext)sender;

            context.WorkflowElementChanging -= new EventHandler<WorkflowElementChangingEventArgs>(context_WorkflowElementChanging);
            context.WorkflowElementChanged -= new EventHandler<WorkflowElementChangedEventArgs>(context_WorkflowElementChanged);
            context.ContextDisposing -= context_ContextDisposing;
        }

        #endregion

        #region [Utility methods]

        /// <summary>
        /// Walks the provider's per-user map and does nothing unless the workflow itself is in it.
        /// Each step removes the entries it handles, so the entries left at the end belong to
        /// activities or forms no longer in the definition. Example: the map holds workflow W,
        /// checked-out activity A1, new activity A2, and form F1 that is missing from the
        /// definition. A2 is removed from the workflow, A1 is reverted along with its form, F1 is
        /// restored from its latest XML, and W's own properties are reverted last.
        /// </summary>
        private void UndoCheckOutRecursive(Workflow workflow, int userId)
        {
            var statuses = Engine.GetDataProviderWithCheck<ISourceControlDataProvider>().GetCanGetVersionByUser(workflow.Id, userId);
            Guid elementType;
            string elementKey = null;

            elementType = WfUtil.GetWorkflowTypeId(workflow);
            elementKey = workflow.Id.ToString() + elementType;
            if (statuses.ContainsKey(elementKey))
            {
                // The workflow's entry is kept aside and taken out of the map, so the later steps
                // see only child entries.
                SourceControlWorkflowItem item = statuses[elementKey];
                statuses.Remove(elementKey);
                RemoveNewWorkflowElements(workflow, statuses);

                foreach (Activity activity in workflow.Activities)
                {
                    elementType = WfUtil.GetActivityTypeId(activity);
                    elementKey = activity.Id.ToString() + elementType;
                    if (statuses.ContainsKey(elementKey))
                    {
                        if (statuses[elementKey].IsCheckedOut)
                        {
                            // Activities are undone with recursive set, so a checked-out form of a
                            // FormActivity follows. Entries that are not checked out are still
                            // dropped, so they are not restored below.
                            UndoCheckOut(activity, userId, true, statuses[elementKey]);
                        }
                        statuses.Remove(elementKey);
                    }
                }

                foreach (Form form in workflow.Forms)
                {
                    elementType = WfUtil.GetFormTypeId(form);
                    elementKey = form.Id.ToString() + elementType;
                    if (statuses.ContainsKey(elementKey))
                    {
                        if (statuses[elementKey].IsCheckedOut)
                        {
                            // Forms are undone with recursive off; their entries are dropped
                            // whether or not they were checked out.
                            UndoCheckOut(form, userId, false, statuses[elementKey]);
                        }
                        statuses.Remove(elementKey);
                    }
                }

                // Whatever is still in the map matched no current activity or form, so its latest
                // stored version is added back.
                RestoreWorkflowElements(workflow, statuses.Values, userId);

                // The workflow goes last and non-recursively, after its children are settled. Its
                // Activities and Forms lists are excluded from that override.
                if (item.IsCheckedOut && !item.IsNewWorkflowElement)
                {
                    UndoCheckOut(workflow, userId, false, item);
                }
            }
        }

        /// <summary>
        /// In one edit context, deletes from the workflow every activity or form that the map marks
        /// as new, and drops every new entry from the map. A new workflow entry is dropped too, but
        /// is not removed from anything.
        /// </summary>
        private void RemoveNewWorkflowElements(Workflow workflow, IDictionary<string, SourceControlWorkflowItem> statuses)
        {
            using (WorkflowEditContext context = Engine.GetService<IWorkflowDesignService>().RequestEditContext(workflow))
            {
                Workflow rootWorkflow = (Workflow)context.RootWorkflowElement;

                //Remove added activities and forms
                foreach (var pair in statuses.Where(value => value.Value.IsNewWorkflowElement).ToArray())
                {
                    if (pair.Value.WorkflowElementType != WfUtil.GetWorkflowTypeId(workflow))
                    {
                        // Types are compared with the id for the Form base type. Any other
                        // non-workflow type is looked up as an activity, and an element that is
                        // not found is skipped.
                        if (pair.Value.WorkflowElementType == WfUtil.GetFormTypeId(typeof(Form)))
                        {
                            //Form
                            Form form = rootWorkflow.GetForm(pair.Value.WorkflowElementId);

                            if (form != null)
                            {
                                rootWorkflow.Forms.Remove(form);
                            }
                        }
                        else
                        {
                            //Activity
                            Activity activity = rootWorkflow.GetActivity(pair.Value.WorkflowElementId);
                            if (activity != null)
                            {
                                rootWorkflow.Activities.Remove(activity);
                            }
                        }
                    }
                    statuses.Remove(pair.Key);
                }

                // Parent-child links are fixed up and the definition validated before the removals
                // are submitted.
                context.RootWorkflowElement.FixUpParentChildRelationship();
                context.Validate();
                context.SubmitChanges();
            }
        }
        
        /// <summary>
        /// Adds back the latest stored activity or form for each remaining item in a single edit
        /// context. Once the edit is submitted, each item's checkout is released in the provider.
        /// Items with no stored XML are not added, but are still released.
        /// </summary>
        private void RestoreWorkflowElements(Workflow workflow, IEnumerable<SourceControlWorkflowItem> items, int userId)
        {
            ISourceControlDataProvider dataProvider = Engine.GetDataProviderWithCheck<ISourceControlDataProvider>();

            using (WorkflowEditContext context = Engine.GetService<IWorkflowDesignService>().RequestEditContext(workflow))
            {
                Workflow rootWorkflow = (Workflow)context.RootWorkflowElement;

                //Restore the latest version of each SourceControlWorkflowItem
                foreach (SourceControlWorkflowItem item in items)
                {
                    string xml = dataProvider.GetLatestWorkflowElementXml(workflow.Id, item.WorkflowElementId, item.WorkflowElementType, userId);

                    if (xml != null)
                    {
                        //Deserialize retrieved XML
                        WorkflowElement we = Deserialize(xml);

                        // Two separate type tests: an element that is neither an activity nor a
                        // form is deserialized but not added.
                        if (we is Activity)
                        {
                            rootWorkflow.Activities.Add((Activity)we);
                        }
                        if (we is Form)
                        {
                            rootWorkflow.Forms.Add((Form)we);
                        }
                    }
                }

                context.RootWorkflowElement.FixUpParentChildRelationship();
                context.Validate();
                context.SubmitChanges();

                // Runs after SubmitChanges, so a submit that throws leaves every item checked out.
                foreach (SourceControlWorkflowItem item in items)
                {
                    dataProvider.UndoCheckOut(workflow.Id, item.WorkflowElementId, item.WorkflowElementType, userId, false);
                }
            }
        }

        /// <summary>
        /// Each GetVersions overload asks the provider for the versions of one element, by its own
        /// id and type id, within the workflow given by workflowId.
        /// </summary>
        private IEnumerable<SourceControlVersion> GetVersions(Guid workflowId, Workflow workflow)
        {
            return Engine.GetDataProviderWithCheck<ISourceControlDataProvider>().GetVersions(workflowId, workflow.Id, WfUtil.GetWorkflowTypeId(workflow));
        }

        private IEnumerable<SourceControlVersion> GetVersions(Guid workflowId, Activity activity)
        {
            return Engine.GetDataProviderWithCheck<ISourceControlDataProvider>().GetVersions(workflowId, activity.Id, WfUtil.GetActivityTypeId(activity));
        }

        private IEnumerable<SourceControlVersion> GetVersions(Guid workflowId, Form form)
        {
            return Engine.GetDataProviderWithCheck<ISourceControlDataProvider>().GetVersions(workflowId, form.Id, WfUtil.GetFormTypeId(form));
        }
        
        /// <summary>
        /// Same walk as UndoCheckOutRecursive, but every child entry in the map is set to the
        /// requested version, whether checked out or not. The per-element GetVersion still throws
        /// for an element held by another user, which stops the walk with the earlier edits already
        /// submitted.
        /// </summary>
        private void GetVersionRecursive(Workflow workflow, int userId, int versionId, string labelName)
        {
            var statuses = Engine.GetDataProviderWithCheck<ISourceControlDataProvider>().GetCanGetVersionByUser(workflow.Id, userId);
            Guid elementType;
            string elementKey = null;

            elementType = WfUtil.GetWorkflowTypeId(workflow);
            elementKey = workflow.Id.ToString() + elementType;
            if (statuses.ContainsKey(elementKey))
            {
                SourceControlWorkflowItem item = statuses[elementKey];
                statuses.Remove(elementKey);
                RemoveNewWorkflowElements(workflow, statuses);

                foreach (Activity activity in workflow.Activities)
                {
                    elementType = WfUtil.GetActivityTypeId(activity);
                    elementKey = activity.Id.ToString() + elementType;
                    if (statuses.ContainsKey(elementKey))
                    {
                        // Activities run with recursive set, so a FormActivity's form follows the
                        // activity's version. The forms below run non-recursively.
                        GetVersion(activity, userId, versionId, labelName, true, statuses[elementKey]);

                        statuses.Remove(elementKey);
                    }
                }

                foreach (Form form in workflow.Forms)
                {
                    elementType = WfUtil.GetFormTypeId(form);
                    elementKey = form.Id.ToString() + elementType;
                    if (statuses.ContainsKey(elementKey))
                    {
                        GetVersion(form, userId, versionId, labelName, false, statuses[elementKey]);
                        
                        statuses.Remove(elementKey);
                    }
                }

                // Leftover entries match no current element, so they are re-added at the requested
                // version.
                RestoreWorkflowElementsByVersion(workflow, statuses.Values, userId, versionId, labelName);

                // The workflow goes last unless the provider marks it as new. The non-recursive
                // call refuses it only when another user holds it.
                if (!item.IsNewWorkflowElement)
                {
                    GetVersion(workflow, userId, versionId, labelName, false, item);
                }
            }
        }

        /// <summary>
        /// Like RestoreWorkflowElements, but each item's XML is the one the provider selects from
        /// versionId and labelName. Every item is still released after the submit, including items
        /// with no XML for that version.
        /// </summary>
        private void RestoreWorkflowElementsByVersion(Workflow workflow, IEnumerable<SourceControlWorkflowItem> items, int userId, int versionId, string labelName)
        {
            ISourceControlDataProvider dataProvider = Engine.GetDataProviderWithCheck<ISourceControlDataProvider>();
            
            using (WorkflowEditContext context = Engine.GetService<IWorkflowDesignService>().RequestEditContext(workflow))
            {
                Workflow rootWorkflow = (Workflow)context.RootWorkflowElement;

                foreach (SourceControlWorkflowItem item in items)
                {
                    string xml = dataProvider.GetWorkflowElementXmlByVersion(workflow.Id, item.WorkflowElementId, item.WorkflowElementType, userId, versionId, labelName);

                    if (xml != null)
                    {
                        //Deserialize retrieved XML
                        WorkflowElement we = Deserialize(xml);

                        if (we is Activity)
                        {
                            rootWorkflow.Activities.Add((Activity)we);
                        }
                        if (we is Form)
                        {
                            rootWorkflow.Forms.Add((Form)we);
                        }
                    }
                }

                context.RootWorkflowElement.FixUpParentChildRelationship();
                context.Validate();
                context.SubmitChanges();

                foreach (SourceControlWorkflowItem item in items)
                {
                    dataProvider.UndoCheckOut(workflow.Id, item.WorkflowElementId, item.WorkflowElementType, userId, false);
                }
            }
        }
        #endregion
    }
}
