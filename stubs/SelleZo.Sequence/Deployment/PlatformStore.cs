// Stand-in for the platform's own storage of workflow spaces and categories: one XML file whose
// path the engine settings give (sequenceStore, absolute or relative to the program's folder), so that
// later runs see what earlier ones made.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using SelleZo.Sequence.Runtime;

namespace SelleZo.Sequence.Deployment
{
    internal sealed class PlatformStore
    {
        public const string Setting = "sequenceStore";

        readonly string path;

        PlatformStore(string path)
        {
            this.path = path;
        }

        internal static PlatformStore Of(IWorkflowEngine engine)
        {
            var path = (engine as WorkflowEngine)?.Settings[Setting];
            if (string.IsNullOrEmpty(path))
            {
                throw new InvalidOperationException("The setting " + Setting + " names no store file.");
            }
            return new PlatformStore(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path));
        }

        internal XElement Load() => File.Exists(path) ? XElement.Load(path) : new XElement("store");

        internal void Save(XElement store)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            store.Save(path);
        }

        internal void Change(Action<XElement> change)
        {
            lock (typeof(PlatformStore))
            {
                var store = Load();
                change(store);
                Save(store);
            }
        }

        internal static XElement Category(XElement store, int categoryId) =>
            store.Elements("category").FirstOrDefault(c => (int)c.Attribute("id") == categoryId);
    }
}
