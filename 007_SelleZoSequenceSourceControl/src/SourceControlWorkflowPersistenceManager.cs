/*
 * Makes sure a per-workflow data table exists, named from the tblWfSCData prefix and the workflow
 * id. It keeps the same construct-then-Persist pattern as the metadata manager. It also exposes
 * the computed table name to other code in the assembly, so they address the same table Persist
 * creates.
 */
namespace SelleZo.Sequence.SourceControl
{
	using System.Collections.Generic;

	using SelleZo.Sequence.Data;
	using SelleZo.Sequence.Runtime;
	using SelleZo.Sequence.Utility;

	internal sealed class SourceControlWorkflowPersistenceManager : IPersistenceManager
	{
		public const string TableDefaultPrefix = "tblWfSCData";

		private const string TableDefaultSchemaName = "dbo";

		private readonly Workflow workflow;
		private readonly IWorkflowEngine engine;
		private readonly DbTableDataSourceDefinition dataSource;

		internal SourceControlWorkflowPersistenceManager(IWorkflowEngine engine, Workflow workflow)
		{
			Guard.ArgumentNotNull("workflow", workflow);
			Guard.ArgumentNotNull("engine", engine);
			this.engine = engine;
			this.workflow = workflow;
			this.dataSource = this.CreateDataSource();
		}

		/// <summary>
		/// Reads the name fixed at construction, so it is available before Persist runs.
		/// </summary>
		internal string TableName => dataSource.TableName;

		public void Persist()
		{
			if (this.dataSource != null)
			{
				using (var manager = dataSource.CreateTableManager())
				{
					if (!manager.Exists())
					{
						// Runs only when Exists reports false, so an existing table is left as it
						// is.
						manager.CreateTable(this);
					}
				}
			}
		}

		public IEnumerable<IDbDataField> GetPersistanceFields()
		{
			return new IDbDataField[0];
		}

		private DbTableDataSourceDefinition CreateDataSource()
		{
			var result = new DbTableDataSourceDefinition();
			result.UseDefaultConnection = true;
			result.KeyFields = null;
			// The "N" format gives 32 hex digits without hyphens. The data and metadata tables for
			// one workflow therefore differ only in their prefix.
			result.TableName = TableDefaultPrefix + this.workflow.Id.ToString("N");
			result.SchemaName = TableDefaultSchemaName;
			return result;
		}
	}
}
