/*
 * Implements the source-control operations on top of stored procedures. Each method builds a
 * stored-procedure command through the inherited Provider and binds its arguments as typed
 * parameters. It then either runs the command without reading results, or reads rows into
 * SourceControlWorkflowItem objects, SourceControlVersion objects or an XML string. Per-workflow
 * storage is chosen by name: data and metadata table names are built from fixed prefixes plus the
 * workflow id and passed to the procedures as string parameters. The class keeps no state of its
 * own between calls besides the Provider, so Initialize must have run first.
 */
using SelleZo.Sequence.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace SelleZo.Sequence.SourceControl.Data.Sql
{
    public class SqlSourceControlDataProvider : SourceControlDataProvider
    {
        /// <summary>
        /// A table name is this prefix followed by the workflow id in the Guid "N" format, which is
        /// 32 hex digits with no hyphens. For example, workflow id
        /// 01234567-89ab-cdef-0123-456789abcdef gives tblWfSCData0123456789abcdef0123456789abcdef,
        /// so every workflow id maps to its own name.
        /// </summary>
        public const string DataTableDefaultPrefix = "tblWfSCData";
        /// <summary>
        /// Metadata table names follow the same prefix-plus-"N"-format pattern as the data table.
        /// This constant is protected, so only this class and its subclasses can read it.
        /// </summary>
        protected const string MetaDataTableDefaultPrefix = "tblWfSCMetaData";

        /// <summary>
        /// Sends the element's XML, the acting user, and the label name and description to
        /// spSC_CheckIn. Both per-workflow table names are included so the procedure can address
        /// this workflow's storage.
        /// </summary>
        public override void CheckIn(Guid workflowId, Guid workflowElementId, Guid workflowElementType, string xml, int userId, string labelName, string labelDescription, bool recursive)
        {
            DbCommand command = this.Provider.CreateCommandByCommandType(CommandType.StoredProcedure, "spSC_CheckIn");
            command.AddInParameter("@workflowId", DbType.Guid, workflowId);
            command.AddInParameter("@workflowElementId", DbType.Guid, workflowElementId);
            command.AddInParameter("@workflowElementType", DbType.Guid, workflowElementType);
            command.AddInParameter("@userId", DbType.Int32, userId);
            // Bound as DbType.Xml rather than as a string, so the database receives the value
            // typed as XML.
            command.AddInParameter("@xml", DbType.Xml, xml);
            command.AddInParameter("@labelName", DbType.String, labelName);
            // The label description is bound under the parameter name @description, not a name
            // matching the argument.
            command.AddInParameter("@description", DbType.String, labelDescription);
            // The table name travels as a string parameter, so the procedure receives it as a
            // value. Changing the prefix or the "N" format here would point the procedure at a
            // different table name than the one built in the other methods.
            command.AddInParameter("@sourceControlTable", DbType.String, string.Format("{0}{1:N}", DataTableDefaultPrefix, workflowId));
            command.AddInParameter("@sourceControlMetaDataTable", DbType.String, string.Format("{0}{1:N}", MetaDataTableDefaultPrefix, workflowId));

            // No result set is read; the method returns once the command has executed.
            this.Provider.ExecuteNonQuery(command);
        }

        /// <summary>
        /// Unlike CheckIn, no table names are passed. The procedure gets only the element identity,
        /// the user id and the recursive flag.
        /// </summary>
        public override void CheckOut(Guid workflowId, Guid workflowElementId, Guid workflowElementType, int userId, bool recursive)
        {
            DbCommand command = this.Provider.CreateCommandByCommandType(CommandType.StoredProcedure, "spSC_Checkout");
            command.AddInParameter("@workflowId", DbType.Guid, workflowId);
            command.AddInParameter("@workflowElementId", DbType.Guid, workflowElementId);
            command.AddInParameter("@workflowElementType", DbType.Guid, workflowElementType);
            command.AddInParameter("@userId", DbType.Int32, userId);
            command.AddInParameter("@recursive", DbType.Boolean, recursive);

            this.Provider.ExecuteNonQuery(command);
        }

        public override string GetLatestWorkflowElementXml(Guid workflowId, Guid workflowElementId, Guid workflowElementType, int userId)
        {
            // Stays null when the procedure returns no row, so an empty result reaches the caller
            // as null rather than as an empty string.
            string xml = null;
            DbCommand command = this.Provider.CreateCommandByCommandType(CommandType.StoredProcedure, "spSC_GetLatestWorkflowElementXml");
            command.AddInParameter("@workflowId", DbType.Guid, workflowId);
            command.AddInParameter("@workflowElementId", DbType.Guid, workflowElementId);
            command.AddInParameter("@workflowElementType", DbType.Guid, workflowElementType);
            command.AddInParameter("@userId", DbType.Int32, userId);
            command.AddInParameter("@sourceControlTable", DbType.String, string.Format("{0}{1:N}", DataTableDefaultPrefix, workflowId));
            command.AddInParameter("@sourceControlMetaDataTable", DbType.String, string.Format("{0}{1:N}", MetaDataTableDefaultPrefix, workflowId));

            using (IDataReader reader = this.Provider.ExecuteReader(command))
            {
                // Only the first row is read and any further rows are ignored. The using block
                // disposes the reader before the value is returned.
                if (reader.Read())
                    xml = reader.Get<string>("fldXml");
            }
            return xml;
        }

        /// <summary>
        /// Only the data table name is passed, not the metadata table name.
        /// </summary>
        public override SourceControlWorkflowItem IsCheckedOut(Guid workflowId, Guid workflowElementId, Guid workflowElementType)
        {
            SourceControlWorkflowItem item = null;
            DbCommand command = this.Provider.CreateCommandByCommandType(CommandType.StoredProcedure, "spSC_IsCheckedout");
            command.AddInParameter("@workflowId", DbType.Guid, workflowId);
            command.AddInParameter("@workflowElementId", DbType.Guid, workflowElementId);
            command.AddInParameter("@workflowElementType", DbType.Guid, workflowElementType);
            command.AddInParameter("@sourceControlTable", DbType.String, string.Format("{0}{1:N}", DataTableDefaultPrefix, workflowId));

            using (IDataReader reader = this.Provider.ExecuteReader(command))
            {
                if (reader.Read())
                {
                    // A found row supplies the checked-out flag, the owning user and the
                    // new-element flag. The element id and type come from the arguments, not from
                    // the row.
                    item = new SourceControlWorkflowItem(workflowElementId, workflowElementType, reader.Get<bool>("fldIsCheckedout"), reader.Get<int>("fldUserId"), reader.Get<bool>("fldIsNew"));
                }
                else
                    item = new SourceControlWorkflowItem(workflowElementId, workflowElementType, false, 0, true);
            }
            return item;
        }


        /// <summary>
        /// Collects every row that spSC_GetWorkflowElementsStatus returns, keyed by element id and
        /// type. An empty result gives an empty dictionary, not null.
        /// </summary>
        public override IDictionary<string, SourceControlWorkflowItem> GetWorkflowElementsStatus(Guid workflowId)
        {
            Dictionary<string, SourceControlWorkflowItem> items = new Dictionary<string, SourceControlWorkflowItem>();
            DbCommand command = this.Provider.CreateCommandByCommandType(CommandType.StoredProcedure, "spSC_GetWorkflowElementsStatus");
            command.AddInParameter("@workflowId", DbType.Guid, workflowId);
            command.AddInParameter("@sourceControlTable", DbType.String, string.Format("{0}{1:N}", DataTableDefaultPrefix, workflowId));

            using (IDataReader reader = this.Provider.ExecuteReader(command))
            {
                while (reader.Read())
                {
                    // The checked-out flag is set to true for every row rather than read from a
                    // column.
                    SourceControlWorkflowItem item = new SourceControlWorkflowItem(reader.Get<Guid>("fldWorkflowElementId"), reader.Get<Guid>("fldWorkflowElementType"), true, reader.Get<int>("fldUserId"), reader.Get<bool>("fldIsNew"));
                    // The key is the element id's string form directly followed by the element
                    // type. Two rows with the same id and type make Dictionary.Add throw
                    // ArgumentException, which stops the loop.
                    items.Add(item.WorkflowElementId.ToString() + item.WorkflowElementType, item);
                }
            }
            return items;
        }

        public override IDictionary<string, SourceControlWorkflowItem> GetCheckedoutByUser(Guid workflowId, int userId)
        {
            Dictionary<string, SourceControlWorkflowItem> items = new Dictionary<string, SourceControlWorkflowItem>();
            DbCommand command = this.Provider.CreateCommandByCommandType(CommandType.StoredProcedure, "spSC_GetCheckedoutByUser");
            command.AddInParameter("@workflowId", DbType.Guid, workflowId);
            command.AddInParameter("@userId", DbType.Int32, userId);
            command.AddInParameter("@sourceControlTable", DbType.String, string.Format("{0}{1:N}", DataTableDefaultPrefix, workflowId));

            using (IDataReader reader = this.Provider.ExecuteReader(command))
            {
                while (reader.Read())
                {
                    SourceControlWorkflowItem item = new SourceControlWorkflowItem(reader.Get<Guid>("fldWorkflowElementId"), reader.Get<Guid>("fldWorkflowElementType"), true, reader.Get<int>("fldUserId"), reader.Get<bool>("fldIsNew"));
                    // The same key rule applies here: a repeated id-and-type pair makes Add throw.
                    items.Add(item.WorkflowElementId.ToString() + item.WorkflowElementType, item);
                }
            }
            return items;
        }

        /// <summary>
        /// Uses exactly the same parameters as CheckOut, so any parameter change there likely needs
        /// the same change here, but calls spSC_UndoCheckout instead.
        /// </summary>
        public override void UndoCheckOut(Guid workflowId, Guid workflowElementId, Guid workflowElementType, int userId, bool recursive)
        {
            DbCommand command = this.Provider.CreateCommandByCommandType(CommandType.StoredProcedure, "spSC_UndoCheckout");
            command.AddInParameter("@workflowId", DbType.Guid, workflowId);
            command.AddInParameter("@workflowElementId", DbType.Guid, workflowElementId);
            command.AddInParameter("@workflowElementType", DbType.Guid, workflowElementType);
            command.AddInParameter("@userId", DbType.Int32, userId);
            command.AddInParameter("@recursive", DbType.Boolean, recursive);

            this.Provider.ExecuteNonQuery(command);
        }

        /// <summary>
        /// Unlike the other two dictionary methods, this one passes both table names. It also reads
        /// the checked-out flag from the fldIsCheckedOut column instead of fixing it to true.
        /// </summary>
        public override IDictionary<string, SourceControlWorkflowItem> GetCanGetVersionByUser(Guid workflowId, int userId)
        {
            Dictionary<string, SourceControlWorkflowItem> items = new Dictionary<string, SourceControlWorkflowItem>();
            DbCommand command = this.Provider.CreateCommandByCommandType(CommandType.StoredProcedure, "spSC_GetCanGetVersionByUser");
            command.AddInParameter("@workflowId", DbType.Guid, workflowId);
            command.AddInParameter("@userId", DbType.Int32, userId);
            command.AddInParameter("@sourceControlTable", DbType.String, string.Format("{0}{1:N}", DataTableDefaultPrefix, workflowId));
            command.AddInParameter("@sourceControlMetaDataTable", DbType.String, string.Format("{0}{1:N}", MetaDataTableDefaultPrefix, workflowId));

            using (IDataReader reader = this.Provider.ExecuteReader(command))
            {
                while (reader.Read())
                {
                    SourceControlWorkflowItem item = new SourceControlWorkflowItem(reader.Get<Guid>("fldWorkflowElementId"), reader.Get<Guid>("fldWorkflowElementType"), reader.Get<bool>("fldIsCheckedOut"), reader.Get<int>("fldUserId"), reader.Get<bool>("fldIsNew"));
                    // The key is built as in the other dictionary methods, and a duplicate
                    // id-and-type pair makes Add throw.
                    items.Add(item.WorkflowElementId.ToString() + item.WorkflowElementType, item);
                }
            }
            return items;
        }

        /// <summary>
        /// workflowId is used only to build the two table names and is not bound as a parameter of
        /// its own. The list keeps the order in which the procedure returns rows, and an empty
        /// result gives an empty list.
        /// </summary>
        public override IEnumerable<SourceControlVersion> GetVersions(Guid workflowId, Guid workflowElementId, Guid workflowElementType)
        {
            List<SourceControlVersion> items = new List<SourceControlVersion>();
            DbCommand command = this.Provider.CreateCommandByCommandType(CommandType.StoredProcedure, "spSC_GetVersions");
            command.AddInParameter("@workflowElementId", DbType.Guid, workflowElementId);
            command.AddInParameter("@workflowElementType", DbType.Guid, workflowElementType);
            command.AddInParameter("@sourceControlTable", DbType.String, string.Format("{0}{1:N}", DataTableDefaultPrefix, workflowId));
            command.AddInParameter("@sourceControlMetaDataTable", DbType.String, string.Format("{0}{1:N}", MetaDataTableDefaultPrefix, workflowId));

            using (IDataReader reader = this.Provider.ExecuteReader(command))
            {
                while (reader.Read())
                {
                    // Each row becomes one version, carrying its number, label, description, the
                    // user's display name, the check-in date, and the element id and type read
                    // from the row.
                    SourceControlVersion item = new SourceControlVersion(
                                reader.Get<int>("fldVersionId"),
                                reader.Get<string>("fldLabelName"),
                                reader.Get<string>("fldDescription"),
                                reader.Get<string>("fldUserDisplayName"),
                                reader.Get<DateTime>("fldCheckInDate"),
                                reader.Get<Guid>("fldWorkflowElementId"),
                                reader.Get<Guid>("fldWorkflowElementType"));
                    items.Add(item);
                }
            }
            return items;
        }

        /// <summary>
        /// Sends both the version number and the label name, together with the user id and both
        /// table names. The first row's fldXml is returned, or null when there is no row.
        /// </summary>
        public override string GetWorkflowElementXmlByVersion(Guid workflowId, Guid workflowElementId, Guid workflowElementType, int userId, int versionId, string labelName)
        {
            string xml = null;
            DbCommand command = this.Provider.CreateCommandByCommandType(CommandType.StoredProcedure, "spSC_GetWorkflowElementXmlByVersion");
            command.AddInParameter("@workflowId", DbType.Guid, workflowId);
            command.AddInParameter("@workflowElementId", DbType.Guid, workflowElementId);
            command.AddInParameter("@workflowElementType", DbType.Guid, workflowElementType);
            command.AddInParameter("@userId", DbType.Int32, userId);
            command.AddInParameter("@versionId", DbType.Int32, versionId);
            command.AddInParameter("@labelName", DbType.String, labelName);
            command.AddInParameter("@sourceControlTable", DbType.String, string.Format("{0}{1:N}", DataTableDefaultPrefix, workflowId));
            command.AddInParameter("@sourceControlMetaDataTable", DbType.String, string.Format("{0}{1:N}", MetaDataTableDefaultPrefix, workflowId));

            using (IDataReader reader = this.Provider.ExecuteReader(command))
            {
                if (reader.Read())
                    xml = reader.Get<string>("fldXml");
            }
            return xml;
        }

        /// <summary>
        /// Adds the parent element's id and type to the parameters used by
        /// GetWorkflowElementXmlByVersion. Otherwise it reads the result the same way: the first
        /// row's fldXml, or null when there is no row.
        /// </summary>
        public override string GetWorkflowElementXmlClosestToParentVersion(Guid workflowId, Guid parentWorkflowElementId, Guid parentWorkflowElementType, Guid workflowElementId, Guid workflowElementType, int userId, int versionId, string labelName)
        {
            string xml = null;
            DbCommand command = this.Provider.CreateCommandByCommandType(CommandType.StoredProcedure, "spSC_GetWorkflowElementXmlClosestToParentVersion");
            command.AddInParameter("@workflowId", DbType.Guid, workflowId);
            command.AddInParameter("@parentWorkflowElementId", DbType.Guid, parentWorkflowElementId);
            command.AddInParameter("@parentWorkflowElementType", DbType.Guid, parentWorkflowElementType);
            command.AddInParameter("@workflowElementId", DbType.Guid, workflowElementId);
            command.AddInParameter("@workflowElementType", DbType.Guid, workflowElementType);
            command.AddInParameter("@userId", DbType.Int32, userId);
            command.AddInParameter("@versionId", DbType.Int32, versionId);
            command.AddInParameter("@labelName", DbType.String, labelName);
            command.AddInParameter("@sourceControlTable", DbType.String, string.Format("{0}{1:N}", DataTableDefaultPrefix, workflowId));
            command.AddInParameter("@sourceControlMetaDataTable", DbType.String, string.Format("{0}{1:N}", MetaDataTableDefaultPrefix, workflowId));

            using (IDataReader reader = this.Provider.ExecuteReader(command))
            {
                if (reader.Read())
                    xml = reader.Get<string>("fldXml");
            }
            return xml;
        }
    }
}
