/*
 * Declares the object-level source control operations that work on WorkflowElement and Workflow
 * instances instead of Guid triples. The status and checked-out queries each have two overloads,
 * one taking a workflow id and one taking a Workflow. Status comes back as
 * WorkflowElementSourceControlStatus keyed by the element itself.
 */
namespace SelleZo.Sequence.SourceControl
{
	using System.Collections.Generic;

	using SelleZo.Sequence;
	using SelleZo.Sequence.SourceControl;

	public interface ISourceControlService
	{
		/// <summary>
		/// Unlike CheckOut and UndoCheckOut, the element parameter here carries no NotNull mark.
		/// </summary>
		void CheckIn(WorkflowElement workflowElement, int userId, string labelName, string labelDescription, bool recursive);

		void CheckOut([SelleZo.Sequence.NotNull] WorkflowElement workflowElement, int userId, bool recursive);

		void UndoCheckOut([SelleZo.Sequence.NotNull] WorkflowElement workflowElement, int userId, bool recursive);

		WorkflowElementSourceControlStatus IsCheckedOut(WorkflowElement workflowElement);

		IDictionary<WorkflowElement, WorkflowElementSourceControlStatus> GetWorkflowElementsStatus(System.Guid workflowId);

		IDictionary<WorkflowElement, WorkflowElementSourceControlStatus> GetWorkflowElementsStatus([SelleZo.Sequence.NotNull] Workflow workflow);

		IEnumerable<WorkflowElement> GetCheckedoutByUser(System.Guid workflowId, int userId);

		IEnumerable<WorkflowElement> GetCheckedoutByUser([SelleZo.Sequence.NotNull] Workflow workflow, int userId);

		IEnumerable<SourceControlWorkflowItem> GetCanGetVersionRecursive(Workflow workflow, int userId);

		IEnumerable<SourceControlVersion> GetVersions(System.Guid workflowId, [SelleZo.Sequence.NotNull] WorkflowElement workflowElement);

		/// <summary>
		/// Returns nothing, whereas the data provider's version lookups return XML.
		/// </summary>
		void GetVersion([SelleZo.Sequence.NotNull] WorkflowElement workflowElement, int userId, int versionId, string labelName, bool recursive);
	}
}
