/*
 * Declares the storage-side contract for workflow element source control. An element is identified
 * by three raw Guids (workflow, element id, element type) plus an integer user id, not by element
 * objects. Content moves as XML strings: check-in takes the serialized element, and the get
 * methods return it. Status queries return SourceControlWorkflowItem records in string-keyed
 * dictionaries, and version history returns SourceControlVersion records.
 */
namespace SelleZo.Sequence.SourceControl
{
	using System;
	using System.Collections.Generic;

	using SelleZo.Sequence.Data;

	public interface ISourceControlDataProvider : IDataProvider
	{
		/// <summary>
		/// The element arrives already serialized in xml, and labelName and labelDescription travel
		/// with that same check-in call.
		/// </summary>
		void CheckIn(Guid workflowId, Guid workflowElementId, Guid workflowElementType, string xml, int userId, string labelName, string labelDescription, bool recursive);

		void CheckOut(Guid workflowId, Guid workflowElementId, Guid workflowElementType, int userId, bool recursive);

		void UndoCheckOut(Guid workflowId, Guid workflowElementId, Guid workflowElementType, int userId, bool recursive);

		string GetLatestWorkflowElementXml(Guid workflowId, Guid workflowElementId, Guid workflowElementType, int userId);
		
		SourceControlWorkflowItem IsCheckedOut(Guid workflowId, Guid workflowElementId, Guid workflowElementType);

		IDictionary<string, SourceControlWorkflowItem> GetWorkflowElementsStatus(Guid workflowId);

		IDictionary<string, SourceControlWorkflowItem> GetCheckedoutByUser(Guid workflowId, int userId);

		IDictionary<string, SourceControlWorkflowItem> GetCanGetVersionByUser(Guid workflowId, int userId);

		IEnumerable<SourceControlVersion> GetVersions(Guid workflowId, Guid workflowElementId, Guid workflowElementType);

		string GetWorkflowElementXmlByVersion(Guid workflowId, Guid workflowElementId, Guid workflowElementType, int userId, int versionId, string labelName);
		
		/// <summary>
		/// Unlike GetWorkflowElementXmlByVersion, this takes a parent identity as well as the child
		/// identity, together with the version id and label name.
		/// </summary>
		string GetWorkflowElementXmlClosestToParentVersion(Guid workflowId, Guid parentWorkflowElementId, Guid parentWorkflowElementType, Guid workflowElementId, Guid workflowElementType, int userId, int versionId, string labelName);
	}
}
