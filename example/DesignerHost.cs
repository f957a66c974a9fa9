using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Hosting;

namespace Example
{
    /// <summary>
    /// ASP.NET hosted in this process on the example's web folder; requests go in as a browser
    /// would send them (a POST carries the form's fields and hidden state).
    /// </summary>
    public class DesignerHost : MarshalByRefObject
    {
        static DesignerHost instance;

        /// <summary>
        /// The host of the web folder beside this program; its bin folder gets this program's
        /// assemblies.
        /// </summary>
        public static DesignerHost Instance
        {
            get
            {
                if (instance == null)
                {
                    var web = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web");
                    var bin = Directory.CreateDirectory(Path.Combine(web, "bin")).FullName;
                    foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory).Where(f => f.EndsWith(".dll") || f.EndsWith("Example.exe")))
                    {
                        File.Copy(file, Path.Combine(bin, Path.GetFileName(file)), true);
                    }
                    instance = (DesignerHost)ApplicationHost.CreateApplicationHost(typeof(DesignerHost), "/", web);
                }
                return instance;
            }
        }

        public override object InitializeLifetimeService() => null;

        public string Get(string page) => Post(page, null);

        /// <summary>
        /// Sends the request (a GET when there is no body) and gives the page's response.
        /// </summary>
        public string Post(string page, string body)
        {
            var output = new StringWriter();
            HttpRuntime.ProcessRequest(new PostWorkerRequest(page, body, output));
            output.Flush();
            return output.ToString();
        }

        // The helpers below run in the caller's domain: they use System.Net's WebUtility, since
        // Mono's HttpUtility would put the web configuration system in place of the caller's own.

        /// <summary>
        /// The fields a browser would post from the page: inputs with their values and each
        /// select's selected option (its first when none is marked).
        /// </summary>
        public static Dictionary<string, string> Fields(string html)
        {
            var fields = new Dictionary<string, string>();
            foreach (Match input in Regex.Matches(html, @"<input\b[^>]*>"))
            {
                var type = Attribute(input.Value, "type");
                if (type == "text" || type == "hidden")
                {
                    fields[Attribute(input.Value, "name")] = Attribute(input.Value, "value") ?? "";
                }
            }
            foreach (Match select in Regex.Matches(html, @"<select\b[^>]*>(.*?)</select>", RegexOptions.Singleline))
            {
                var options = Options(select.Value);
                var selected = Regex.Match(select.Groups[1].Value, @"<option\b[^>]*selected[^>]*>");
                fields[Attribute(select.Value, "name")] = selected.Success ? Attribute(selected.Value, "value") : options.Keys.FirstOrDefault();
            }
            return fields;
        }

        /// <summary>
        /// A select's options, value to text.
        /// </summary>
        public static Dictionary<string, string> Options(string selectHtml) =>
            Regex.Matches(selectHtml, @"<option\b([^>]*)>(.*?)</option>", RegexOptions.Singleline).Cast<Match>()
                .ToDictionary(m => Attribute(m.Value, "value"), m => WebUtility.HtmlDecode(m.Groups[2].Value));

        public static string Select(string html, string nameEnd) =>
            Regex.Matches(html, @"<select\b[^>]*>.*?</select>", RegexOptions.Singleline).Cast<Match>().Select(m => m.Value).First(s => Attribute(s, "name").EndsWith(nameEnd));

        public static string Attribute(string tag, string name)
        {
            var match = Regex.Match(tag, @"\b" + name + @"=""([^""]*)""");
            return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value) : null;
        }

        public static string Result(string html) => WebUtility.HtmlDecode(Regex.Match(html, @"<pre class=""result"">(.*?)</pre>", RegexOptions.Singleline).Groups[1].Value.Trim());

        public static string Encode(IEnumerable<KeyValuePair<string, string>> fields) =>
            string.Join("&", fields.Select(f => WebUtility.UrlEncode(f.Key) + "=" + WebUtility.UrlEncode(f.Value)));

        class PostWorkerRequest : SimpleWorkerRequest
        {
            readonly byte[] body;

            public PostWorkerRequest(string page, string body, TextWriter output) : base(page, "", output)
            {
                this.body = body == null ? null : Encoding.UTF8.GetBytes(body);
            }

            public override string GetHttpVerbName() => body == null ? "GET" : "POST";

            public override string GetKnownRequestHeader(int index)
            {
                if (body != null && index == HeaderContentType) return "application/x-www-form-urlencoded";
                if (body != null && index == HeaderContentLength) return body.Length.ToString();
                return base.GetKnownRequestHeader(index);
            }

            public override byte[] GetPreloadedEntityBody() => body;

            public override bool IsEntireEntityBodyIsPreloaded() => body != null;
        }
    }
}
