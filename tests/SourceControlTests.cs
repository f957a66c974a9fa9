/*
 * Exercises the source-control service of a workflow engine against a workflow "Orders" with two
 * activities and one form linked to the "approve" activity. xUnit builds a new instance for each
 * test, so the constructor registers a fresh workflow and makes user 1 the current principal every
 * time. Edits go through a design-service edit context, and several tests check that such edits
 * check elements out as a side effect. Assertions cover check-out ownership, recursive check-in
 * and undo, version listing, and retrieval by number or label, plus refusals raised as
 * CheckoutException or DbException.
 */
using System;
using System.Configuration;
using System.Data.Common;
using System.Linq;
using System.Threading;
using SelleZo.Sequence;
using SelleZo.Sequence.Activities;
using SelleZo.Sequence.Forms;
using SelleZo.Sequence.Runtime;
using SelleZo.Sequence.SourceControl;
using Xunit;

namespace Enterprise.Tests
{
    public class SourceControlTests
    {
        readonly WorkflowEngine engine = new WorkflowEngine(ConfigurationManager.AppSettings);
        /// <summary>
        /// Assigned in the constructor because a C# field initializer cannot read the instance
        /// field engine.
        /// </summary>
        readonly ISourceControlService service;
        readonly Workflow workflow = new Workflow { Name = "Orders" };
        readonly Activity review = new Activity { Name = "review" };
        readonly FormActivity approve = new FormActivity { Name = "approve" };
        readonly Form approveForm = new Form { Name = "approveForm" };

        public SourceControlTests()
        {
            service = engine.GetServiceWithCheck<ISourceControlService>();
            // Links the form activity to its form by id, which the recursive undo test later
            // expects to resolve back to approveForm.
            approve.FormId = approveForm.Id;
            workflow.Activities.Add(review);
            workflow.Activities.Add(approve);
            workflow.Forms.Add(approveForm);
            engine.GetService<WorkflowDefinitionService>().AddWorkflow(workflow);
            // Edits in every test are attributed to user 1 unless a test switches the principal.
            As(1);
        }

        /// <summary>
        /// Thread.CurrentPrincipal is set for the current thread, and the name is built from the
        /// id, so user 2 becomes "user2".
        /// </summary>
        static void As(int userId) => Thread.CurrentPrincipal = new SequencePrincipal(userId, "user" + userId);

        /// <summary>
        /// The using block disposes the context even when change or SubmitChanges throws, which the
        /// refused-edit test relies on.
        /// </summary>
        void Edit(WorkflowElement element, Action change)
        {
            using (var context = engine.GetServiceWithCheck<IWorkflowDesignService>().RequestEditContext(element))
            {
                change();
                context.SubmitChanges();
            }
        }

        void Rename(WorkflowElement element, string name) => Edit(element, () => element.Name = name);

        [Fact]
        public void CheckOutHoldsTheElementForTheUser()
        {
            // The last argument is the recursive flag; the tests that pass true are the ones named
            // recursive.
            service.CheckOut(review, 1, false);

            var status = service.IsCheckedOut(review);
            Assert.True(status.IsCheckedOut);
            Assert.Equal(1, status.CheckedOutByUserId);
            // A second user's check-out of a held element is expected to fail at the database
            // layer, not with CheckoutException.
            Assert.ThrowsAny<DbException>(() => service.CheckOut(review, 2, false));
        }

        [Fact]
        public void RecursiveCheckInStoresEveryHeldElementAndReleasesThem()
        {
            // These renames go through Edit, which checks the elements out for user 1, so the
            // recursive check-in has held elements to store and release.
            Rename(review, "inspect");
            Rename(approveForm, "approval");

            // Arguments are the user, label, description and recursive flag.
            service.CheckIn(workflow, 1, "release", "first release", true);

            Assert.Empty(service.GetCheckedoutByUser(workflow, 1));
            Assert.Equal("release", service.GetVersions(workflow.Id, review).Single().LabelName);
            Assert.Equal("first release", service.GetVersions(workflow.Id, approveForm).Single().Description);
            // ThrowsAny passes whichever of the two calls fails and also accepts subclasses of
            // DbException.
            Assert.ThrowsAny<DbException>(() => { service.CheckOut(review, 2, false); service.CheckIn(review, 1, null, null, false); });
        }

        [Fact]
        public void UndoCheckOutRestoresTheLatestVersion()
        {
            // This check-in creates the version that the undo falls back to.
            service.CheckIn(review, 1, null, null, false);
            Rename(review, "changed");

            service.UndoCheckOut(review, 1, false);

            Assert.Equal("review", review.Name);
            Assert.False(service.IsCheckedOut(review).IsCheckedOut);
        }

        [Fact]
        public void StatusQueriesReportWhoHoldsWhat()
        {
            // The non-recursive check-in gives the workflow itself a version, which is why its id
            // appears in canGet.
            service.CheckIn(workflow, 1, null, null, false);
            service.CheckOut(review, 1, false);
            As(2);
            service.CheckOut(approve, 2, false);

            var status = service.GetWorkflowElementsStatus(workflow.Id);
            Assert.Equal(2, status[approve].CheckedOutByUserId);
            Assert.False(status[approveForm].IsCheckedOut);
            // One overload takes the workflow id and the other the workflow; both return only the
            // elements that user holds.
            Assert.Equal(new WorkflowElement[] { review }, service.GetCheckedoutByUser(workflow.Id, 1));
            Assert.Equal(new WorkflowElement[] { approve }, service.GetCheckedoutByUser(workflow, 2));
            var canGet = service.GetCanGetVersionRecursive(workflow, 1).Select(i => i.WorkflowElementId).ToList();
            Assert.Contains(review.Id, canGet);
            Assert.Contains(workflow.Id, canGet);
            // approve is excluded because user 2 holds it.
            Assert.DoesNotContain(approve.Id, canGet);
        }

