/*
 * Holds one checked-in version of a workflow element: its number, label, description, who checked
 * it in and when. The constructor sets every field, and no member writes them afterwards.
 */
namespace SelleZo.Sequence.SourceControl
{
	using System;

	public class SourceControlVersion
	{
		private int versionId;
		private string labelName;
		private string description;
		private string userDisplayName;
		private DateTime checkInDate;
		/// <summary>
		/// The element id and type pair records which element this version belongs to. It matches
		/// the Guid pair used to identify elements in ISourceControlDataProvider.
		/// </summary>
		private Guid workflowElementId;
		private Guid workflowElementType;

		public SourceControlVersion(int versionId, string labelName, string description, string userDisplayName, DateTime checkInDate, Guid workflowElementId, Guid workflowElementType)
		{
			this.versionId = versionId;
			this.labelName = labelName;
			this.description = description;
			this.userDisplayName = userDisplayName;
			this.checkInDate = checkInDate;
			this.workflowElementId = workflowElementId;
			this.workflowElementType = workflowElementType;
		}

		/// <summary>
		/// The integer passed back as versionId when a specific version's XML is requested.
		/// </summary>
		public int VersionId
		{
			get { return this.versionId; }
		}

		public string LabelName
		{
			get { return this.labelName; }
		}

		public string Description
		{
			get { return this.description; }
		}

		public string UserDisplayName
		{
			get { return this.userDisplayName; }
		}

		public DateTime CheckInDate
		{
			get { return this.checkInDate; }
		}

		public Guid WorkflowElementId
		{
			get { return this.workflowElementId; }
		}

		public Guid WorkflowElementType
		{
			get { return this.workflowElementType; }
		}
	}
}
