/*
 * Defines the base for source-control data providers. Initialize builds a DataProvider from a
 * configuration collection through DataProviderFactory and keeps it. Derived classes reach that
 * object through the protected Provider property to implement the abstract check-in, check-out,
 * status, version and XML retrieval operations. Initialize has to run before any derived operation
 * touches Provider, because the field is unset until then.
 */
using SelleZo.Sequence.Data;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace SelleZo.Sequence.SourceControl.Data
{
    public abstract class SourceControlDataProvider : ISourceControlDataProvider, IDataProvider
    {
        /// <summary>
        /// Holds the data access object created by Initialize. It stays null until Initialize runs,
        /// and each later call to Initialize replaces it with a newly created one.
        /// </summary>
        private DataProvider provider;

        protected DataProvider Provider
        {
            get { return this.provider; }
        }

        public void Initialize(NameValueCollection config)
        {
            this.provider = DataProviderFactory.Create(config);
        }

        /// <summary>
        /// Single-element members identify an element by the workflow id plus an element id and an
        /// element type. The dictionary-returning members work over a whole workflow. Most members
        /// also take the acting user id.
        /// </summary>
        public abstract void CheckIn(Guid workflowId, Guid workflowElementId, Guid workflowElementType, string xml, int userId, string labelName, string labelDescription, bool recursive);
        public abstract void CheckOut(Guid workflowId, Guid workflowElementId, Guid workflowElementType, int userId, bool recursive);
        public abstract SourceControlWorkflowItem IsCheckedOut(Guid workflowId, Guid workflowElementId, Guid workflowElementType);
        public abstract IDictionary<string, SourceControlWorkflowItem> GetWorkflowElementsStatus(Guid workflowId);
        public abstract IDictionary<string, SourceControlWorkflowItem> GetCheckedoutByUser(Guid workflowId, int userId);
        public abstract string GetLatestWorkflowElementXml(Guid workflowId, Guid workflowElementId, Guid workflowElementType, int userId);
        public abstract void UndoCheckOut(Guid workflowId, Guid workflowElementId, Guid workflowElementType, int userId, bool recursive);
        public abstract IDictionary<string, SourceControlWorkflowItem> GetCanGetVersionByUser(Guid workflowId, int userId);
        public abstract IEnumerable<SourceControlVersion> GetVersions(Guid workflowId, Guid workflowElementId, Guid workflowElementType);
        public abstract string GetWorkflowElementXmlByVersion(Guid workflowId, Guid workflowElementId, Guid workflowElementType, int userId, int versionId, string labelName);
        public abstract string GetWorkflowElementXmlClosestToParentVersion(Guid workflowId, Guid parentWorkflowElementId, Guid parentWorkflowElementType, Guid workflowElementId, Guid workflowElementType, int userId, int versionId, string labelName);
    }
}
