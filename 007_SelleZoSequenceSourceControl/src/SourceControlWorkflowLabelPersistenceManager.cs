/*
 * Makes sure a per-workflow metadata table exists in the database. The table name is built once in
 * the constructor from a fixed prefix and the workflow id. Persist then creates the table on the
 * default connection in the dbo schema only when it is missing, so repeated calls are harmless.
 */
namespace SelleZo.Sequence.SourceControl
{
	using System.Collections.Generic;

	using SelleZo.Sequence.Data;
	using SelleZo.Sequence.Runtime;
	using SelleZo.Sequence.Utility;

	internal sealed class SourceControlWorkflowLabelPersistenceManager : IPersistenceManager
	{
		public const string TableDefaultPrefix = "tblWfSCMetaData";
		private const string TableDefaultSchemaName = "dbo";

		private readonly Workflow workflow;
		private readonly IWorkflowEngine engine;
		private readonly DbTableDataSourceDefinition dataSource;

		internal SourceControlWorkflowLabelPersistenceManager(IWorkflowEngine engine, Workflow workflow)
		{
			Guard.ArgumentNotNull("workflow", workflow);
			Guard.ArgumentNotNull("engine", engine);
			this.engine = engine;
			this.workflow = workflow;
			this.dataSource = this.CreateDataSource();
		}

		public void Persist()
		{
			if (this.dataSource != null)
			{
				using (var manager = dataSource.CreateTableManager())
				{
					if (!manager.Exists())
					{
						// The manager passes itself as the field source for the new table.
						manager.CreateTable(this);
					}
				}
			}
		}

		public IEnumerable<IDbDataField> GetPersistanceFields()
		{
			// Contributes no fields, so the table gets nothing beyond what CreateTable adds
			// itself.
			return new IDbDataField[0];
		}

		private DbTableDataSourceDefinition CreateDataSource()
		{
			var result = new DbTableDataSourceDefinition();
			result.UseDefaultConnection = true;
			result.KeyFields = null;
			// The "N" format writes the Guid as 32 hex digits with no hyphens, giving a name of 15
			// prefix characters plus 32.
			result.TableName = TableDefaultPrefix + this.workflow.Id.ToString("N");
			result.SchemaName = TableDefaultSchemaName;
			return result;
		}
	}
}