        [Fact]
        public void VersionsListEveryCheckInNewestFirst()
        {
            service.CheckIn(review, 1, "one", "first", false);
            // A second check-in with no edit in between still adds its own version.
            service.CheckIn(review, 1, "two", "second", false);

            var versions = service.GetVersions(workflow.Id, review).ToList();

            // Newest first: "two" comes before "one", and version ids grow, so the first entry has
            // the larger id.
            Assert.Equal(new[] { "two", "one" }, versions.Select(v => v.LabelName));
            Assert.True(versions[0].VersionId > versions[1].VersionId);
            // The display name comes back as the id "1", not the principal name "user1".
            Assert.Equal("1", versions[0].UserDisplayName);
            Assert.Equal(review.Id, versions[0].WorkflowElementId);
        }

        [Fact]
        public void GetVersionByNumberOrLabelAndTheFormFollowsItsActivity()
        {
            service.CheckIn(review, 1, null, null, false);
            var first = service.GetVersions(workflow.Id, review).Single().VersionId;
            Rename(review, "second");
            service.CheckIn(review, 1, null, null, false);

            // Fetching by version number with a null label restores the name to "review" and
            // leaves the element not checked out.
            service.GetVersion(review, 1, first, null, false);
            Assert.Equal("review", review.Name);
            Assert.False(service.IsCheckedOut(review).IsCheckedOut);

            Rename(approveForm, "F1");
            service.CheckIn(approveForm, 1, null, null, false);
            // Label "L" marks approve and the workflow while the form's latest version is F1; F2
            // is checked in after the label.
            service.CheckIn(approve, 1, "L", null, false);
            service.CheckIn(workflow, 1, "L", null, false);
            Rename(approveForm, "F2");
            service.CheckIn(approveForm, 1, null, null, false);
            Rename(approve, "changed");

            // Version number 0 with label "L" restores approve to "approve" and the form to F1
            // rather than the newer F2, so the form follows its activity's labelled version.
            service.GetVersion(workflow, 1, 0, "L", true);

            Assert.Equal("approve", approve.Name);
            Assert.Equal("F1", approveForm.Name);
        }

        [Fact]
        public void EditsCheckOutChangedAndSavedNewElements()
        {
            // The new activity is not checked out until the workflow edit adds it, while the
            // untouched approve stays free.
            var added = new Activity { Name = "added" };

            Rename(review, "edited");
            Edit(workflow, () => workflow.Activities.Add(added));

            Assert.Equal(1, service.IsCheckedOut(review).CheckedOutByUserId);
            Assert.True(service.IsCheckedOut(added).IsCheckedOut);
            Assert.False(service.IsCheckedOut(approve).IsCheckedOut);
        }

        [Fact]
        public void UndoIsRefusedForAnElementNotHeldByThisUser()
        {
            // First no one holds review; then user 2 holds it, and in both cases user 1's undo is
            // refused.
            Assert.Throws<CheckoutException>(() => service.UndoCheckOut(review, 1, false));
            service.CheckOut(review, 2, false);
            Assert.Throws<CheckoutException>(() => service.UndoCheckOut(review, 1, false));
        }

        [Fact]
        public void EditOfAnElementAnotherUserHoldsIsRefused()
        {
            service.CheckOut(review, 2, false);

            // The current principal is user 1, so editing an element that user 2 holds is refused
            // and the name stays unchanged.
            Assert.Throws<CheckoutException>(() => Rename(review, "mine"));
            Assert.Equal("review", review.Name);
        }

        [Fact]
        public void StandaloneFormIsNotUnderSourceControl()
        {
            var standalone = new StandaloneForm { Name = "standalone" };

            // A form outside any workflow accepts both calls without error but leaves no hold and
            // no versions.
            service.CheckOut(standalone, 1, false);
            service.CheckIn(standalone, 1, "label", null, false);

            Assert.False(service.IsCheckedOut(standalone).IsCheckedOut);
            Assert.Empty(service.GetVersions(workflow.Id, standalone));
        }

        [Fact]
        public void RecursiveUndoRemovesNewActivitiesAndPutsBackDeletedOnes()
        {
            service.CheckIn(workflow, 1, null, null, false);
            service.CheckIn(approve, 1, null, null, false);
            service.CheckIn(approveForm, 1, null, null, false);
            // Stored versions of the workflow, approve and form exist before this explicit
            // check-out, so the undo has something to restore.
            service.CheckOut(workflow, 1, false);
            Edit(workflow, () => workflow.Activities.Add(new Activity { Name = "added" }));
            Edit(workflow, () => workflow.Activities.Remove(approve));

            service.UndoCheckOut(workflow, 1, true);

            // The added activity is gone, approve is back in its original position, and its form
            // link resolves again.
            Assert.Equal(new[] { "review", "approve" }, workflow.Activities.Select(a => a.Name));
            Assert.Equal(new[] { approveForm }, workflow.Forms);
            Assert.Equal(approveForm, ((FormActivity)workflow.GetActivity(approve.Id)).Form);
            Assert.Empty(service.GetCheckedoutByUser(workflow, 1));
        }
    }
}
