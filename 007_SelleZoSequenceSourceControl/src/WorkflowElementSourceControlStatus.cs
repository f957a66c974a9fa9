/*
 * Pairs a WorkflowElement with its checkout flag and the id of the user holding it. Only code in
 * the same assembly can change the two values after construction.
 */
namespace SelleZo.Sequence.SourceControl
{
	public sealed class WorkflowElementSourceControlStatus
	{
		WorkflowElement workflowElement;
		bool isCheckedOut;
		int checkedOutByUserId;

		/// <summary>
		/// Starts as not checked out, with user id 0.
		/// </summary>
		public WorkflowElementSourceControlStatus(WorkflowElement workflowElement)
		{
			this.workflowElement = workflowElement;
			this.isCheckedOut = false;
			this.checkedOutByUserId = 0;
		}

		public WorkflowElementSourceControlStatus(WorkflowElement workflowElement, bool isCheckedOut, int checkedOutByUserId)
		{
			this.workflowElement = workflowElement;
			this.isCheckedOut = isCheckedOut;
			this.checkedOutByUserId = checkedOutByUserId;
		}

		public WorkflowElement WorkflowElement
		{
			get { return this.workflowElement; }
		}

		public bool IsCheckedOut
		{
			get { return this.isCheckedOut; }
			// Public callers can read this but not set it, so only this assembly updates checkout
			// state.
			internal set { this.isCheckedOut = value; }
		}

		public int CheckedOutByUserId
		{
			get { return this.checkedOutByUserId; }
			internal set { this.checkedOutByUserId = value; }
		}
	}
}
