// Stand-in for the platform's administration service: categories and the workflow spaces filed
// under them, kept in the platform store file.
using System;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using SelleZo.Sequence.Deployment;
using SelleZo.Sequence.Runtime;

namespace SelleZo.Sequence.Administration
{
    public interface IAdministrationService
    {
        IDataReader GetCategory(int categoryId);
        void AddCategory(int categoryId, string name, string description, int parentId, int level);
        IDataReader GetCategorySubTree(int userId, int categoryId, bool includeWorkflowSpaces);
        void AddWorkflowSpaceToCategory(Guid workflowSpaceId, int categoryId);
    }

    public class AdministrationService : WorkflowEngineService, IAdministrationService
    {
        /// <summary>
        /// Subtree rows: fldType 1 for a category (fldNumber its id), 2 for a workflow space
        /// (fldNumber its id).
        /// </summary>
        public const int CategoryType = 1;
        public const int WorkflowSpaceType = 2;

        public IDataReader GetCategory(int categoryId)
        {
            var table = new DataTable();
            table.Columns.Add("fldCategoryId", typeof(int));
            table.Columns.Add("fldName", typeof(string));
            table.Columns.Add("fldDescription", typeof(string));
            table.Columns.Add("fldParentId", typeof(int));
            table.Columns.Add("fldLevel", typeof(int));
            var category = PlatformStore.Category(PlatformStore.Of(Engine).Load(), categoryId);
            if (category != null)
            {
                table.Rows.Add(categoryId, (string)category.Attribute("name"), (string)category.Attribute("description"), (int)category.Attribute("parentId"), (int)category.Attribute("level"));
            }
            return table.CreateDataReader();
        }

        public void AddCategory(int categoryId, string name, string description, int parentId, int level)
        {
            PlatformStore.Of(Engine).Change(store =>
            {
                if (PlatformStore.Category(store, categoryId) != null)
                {
                    throw new InvalidOperationException("The category " + categoryId + " exists already.");
                }
                store.Add(new XElement("category", new XAttribute("id", categoryId), new XAttribute("name", name ?? ""), new XAttribute("description", description ?? ""),
                    new XAttribute("parentId", parentId), new XAttribute("level", level)));
            });
        }

        public IDataReader GetCategorySubTree(int userId, int categoryId, bool includeWorkflowSpaces)
        {
            var table = new DataTable();
            table.Columns.Add("fldType", typeof(int));
            table.Columns.Add("fldNumber", typeof(string));
            table.Columns.Add("fldName", typeof(string));
            var store = PlatformStore.Of(Engine).Load();
            void Add(XElement category)
            {
                table.Rows.Add(CategoryType, (string)category.Attribute("id"), (string)category.Attribute("name"));
                if (includeWorkflowSpaces)
                {
                    foreach (var space in category.Elements("workflowSpace"))
                    {
                        table.Rows.Add(WorkflowSpaceType, (string)space.Attribute("id"), null);
                    }
                }
                foreach (var child in store.Elements("category").Where(c => (int)c.Attribute("parentId") == (int)category.Attribute("id") && c != category))
                {
                    Add(child);
                }
            }
            var root = PlatformStore.Category(store, categoryId);
            if (root != null) Add(root);
            return table.CreateDataReader();
        }

        public void AddWorkflowSpaceToCategory(Guid workflowSpaceId, int categoryId)
        {
            PlatformStore.Of(Engine).Change(store =>
            {
                var category = PlatformStore.Category(store, categoryId) ?? throw new InvalidOperationException("There is no category " + categoryId + ".");
                if (!store.Elements("workflowSpace").Any(w => (Guid)w.Attribute("id") == workflowSpaceId))
                {
                    throw new InvalidOperationException("There is no workflow space " + workflowSpaceId + ".");
                }
                category.Add(new XElement("workflowSpace", new XAttribute("id", workflowSpaceId)));
            });
        }
    }
}
