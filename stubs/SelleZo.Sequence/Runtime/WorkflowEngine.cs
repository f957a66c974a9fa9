// Stand-in for the platform's workflow engine: built from settings, it creates the data providers
// and engine services that the settings name, by type name and through reflection, and holds the
// built-in definition, design, deployment and administration services.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using SelleZo.Sequence.Data;

namespace SelleZo.Sequence.Runtime
{
    public interface IWorkflowEngine
    {
        T GetDataProviderWithCheck<T>() where T : class;
        T GetService<T>() where T : class;
        T GetServiceWithCheck<T>() where T : class;
        SequencePrincipal GetCurrentUser();
    }

    /// <summary>
    /// A signed-in user of the platform.
    /// </summary>
    public class SequencePrincipal : GenericPrincipal
    {
        public SequencePrincipal(int userId, string name) : base(new GenericIdentity(name), new string[0])
        {
            UserId = userId;
        }

        public int UserId { get; }
    }

    public abstract class WorkflowEngineService
    {
        public IWorkflowEngine Engine { get; internal set; }

        protected internal virtual void OnStarted()
        {
        }
    }

    public class WorkflowEngine : IWorkflowEngine
    {
        public const string DataProviderPrefix = "dataProvider:";
        public const string ServicePrefix = "engineService:";

        readonly NameValueCollection settings;
        readonly Dictionary<Type, object> dataProviders = new Dictionary<Type, object>();
        readonly List<WorkflowEngineService> services = new List<WorkflowEngineService>();

        /// <summary>
        /// A data provider is named by the setting "dataProvider:" plus its interface's full name,
        /// an engine service by a setting "engineService:" plus any name; each value is a type name.
        /// Services are started in the order of the settings.
        /// </summary>
        public WorkflowEngine(NameValueCollection settings)
        {
            this.settings = settings;
            services.Add(new WorkflowDefinitionService());
            services.Add(new WorkflowDesignService());
            services.Add(new Deployment.DeploymentService());
            services.Add(new Administration.AdministrationService());
            foreach (var key in settings.AllKeys.Where(k => k.StartsWith(ServicePrefix, StringComparison.Ordinal)))
            {
                services.Add((WorkflowEngineService)CreateInstance(settings[key]));
            }
            foreach (var service in services)
            {
                service.Engine = this;
                service.OnStarted();
            }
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

        public T GetService<T>() where T : class => services.OfType<T>().FirstOrDefault();

        public T GetServiceWithCheck<T>() where T : class =>
            GetService<T>() ?? throw new InvalidOperationException("The engine has no service " + typeof(T).FullName + ".");

        /// <summary>
        /// The current user is the thread's principal.
        /// </summary>
        public SequencePrincipal GetCurrentUser() =>
            Thread.CurrentPrincipal as SequencePrincipal ?? throw new InvalidOperationException("No user is signed in on this thread.");

        internal static object CreateInstance(string typeName)
        {
            var type = Type.GetType(typeName, true);
            return Activator.CreateInstance(type, nonPublic: true);
        }
    }
}
