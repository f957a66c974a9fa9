// Stand-in for the platform's utility helpers: element type ids, argument guards, safe XML
// readers and the configured database.
using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using SelleZo.Sequence.Activities;
using SelleZo.Sequence.Data;
using SelleZo.Sequence.Forms;

namespace SelleZo.Sequence.Utility
{
    public static class WfUtil
    {
        public static readonly Guid FormTypeId = new Guid("00000000-0000-0000-0000-000000000202");

        public static Guid GetWorkflowTypeId(Type type) => Guid.Empty;

        public static Guid GetWorkflowTypeId(Workflow workflow) => Guid.Empty;

        public static Guid GetFormTypeId(Type type) => FormTypeId;

        public static Guid GetFormTypeId(Form form) => FormTypeId;

        /// <summary>
        /// One fixed id per activity class, made from the class's full name.
        /// </summary>
        public static Guid GetActivityTypeId(Activity activity)
        {
            using (var md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(activity.GetType().FullName)));
            }
        }
    }

    public static class Guard
    {
        public static void ArgumentNotNull(string name, object value)
        {
            if (value == null) throw new ArgumentNullException(name);
        }
    }

    public static class XmlReaderUtil
    {
        /// <summary>
        /// A reader that refuses DTDs and resolves no external entities.
        /// </summary>
        public static XmlReader CreateSafeXmlReader(TextReader reader) =>
            XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
    }

    public static class ConfigUtil
    {
        /// <summary>
        /// The database of the program's settings (appSettings and the Sequence connection string).
        /// </summary>
        public static DataProvider GetDatabase() => DataProviderFactory.Create(ConfigurationManager.AppSettings);
    }
}
