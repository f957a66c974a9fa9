// Stand-in for the platform's design-time edit context: changes to a workflow's elements made while
// it is open are announced before they apply, and submitting raises ChangesSaved.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SelleZo.Sequence.Runtime;

namespace SelleZo.Sequence
{
    public enum WorkflowElementChangeAction
    {
        Add,
        Update,
        Remove
    }

    public class WorkflowElementEventArgs : EventArgs
    {
        public WorkflowElementEventArgs(WorkflowElement workflowElement) { WorkflowElement = workflowElement; }
        public WorkflowElement WorkflowElement { get; }
    }

    public class WorkflowContextEventArgs : EventArgs
    {
        public WorkflowContextEventArgs(WorkflowEditContext context) { Context = context; }
        public WorkflowEditContext Context { get; }
    }

    public class WorkflowElementChangingEventArgs : EventArgs
    {
        public WorkflowElementChangingEventArgs(WorkflowElementChangeAction action, IEnumerable<WorkflowElement> workflowElements)
        {
            Action = action;
            WorkflowElements = workflowElements;
        }

        public WorkflowElementChangeAction Action { get; }
        public IEnumerable<WorkflowElement> WorkflowElements { get; }
    }

    public class WorkflowElementChangedEventArgs : WorkflowElementChangingEventArgs
    {
        public WorkflowElementChangedEventArgs(WorkflowElementChangeAction action, IEnumerable<WorkflowElement> workflowElements) : base(action, workflowElements) { }
    }

    public class WorkflowEditContextChangesSavedEventArgs : EventArgs
    {
        public WorkflowEditContextChangesSavedEventArgs(WorkflowChanges changes) { Changes = changes; }
        public WorkflowChanges Changes { get; }
    }

    public class WorkflowChanges
    {
        public IList<WorkflowElement> AddedWorkflowElements { get; } = new List<WorkflowElement>();
    }

    public class ApplyChangesIgnorePropery
    {
        public ApplyChangesIgnorePropery(Type type, string propertyName)
        {
            Type = type;
            PropertyName = propertyName;
        }

        public Type Type { get; }
        public string PropertyName { get; }
    }

    public class ApplyChangesOptions
    {
        public IList<ApplyChangesIgnorePropery> IgnoreProperties { get; } = new List<ApplyChangesIgnorePropery>();

        internal bool Ignores(Type type, string propertyName) =>
            IgnoreProperties.Any(p => p.Type.IsAssignableFrom(type) && p.PropertyName == propertyName);
    }

    public class WorkflowEditContext : IDisposable
    {
        readonly Workflow workflow;
        readonly WorkflowEditContext previous;

        internal WorkflowEditContext(WorkflowElement root, SequencePrincipal user)
        {
            RootWorkflowElement = root;
            User = user;
            workflow = root.OwnerWorkflow ?? throw new InvalidOperationException("The element " + root.Name + " belongs to no workflow.");
            previous = workflow.CurrentEditContext;
            workflow.CurrentEditContext = this;
        }

        public SequencePrincipal User { get; }

        public WorkflowElement RootWorkflowElement { get; }

        public WorkflowChanges Changes { get; } = new WorkflowChanges();

        public event EventHandler<WorkflowElementChangingEventArgs> WorkflowElementChanging;
        public event EventHandler<WorkflowElementChangedEventArgs> WorkflowElementChanged;
        public event EventHandler<WorkflowEditContextChangesSavedEventArgs> ChangesSaved;
        public event EventHandler ContextDisposing;

        internal void OnChanging(WorkflowElementChangeAction action, WorkflowElement element) =>
            WorkflowElementChanging?.Invoke(this, new WorkflowElementChangingEventArgs(action, new[] { element }));

        internal void OnChanged(WorkflowElementChangeAction action, WorkflowElement element) =>
            WorkflowElementChanged?.Invoke(this, new WorkflowElementChangedEventArgs(action, new[] { element }));

        internal void OnAdded(WorkflowElement element) => Changes.AddedWorkflowElements.Add(element);

        public void OverrideFrom(WorkflowElement source) => OverrideFrom(source, new Dictionary<Guid, bool>(), new ApplyChangesOptions());

        /// <summary>
        /// Copies every property of the source onto the context's element, child collections
        /// included, except those the options ignore; overridden records the element's id.
        /// </summary>
        public void OverrideFrom(WorkflowElement source, IDictionary<Guid, bool> overridden, ApplyChangesOptions options)
        {
            var target = RootWorkflowElement;
            if (source.GetType() != target.GetType())
            {
                throw new InvalidOperationException("A " + source.GetType().Name + " cannot override a " + target.GetType().Name + ".");
            }
            foreach (var property in WorkflowElement.ValueProperties(target.GetType()).Where(p => !options.Ignores(target.GetType(), p.Name)))
            {
                property.SetValue(target, property.GetValue(source));
            }
            foreach (var property in WorkflowElement.CollectionProperties(target.GetType()).Where(p => !options.Ignores(target.GetType(), p.Name)))
            {
                var items = (IList)property.GetValue(target);
                items.Clear();
                foreach (var item in ((IEnumerable)property.GetValue(source)).Cast<object>().ToList())
                {
                    items.Add(item);
                }
            }
            target.FixUpParentChildRelationship();
            overridden[target.Id] = true;
        }

        /// <summary>
        /// Every element of the workflow needs a name and an id of its own.
        /// </summary>
        public void Validate()
        {
            var elements = new WorkflowElement[] { workflow }.Concat(workflow.Activities).Concat(workflow.Forms).ToList();
            var unnamed = elements.FirstOrDefault(e => string.IsNullOrWhiteSpace(e.Name));
            if (unnamed != null)
            {
                throw new InvalidOperationException("The element " + unnamed.Id + " has no name.");
            }
            var duplicate = elements.GroupBy(e => e.Id).FirstOrDefault(g => g.Count() > 1);
            if (duplicate != null)
            {
                throw new InvalidOperationException("The id " + duplicate.Key + " is used by more than one element.");
            }
        }

        /// <summary>
        /// Keeps the changes: added elements count as persisted from now on.
        /// </summary>
        public void SubmitChanges()
        {
            foreach (var element in Changes.AddedWorkflowElements)
            {
                element.IsPersisted = true;
            }
            ChangesSaved?.Invoke(this, new WorkflowEditContextChangesSavedEventArgs(Changes));
        }

        public void Dispose()
        {
            ContextDisposing?.Invoke(this, EventArgs.Empty);
            workflow.CurrentEditContext = previous;
        }
    }
}
