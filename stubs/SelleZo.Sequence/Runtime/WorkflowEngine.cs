// Stand-in for the platform's workflow engine: built from settings, it creates the data providers
// that the settings name, by type name and through reflection.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using SelleZo.Sequence.Data;

namespace SelleZo.Sequence.Runtime
{
    public interface IWorkflowEngine
    {
        T GetDataProviderWithCheck<T>() where T : class;
    }

    public class WorkflowEngine : IWorkflowEngine
    {
        public const string DataProviderPrefix = "dataProvider:";

        readonly NameValueCollection settings;
        readonly Dictionary<Type, object> dataProviders = new Dictionary<Type, object>();

        /// <summary>
        /// A data provider is named by the setting "dataProvider:" plus its interface's full name,
        /// whose value is the provider's type name.
        /// </summary>
        public WorkflowEngine(NameValueCollection settings)
        {
            this.settings = settings;
        }

        public NameValueCollection Settings => settings;

        public T GetDataProviderWithCheck<T>() where T : class
        {
            lock (dataProviders)
            {
                if (!dataProviders.TryGetValue(typeof(T), out var provider))
                {
                    var typeName = settings[DataProviderPrefix + typeof(T).FullName];
                    if (string.IsNullOrEmpty(typeName))
                    {
                        throw new InvalidOperationException("No data provider is configured for " + typeof(T).FullName + ".");
                    }
                    provider = CreateInstance(typeName);
                    ((IDataProvider)provider).Initialize(settings);
                    dataProviders[typeof(T)] = provider;
                }
                return (T)provider;
            }
        }

        internal static object CreateInstance(string typeName)
        {
            var type = Type.GetType(typeName, true);
            return Activator.CreateInstance(type, nonPublic: true);
        }
    }
}
