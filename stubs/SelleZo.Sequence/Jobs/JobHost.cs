// Stand-in for the platform's job host and job object model: the host creates each component
// through the factory its settings name, the components register their command types with the
// host's context, and the host opens and closes them.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using SelleZo.Sequence.Jobs.ObjectModel;

namespace SelleZo.Sequence.Jobs.ObjectModel
{
    /// <summary>
    /// What a job does when its trigger fires.
    /// </summary>
    public abstract class JobCommand
    {
    }

    public class RepetitionPattern
    {
    }

    public abstract class Trigger
    {
        public RepetitionPattern Repetition { get; set; }
    }

    public class StartTrigger : Trigger
    {
        public DateTime StartBoundary { get; set; }
        public DateTime EndBoundary { get; set; }
        public TimeSpan Delay { get; set; }
    }
}

namespace SelleZo.Sequence.Jobs
{
    public class JobDefinition
    {
        public JobCommand Command { get; set; }
        public Trigger Trigger { get; set; }
        public TimeSpan ExecutionTimeLimit { get; set; }
    }
}

namespace SelleZo.Sequence.Jobs.Design
{
    public interface IJobHostComponent
    {
        void Open();
        void Close();
    }

    public class JobHostContext
    {
        readonly List<Type> commandTypes = new List<Type>();

        public IEnumerable<Type> CommandTypes => commandTypes;

        public void RegisterCommands(params Type[] types)
        {
            commandTypes.AddRange(types.Except(commandTypes));
        }
    }

    public abstract class JobHostComponent : IJobHostComponent
    {
        protected JobHostComponent(JobHostContext context)
        {
            Context = context;
        }

        public JobHostContext Context { get; }

        public bool IsOpen { get; private set; }

        public virtual void Open()
        {
            IsOpen = true;
        }

        public virtual void Close()
        {
            IsOpen = false;
        }
    }

    public abstract class JobHostComponentFactory
    {
        public abstract IJobHostComponent CreateComponent(JobHostContext context, NameValueCollection config);
    }

    public class JobHost
    {
        public const string FactoryPrefix = "jobHostComponentFactory:";

        readonly NameValueCollection settings;
        readonly List<IJobHostComponent> components = new List<IJobHostComponent>();

        /// <summary>
        /// Each setting "jobHostComponentFactory:" plus a name names a factory by its type name.
        /// </summary>
        public JobHost(NameValueCollection settings)
        {
            this.settings = settings;
        }

        public JobHostContext Context { get; } = new JobHostContext();

        public IReadOnlyList<IJobHostComponent> Components => components;

        public void Open()
        {
            foreach (var key in settings.AllKeys.Where(k => k.StartsWith(FactoryPrefix, StringComparison.Ordinal)))
            {
                var factory = (JobHostComponentFactory)Activator.CreateInstance(Type.GetType(settings[key], true), nonPublic: true);
                var component = factory.CreateComponent(Context, settings);
                components.Add(component);
                component.Open();
            }
        }

        public void Close()
        {
            foreach (var component in components.AsEnumerable().Reverse())
            {
                component.Close();
            }
            components.Clear();
        }
    }
}
