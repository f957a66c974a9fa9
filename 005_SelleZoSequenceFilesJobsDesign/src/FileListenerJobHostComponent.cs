using SelleZo.Sequence.Jobs.Design;
using SelleZo.Sequence.Files.Jobs.ObjectModel;
using System.Collections.Specialized;

namespace SelleZo.Sequence.Files.Jobs.Design
{
    /// <summary>
    /// Defines a SEQUENCE job activity for listening for files.
    /// </summary>
    public class FileListenerJobHostComponent : JobHostComponent
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FileListenerJobHostComponent" />.
        /// </summary>
        /// <param name="context"></param>
        public FileListenerJobHostComponent(JobHostContext context)
            : base(context)
        {
            // Registering the command type in the constructor makes it known to the context before
            // the host is opened.
            context.RegisterCommands(typeof(FileListenerCommand));
        }

        ///<summary>
        /// Called to open the host.
        ///</summary>
        public override void Open()
        {
            base.Open();
        }

        ///<summary>
        /// Called to close the host.
        ///</summary>
        public override void Close()
        {
            base.Close();
        }
    }

    /// <summary>
    /// Job host component factory
    /// for creating file listener job host component.
    /// </summary>
    internal sealed class FileListenerJobHostComponentFactory : JobHostComponentFactory
    {
        /// <summary>
        /// The config collection is ignored; every component is built from the context alone.
        /// </summary>
        public override IJobHostComponent CreateComponent(JobHostContext context, NameValueCollection config)
        {
            return new FileListenerJobHostComponent(context);
        }
    }
}
