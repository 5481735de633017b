/*
 * Provides agent helpers: an HTTP client that posts JSON text to a configured endpoint, a
 * reflection hook that sets a name on a per-request tracer object, Kernel32 imports that bind
 * delegates to exports of an already-loaded profiler library, and an INI reader with a per-key
 * cache. Post deflates request bodies over 100 bytes, decodes gzip replies, and logs traffic
 * through Notify. All the static Ini members read one file under Strings.JalveRelHome. Clear
 * empties the cache, so later GetString calls read the file again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using System.Net;
using System.IO.Compression;
using System.IO;
using System.Web;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;

namespace JalveRel.Tool
{
    /// <summary>
    /// Protocol, Host and Port are combined with the path and query given to each Post call. A null
    /// proxy leaves request.Proxy null, so HttpWebRequest connects directly.
    /// </summary>
    public class JsonRequest
    {
        private const string GZIP = "gzip";

        public string Host;
        public string Protocol;
        public int Port;
        WebProxy Proxy;
        bool Audit = false;

        public JsonRequest(string protocol, string host, int port, WebProxy proxy, bool audit)
        {
            this.Protocol = protocol;
            this.Host = host;
            this.Port = port;
            this.Audit = audit;
            if (proxy != null)
            {
                this.Proxy = proxy;
            }
        }

        /// <summary>
        /// Produces zlib-wrapped deflate data. Finish must run before ToArray so that the remaining
        /// compressed data and the trailer are in the result.
        /// </summary>
        static byte[] Compress(Byte[] bytes)
        {
            byte[] result;
            using (MemoryStream stream = new MemoryStream(bytes.Length))
            {
               using (DeflaterOutputStream s = new DeflaterOutputStream(stream, new Deflater()))
               {
                   s.Write(bytes, 0, bytes.Length);
                   s.Flush();
                   s.Finish();

                   result = stream.ToArray();
               }
           }
           return result;
       }

        public string Post(string uri, string param, string json)
        {
            // The proxy suffix is used only in log text.
            string vpn = string.Empty;
            if (Proxy != null)
            {
                vpn = string.Format(" by proxy {0}", Proxy.Address);
            }
            // The count is the number of characters in the uncompressed JSON.
            Notify.Info(string.Format("POST {0} bytes to {1}://{2}:{3}/{4}{5}{6}", json.Length, Protocol, Host, Port, uri, param, vpn));

            if (this.Audit && !string.IsNullOrEmpty(json))
            {
                Notify.Info(json);
            }

            try
            {
                // UriBuilder requires a non-empty param to start with "?" or "#". Otherwise it
                // throws, and the catch below logs the error and returns an empty string.
                UriBuilder builder = new UriBuilder(Protocol, Host, Port, uri, param);

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(builder.Uri.ToString());

                request.KeepAlive = false;
                request.Proxy = this.Proxy;
                // The timeout is in milliseconds (20 seconds).
                request.Timeout = 20000;
                request.ContentType = "application/octet-stream";
                request.Headers.Add("ACCEPT-ENCODING", GZIP);
                request.UserAgent = "JalveRel dotNet Agent";
                request.Method = "POST";

                byte[] requestbody = new UTF8Encoding().GetBytes(json);
                // For example, a 100-byte body is sent raw, while a 101-byte body is deflated and
                // gets the header below.
                if (requestbody.Length>100)
                {
                    requestbody = Compress(requestbody);
                    request.Headers.Add("CONTENT-ENCODING", "deflate");
                }

                // This is set after compression, so it matches the bytes actually written.
                request.ContentLength = requestbody.Length;

                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(requestbody, 0, requestbody.Length);
                    stream.Close();
                }

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    string content_encoding = response.Headers.Get("content-encoding");
                    Stream stream = response.GetResponseStream();

                    // Only the exact lowercase value "gzip" is decoded. Any other encoding is read
                    // as plain text.
                    if (!string.IsNullOrEmpty(content_encoding) && GZIP.Equals(content_encoding))
                    {
                        stream = new GZipStream(stream, CompressionMode.Decompress);
                    }

                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        string result = reader.ReadToEnd();

                        // The logged count is the number of decoded characters.
                        Notify.Info(string.Format("RECV {0} bytes from {1}{2}", result.Length, uri, param));

                        if (this.Audit && !string.IsNullOrEmpty(result))
                        {
                            Notify.Info(result);
                        }

                        return result;
                    }
                }
            }
            catch (Exception error)
            {
                // Returning an empty string means callers cannot tell a failed request from an
                // empty reply.
                Notify.Error(string.Format("POST {0}://{1}:{2}/{3}{4}{5} -> {6}", Protocol, Host, Port, uri, param, vpn, error.ToString()));

                return string.Empty;
            }
        }
    }

    public static class JalverelAPI
    {
        /// <summary>
        /// This does nothing outside a request or when no tracer is stored under "jalverel.action".
        /// Every reflection failure, including a null name or a non-public setter, is ignored.
        /// </summary>
        public static void SetActionName(string category, string name)
        {
            HttpContext context = HttpContext.Current;
            if (context != null)
            {
                var tracer = context.Items["jalverel.action"];
                if (tracer != null)
                {
                    try
                    {
                        PropertyInfo p = tracer.GetType().GetProperty("ActionName", BindingFlags.Public | BindingFlags.Instance);
                        if (p != null)
                        {
                            // For example, category "Web" and name "a/b" give "Web/a%2Fb".
                            // Escaping the name keeps one slash as the separator.
                            object []c = {string.Format("{0}/{1}", category, name.Replace("/", "%2F"))};

                            p.GetSetMethod().Invoke(tracer, c);
                        }
                    }
                    catch
                    { 
                    
                    }
                }
            }
        }
    }

    public class DllWrapper
    {
        [DllImport("Kernel32")]
        public extern static Int32 GetLastError();

        [DllImport("Kernel32")]
        public extern static Int32 GetCurrentThreadId();

        /// <summary>
        /// This only looks up modules already loaded in the process and never loads one.
        /// </summary>
        [DllImport("Kernel32")]
        public extern static IntPtr GetModuleHandle(String libName);

        [DllImport("Kernel32")]
        public extern static IntPtr GetProcAddress(IntPtr handle, String funcName);

        /// <summary>
        /// This returns null when jalverel_profiler.dll is not already loaded in the process or
        /// lacks the export. t must be a delegate type that matches the native signature.
        /// </summary>
        public static Delegate GetFunctionAddress(String functionName, Type t)
        {
            IntPtr module = GetModuleHandle("jalverel_profiler.dll");
            if (module != IntPtr.Zero)
            {
                IntPtr point = GetProcAddress(module, functionName);
                if (point != IntPtr.Zero)
                {
                    return Marshal.GetDelegateForFunctionPointer(point, t);
                }
            }
            return null;
        }
    }

    /// <summary>
    /// An instance reads and writes keys in the empty section of the file at sPath. The static
    /// members share JalveRelIni and the IniMap cache.
    /// </summary>
    public class Ini
    {
        /// <summary>
        /// The path is fixed when the type is initialized.
        /// </summary>
        private static Ini JalveRelIni = new Ini(Strings.JalveRelHome + "\\JalveRel.ini");

        private string sPath;

        private static ConcurrentDictionary<string, string> IniMap = new ConcurrentDictionary<string, string>();

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);
        [DllImport("kernel32")]
        private static extern int WritePrivateProfileString(string section, string key, string val, string filePath);
        public Ini(string path)
        {
            sPath = path;
        }

        /// <summary>
        /// Writes under the same empty section that Read uses; a null value deletes the key.
        /// </summary>
        public void Write(string key, string value)
        {
            WritePrivateProfileString("", key, value, sPath);
        }

        public string Read(string key)
        {
            // Values are truncated to fit the 1024-character buffer. A missing key reads as "",
            // the same as an empty value.
            StringBuilder temp = new StringBuilder(1024);
            GetPrivateProfileString("", key, "", temp, temp.Capacity, sPath);
            return temp.ToString();
        }

        private static String _GetString(String key, String defaultValue)
        {            
            string value = JalveRelIni.Read(key);
            // An empty value falls back to the default, just as a missing key does.
            if (string.IsNullOrEmpty(value))
            {
                value = defaultValue;
            }
            return value;
        }

        /// <summary>
        /// Always reads the file and skips the cache.
        /// </summary>
        public static String GetRawString(String key, String defaultValue)
        {
            return _GetString(key, defaultValue);
        }

        public static String GetString(String key, String defaultValue)
        {
            string value = defaultValue;
            // On a miss, TryGetValue sets value to null, so the read below supplies it. Defaults
            // are cached too: GetString("k","1") on a missing key caches "1", and a later
            // GetString("k","2") returns "1".
            if (!IniMap.TryGetValue(key, out value))
            {
                value = _GetString(key, defaultValue);
                try
                {
                    // If another thread added the key first, TryAdd returns false and this call
                    // still returns its own read.
                    IniMap.TryAdd(key, value);
                }
                catch
                { 

                }
            }

            return value;
        }

        public static int GetInteger(String key, int defaultValue)
        {
            // A value in the file that is not an integer, such as "abc", makes int.Parse throw,
            // and the exception is not caught here.
            return int.Parse(GetString(key, defaultValue.ToString()));
        }

        public static void Clear()
        {
            // Previously cached defaults and file values are discarded, so later GetString calls
            // read the file again.
            IniMap.Clear();
        }
    }
}
