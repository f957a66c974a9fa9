using SelleZo.Sequence.Runtime;

namespace SelleZo.Sequence.SourceControl
{
    public partial class SourceControlService
    {
        /// <summary>
        /// Checks an element out for the user before it is edited: a free element is checked out
        /// (not recursively), one this user holds is left as it is, and one another user holds
        /// refuses the edit with a CheckoutException.
        /// </summary>
        private void TryCheckoutWorkflowElement(WorkflowElement workflowElement, int userId)
        {
            WorkflowElementSourceControlStatus status = IsCheckedOut(workflowElement);

            if (!status.IsCheckedOut)
            {
                CheckOut(workflowElement, userId, false);
            }
            else if (status.CheckedOutByUserId != userId)
            {
                throw new CheckoutException("The element " + workflowElement.Name + " is checked out by another user.");
            }
        }
    }
}
