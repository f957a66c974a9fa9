// Stand-in for the platform's built-in engine services: the workflow definitions the engine holds,
// and the design service that hands out edit contexts.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelleZo.Sequence.Runtime
{
    public interface IWorkflowDefinitionService
    {
        Workflow GetWorkflow(Guid workflowId);
        IEnumerable<WorkflowSpace> WorkflowSpaces { get; }
    }

    public class WorkflowSpace
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public interface IWorkflowDesignService
    {
        event EventHandler<WorkflowElementEventArgs> WorkflowEditContextCreating;
        event EventHandler<WorkflowContextEventArgs> WorkflowEditContextCreated;
        WorkflowEditContext RequestEditContext(WorkflowElement workflowElement);
    }

    public class WorkflowDefinitionService : WorkflowEngineService, IWorkflowDefinitionService
    {
        readonly Dictionary<Guid, Workflow> workflows = new Dictionary<Guid, Workflow>();

        /// <summary>
        /// Adds a workflow the host has built to the definitions; it and its elements count as saved.
        /// </summary>
        public void AddWorkflow(Workflow workflow)
        {
            workflow.FixUpParentChildRelationship();
            workflow.IsPersisted = true;
            foreach (var activity in workflow.Activities) activity.IsPersisted = true;
            foreach (var form in workflow.Forms) form.IsPersisted = true;
            workflows[workflow.Id] = workflow;
        }

        public Workflow GetWorkflow(Guid workflowId) => workflows.TryGetValue(workflowId, out var workflow) ? workflow : null;

        /// <summary>
        /// The workflow spaces imported so far, from the platform store.
        /// </summary>
        public IEnumerable<WorkflowSpace> WorkflowSpaces =>
            Deployment.PlatformStore.Of(Engine).Load().Elements("workflowSpace")
                .Select(w => new WorkflowSpace { Id = (Guid)w.Attribute("id"), Name = (string)w.Attribute("name") }).ToList();
    }

    public class WorkflowDesignService : WorkflowEngineService, IWorkflowDesignService
    {
        public event EventHandler<WorkflowElementEventArgs> WorkflowEditContextCreating;
        public event EventHandler<WorkflowContextEventArgs> WorkflowEditContextCreated;

        /// <summary>
        /// A context for the element, owned by the current user.
        /// </summary>
        public WorkflowEditContext RequestEditContext(WorkflowElement workflowElement)
        {
            WorkflowEditContextCreating?.Invoke(this, new WorkflowElementEventArgs(workflowElement));
            var context = new WorkflowEditContext(workflowElement, Engine.GetCurrentUser());
            WorkflowEditContextCreated?.Invoke(this, new WorkflowContextEventArgs(context));
            return context;
        }
    }
}
