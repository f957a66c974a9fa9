/*
 * Carries one element's stored source control state: its identity, whether it is checked out and
 * by which user id, and whether it is new. Identity is the element id and type alone, so equality
 * and hashing ignore the checkout fields.
 */
namespace SelleZo.Sequence.SourceControl
{
	using System;

	public class SourceControlWorkflowItem
	{
		private readonly Guid workflowElementId;
		private readonly Guid workflowElementType;
		private readonly bool isCheckedOut;
		private readonly int checkedOutByUserId;
		private readonly bool isNewWorkflowElement;

		public SourceControlWorkflowItem(Guid workflowElementId, Guid workflowElementType, bool isCheckedOut, int checkedOutByUserId, bool isNewWorkflowElement)
		{
			this.workflowElementId = workflowElementId;
			this.workflowElementType = workflowElementType;
			this.isCheckedOut = isCheckedOut;
			this.checkedOutByUserId = checkedOutByUserId;
			this.isNewWorkflowElement = isNewWorkflowElement;
		}

		public Guid WorkflowElementId
		{
			get { return this.workflowElementId; }
		}

		public Guid WorkflowElementType
		{
			get { return this.workflowElementType; }
		}

		public bool IsCheckedOut
		{
			get { return this.isCheckedOut; }
		}

		public bool IsNewWorkflowElement
		{
			get { return this.isNewWorkflowElement; }
		}

		public int CheckedOutByUserId
		{
			get { return this.checkedOutByUserId; }
		}

		/// <summary>
		/// Two items for the same element compare equal even if one is checked out and the other is
		/// not. A HashSet keeps only the first of them.
		/// </summary>
		public override bool Equals(object obj)
		{
			var other = obj as SourceControlWorkflowItem;

			return other != null &&
							other.WorkflowElementId == this.WorkflowElementId &&
							other.WorkflowElementType == this.WorkflowElementType;
		}

		public override int GetHashCode()
		{
			// The string concatenation calls ToString on the type Guid implicitly. Each Guid
			// renders as 36 characters, so the 72-character key splits unambiguously, and equal
			// items get equal hashes.
			return (this.workflowElementId.ToString() + this.workflowElementType).GetHashCode();
		}
	}
}
