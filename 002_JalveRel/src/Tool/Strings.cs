using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Web.Hosting;

namespace JalveRel.Tool
{
    /// <summary>
    /// Text rules shared by the hooks: names, header parameters and the agent's own settings.
    /// </summary>
    public static class Strings
    {
        private static readonly string[] StaticFiles = { ".js", ".css", ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".ico", ".svg", ".woff", ".woff2", ".ttf", ".eot", ".swf", ".map" };
        private static readonly string[] ReservedAssemblies = { "mscorlib", "System", "System.*", "Microsoft.*", "Mono.*", "netstandard", "JalveRel", "ICSharpCode.*", "Newtonsoft.*", "App_global.asax*" };
        private static readonly byte[] HeadTag = Encoding.ASCII.GetBytes("<head");

        /// <summary>
        /// The install folder the control panel publishes in JALVEREL_NET_HOME. It reads no
        /// setting, because Ini's own path is built from it.
        /// </summary>
        public static string JalveRelHome
        {
            get
            {
                return Environment.GetEnvironmentVariable("JALVEREL_NET_HOME");
            }
        }

        /// <summary>
        /// By application pool when local.named_by_pool is True, else by the hosting site, else by
        /// the process.
        /// </summary>
        public static string GetAppName()
        {
            if (Ini.GetString("local.named_by_pool", false.ToString()).Equals(true.ToString()))
            {
                string pool = Environment.GetEnvironmentVariable("APP_POOL_ID");
                if (!string.IsNullOrEmpty(pool)) return pool;
            }
            string site = HostingEnvironment.SiteName;
            if (!string.IsNullOrEmpty(site)) return site;
            return Process.GetCurrentProcess().ProcessName;
        }

        /// <summary>
        /// On unless nbs.agent_enabled reads False.
        /// </summary>
        public static bool GetAgentEnabled()
        {
            return !Ini.GetString("nbs.agent_enabled", true.ToString()).Equals(false.ToString());
        }

        /// <summary>
        /// The value after "key=" up to the end character or the end of the text, trimmed; null
        /// when the key is absent. A key that starts with a letter must start a word, so "host"
        /// does not match "hostname=" or "xhost=".
        /// </summary>
        public static string GetParam(string src, string key, char end)
        {
            if (string.IsNullOrEmpty(src) || string.IsNullOrEmpty(key)) return null;
            int index = src.IndexOf(key, StringComparison.OrdinalIgnoreCase);
            while (index >= 0)
            {
                int pos = index + key.Length;
                while (pos < src.Length && src[pos] == ' ') pos++;
                bool word = !char.IsLetterOrDigit(key[0]) || index == 0 || !char.IsLetterOrDigit(src[index - 1]);
                if (word && pos < src.Length && src[pos] == '=')
                {
                    int stop = src.IndexOf(end, pos + 1);
                    return (stop < 0 ? src.Substring(pos + 1) : src.Substring(pos + 1, stop - pos - 1)).Trim();
                }
                index = src.IndexOf(key, index + 1, StringComparison.OrdinalIgnoreCase);
            }
            return null;
        }

        /// <summary>
        /// A secret reads "account#instance": the instance id is the part after the last '#'.
        /// </summary>
        public static string getAppInstanceId(string secret)
        {
            if (string.IsNullOrEmpty(secret)) return string.Empty;
            return secret.Substring(secret.LastIndexOf('#') + 1);
        }

        /// <summary>
        /// A trail starts with the sender's secret; it is accepted when its account, the part
        /// before '#', is this application's.
        /// </summary>
        public static bool Is_same_account(string secret, string trail)
        {
            if (string.IsNullOrEmpty(secret) || string.IsNullOrEmpty(trail)) return false;
            int end = trail.IndexOf(';');
            string sender = Account(end < 0 ? trail : trail.Substring(0, end));
            return sender.Length > 0 && sender.Equals(Account(secret));
        }

        private static string Account(string secret)
        {
            int index = secret.IndexOf('#');
            return index < 0 ? secret : secret.Substring(0, index);
        }

        /// <summary>
        /// Escapes '/' so a name stays one segment of a metric name. A request path (isPath)
        /// loses its leading '/', unless it is the root.
        /// </summary>
        public static string ToActionName(string name, bool isPath)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            if (isPath && name.Length > 1 && name[0] == '/') name = name.Substring(1);
            return name.Replace("\\", "%5C").Replace("\"", "%22").Replace("/", "%2F");
        }

        /// <summary>
        /// A SQL literal: quotes doubled, null as NULL.
        /// </summary>
        public static string QuoteString(string value)
        {
            if (value == null) return "NULL";
            return "'" + value.Replace("'", "''") + "'";
        }

        public static string HostName()
        {
            string name = Ini.GetString("local.computername", string.Empty);
            return string.IsNullOrEmpty(name) ? Environment.MachineName : name;
        }

        /// <summary>
        /// "Namespace.Type::Method" gives "Method".
        /// </summary>
        public static string GetFunctionName(string methodName)
        {
            if (string.IsNullOrEmpty(methodName)) return string.Empty;
            int index = methodName.LastIndexOf("::");
            return index < 0 ? methodName : methodName.Substring(index + 2);
        }

        /// <summary>
        /// Names in "Assembly/Type::Method" lists allow only '-' to 'z' without ';' to '@'.
        /// </summary>
        public static bool HasInvalidChar(string value)
        {
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c < '-' || c > 'z') return true;
                if (c > ':' && c < 'A') return true;
            }
            return false;
        }

        /// <summary>
        /// Framework, agent and tool assemblies, whose methods are never the application's code.
        /// </summary>
        public static bool IsReservedAssembly(string name)
        {
            if (string.IsNullOrEmpty(name)) return true;
            foreach (string reserved in ReservedAssemblies)
            {
                if (reserved.EndsWith("*") ? name.StartsWith(reserved.TrimEnd('*')) : name.Equals(reserved))
                    return true;
            }
            return false;
        }

        public static string RemoveUrlParam(string url)
        {
            if (url == null) return string.Empty;
            int index = url.IndexOf('?');
            return index < 0 ? url : url.Substring(0, index);
        }

        public static bool IsStaticFile(string path)
        {
            string extension = Path.GetExtension(path ?? string.Empty).ToLowerInvariant();
            return Array.IndexOf(StaticFiles, extension) >= 0;
        }

        /// <summary>
        /// The position just after the "&lt;head ...&gt;" tag, relative to offset, looked for in
        /// the first maxPos bytes of the chunk; -1 when absent.
        /// </summary>
        public static int IndexOfRUM(byte[] buffer, int offset, int count, int maxPos)
        {
            int limit = offset + Math.Min(count, maxPos);
            for (int i = offset; i + HeadTag.Length < limit; i++)
            {
                int j = 0;
                while (j < HeadTag.Length && (buffer[i + j] | 0x20) == HeadTag[j]) j++;
                if (j < HeadTag.Length) continue;
                byte next = buffer[i + j];
                if (next != '>' && next != ' ' && next != '\t' && next != '\r' && next != '\n') continue;
                for (int k = i + j; k < limit; k++)
                {
                    if (buffer[k] == '>') return k + 1 - offset;
                }
                return -1;
            }
            return -1;
        }
    }
}
