// Stand-in for the DorlaDex service, which cannot be had here. On this machine it answers the
// ping endpoint (the TerminalServiceInfo setting) with 200 and serves the update manifest (the
// UpdateInfo setting) from a JSON file.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace DorlaDexService
{
    public class DorlaDexService : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string manifestPath;

        /// <summary>
        /// Serves {prefix}ping and {prefix}update; the prefix ends with a slash.
        /// </summary>
        public DorlaDexService(string prefix, string manifestPath)
        {
            this.manifestPath = manifestPath;
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                try
                {
                    var context = listener.GetContext();
                    var path = context.Request.Url.AbsolutePath;
                    var body = "";
                    if (path.EndsWith("/ping"))
                    {
                        body = "OK";
                    }
                    else if (path.EndsWith("/update") && File.Exists(manifestPath ?? ""))
                    {
                        body = File.ReadAllText(manifestPath);
                        context.Response.ContentType = "application/json";
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }

                    var bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        /// <summary>
        /// DorlaDexService.exe [PREFIX] [MANIFEST.json]; PREFIX defaults to http://127.0.0.1:8765/.
        /// </summary>
        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8765/";
            using (new DorlaDexService(prefix, args.Length > 1 ? args[1] : null))
            {
                Console.WriteLine($"DorlaDex service stand-in at {prefix}ping and {prefix}update");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
