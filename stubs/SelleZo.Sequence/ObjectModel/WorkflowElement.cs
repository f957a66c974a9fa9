// Stand-in for the platform's workflow object model: workflows, activities and forms, their child
// collections, and the change notifications that an open edit context receives.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using SelleZo.Sequence.Activities;
using SelleZo.Sequence.Forms;
using SelleZo.Sequence.Internal;

namespace SelleZo.Sequence
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.ReturnValue)]
    public sealed class NotNullAttribute : Attribute
    {
    }

    public class CheckoutException : Exception
    {
        public CheckoutException(string message) : base(message) { }
    }

    public abstract class WorkflowElement
    {
        Guid id = Guid.NewGuid();
        string name;

        public Guid Id { get => id; set => SetValue(ref id, value); }

        public string Name { get => name; set => SetValue(ref name, value); }

        /// <summary>
        /// True once the element is part of a saved definition.
        /// </summary>
        public bool IsPersisted { get; internal set; }

        internal Workflow ParentWorkflow { get; set; }

        internal virtual Workflow OwnerWorkflow => ParentWorkflow;

        public virtual void FixUpParentChildRelationship()
        {
        }

        /// <summary>
        /// A change goes through the edit context open on the element's workflow: its handlers hear
        /// of it before it is applied, and an exception there refuses it.
        /// </summary>
        protected void SetValue<T>(ref T field, T value)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            var context = OwnerWorkflow?.CurrentEditContext;
            context?.OnChanging(WorkflowElementChangeAction.Update, this);
            field = value;
            context?.OnChanged(WorkflowElementChangeAction.Update, this);
        }

        static readonly Type[] ValueTypes = { typeof(string), typeof(Guid), typeof(int), typeof(bool), typeof(DateTime), typeof(TimeSpan) };

        /// <summary>
        /// The element's own values: public read-write properties of plain types.
        /// </summary>
        internal static IEnumerable<PropertyInfo> ValueProperties(Type type) =>
            type.GetProperties().Where(p => p.CanRead && p.GetSetMethod() != null && (ValueTypes.Contains(p.PropertyType) || p.PropertyType.IsEnum));

        internal static IEnumerable<PropertyInfo> CollectionProperties(Type type) =>
            type.GetProperties().Where(p => typeof(IWorkflowElementCollection).IsAssignableFrom(p.PropertyType));
    }

    public class Workflow : WorkflowElement
    {
        public Workflow()
        {
            Activities = new ActivityCollection(this);
            Forms = new FormCollection(this);
        }

        public ActivityCollection Activities { get; }

        public FormCollection Forms { get; }

        internal override Workflow OwnerWorkflow => this;

        internal WorkflowEditContext CurrentEditContext { get; set; }

        public Activity GetActivity(Guid id) => Activities.FirstOrDefault(a => a.Id == id);

        public Form GetForm(Guid id) => Forms.FirstOrDefault(f => f.Id == id);

        /// <summary>
        /// Sets each child's workflow and finds each FormActivity's form by its id.
        /// </summary>
        public override void FixUpParentChildRelationship()
        {
            foreach (var form in Forms)
            {
                form.ParentWorkflow = this;
            }
            foreach (var activity in Activities)
            {
                activity.ParentWorkflow = this;
                if (activity is FormActivity formActivity)
                {
                    formActivity.Form = GetForm(formActivity.FormId);
                }
            }
        }
    }

    public abstract class WorkflowElementCollection<T> : Collection<T>, IWorkflowElementCollection where T : WorkflowElement
    {
        readonly Workflow owner;

        protected WorkflowElementCollection(Workflow owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// The stand-in keeps every definition in memory, so a collection is always loaded.
        /// </summary>
        public bool IsLoaded => true;

        public void Load()
        {
        }

        protected override void InsertItem(int index, T item)
        {
            var context = owner.CurrentEditContext;
            context?.OnChanging(WorkflowElementChangeAction.Add, item);
            base.InsertItem(index, item);
            item.ParentWorkflow = owner;
            context?.OnAdded(item);
            context?.OnChanged(WorkflowElementChangeAction.Add, item);
        }

        protected override void RemoveItem(int index)
        {
            var item = this[index];
            var context = owner.CurrentEditContext;
            context?.OnChanging(WorkflowElementChangeAction.Remove, item);
            base.RemoveItem(index);
            context?.OnChanged(WorkflowElementChangeAction.Remove, item);
        }

        protected override void ClearItems()
        {
            while (Count > 0) RemoveItem(Count - 1);
        }
    }

    public class ActivityCollection : WorkflowElementCollection<Activity>
    {
        public ActivityCollection(Workflow owner) : base(owner) { }
    }
}

namespace SelleZo.Sequence.Internal
{
    public interface IWorkflowElementCollection
    {
        bool IsLoaded { get; }
        void Load();
    }

    /// <summary>
    /// A collection whose items are stored on their own rather than inside their parent.
    /// </summary>
    public interface IPersistedWorkflowElementCollection : IWorkflowElementCollection
    {
    }
}

namespace SelleZo.Sequence.Activities
{
    public class Activity : WorkflowElement
    {
        public Workflow Workflow => ParentWorkflow;
    }

    public class FormActivity : Activity
    {
        Guid formId;

        public Guid FormId { get => formId; set => SetValue(ref formId, value); }

        /// <summary>
        /// Found by FormId when the workflow fixes up its children.
        /// </summary>
        public Form Form { get; internal set; }
    }
}

namespace SelleZo.Sequence.Forms
{
    public class Form : WorkflowElement
    {
        public Workflow Workflow => ParentWorkflow;
    }

    public class StandaloneForm : Form
    {
    }

    public class FormCollection : WorkflowElementCollection<Form>
    {
        public FormCollection(Workflow owner) : base(owner) { }
    }
}
