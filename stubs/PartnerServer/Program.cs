/*
 * Stand-in for the partner's web server and the catalog web service it hosts, for runs without
 * the real servers. It listens on http://127.0.0.1:<port>/ only and serves one site folder:
 *   - GET and HEAD of the folder's files, with Content-Length, Last-Modified, If-Modified-Since
 *     and single byte ranges (206 with Content-Range), 404 for a missing file (SiteFiles.cs);
 *   - in .xml and .config files the token {SERVER} is replaced by this server's base URL
 *     (http://127.0.0.1:<port>), so a site's files can name download URLs without a fixed address;
 *   - a SOAP POST to any path ending in ".svc" is the catalog service's GetCatalogGamesByProductID,
 *     answered from catalog.xml in the site folder (CatalogService.cs);
 *   - files listed in generated-files.txt are created with deterministic content when missing.
 * Usage: mono PartnerServer.exe <port> <siteFolder>. Each request is logged to stdout; Ctrl+C or
 * a kill stops it.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace PartnerServer
{
    static class Program
    {
        static readonly object LogLock = new object();

        static int Main(string[] args)
        {
            int port;
            if (args.Length != 2 || !int.TryParse(args[0], out port) || port <= 0 || port > 65535)
            {
                Console.Error.WriteLine("Usage: PartnerServer.exe <port> <siteFolder>");
                return 2;
            }
            string siteFolder = Path.GetFullPath(args[1]);
            if (!Directory.Exists(siteFolder))
            {
                Console.Error.WriteLine("Site folder not found: " + siteFolder);
                return 2;
            }

            string baseUrl = "http://127.0.0.1:" + port;
            var site = new SiteFiles(siteFolder, baseUrl);
            foreach (string made in site.CreateGeneratedFiles())
            {
                Log("generated " + made);
            }
            var catalog = new CatalogService(site);

            var listener = new HttpListener();
            listener.Prefixes.Add(baseUrl + "/");
            try
            {
                listener.Start();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Cannot listen on " + baseUrl + "/: " + ex.Message);
                return 1;
            }

            var stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stopped.Set();
            };

            var acceptThread = new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        // The listener was stopped.
                        break;
                    }
                    ThreadPool.QueueUserWorkItem(_ => Handle(context, site, catalog));
                }
            });
            acceptThread.IsBackground = true;
            acceptThread.Start();

            Log(string.Format("PartnerServer listening on {0}/ serving {1}", baseUrl, siteFolder));
            stopped.WaitOne();
            Log("stopping");
            try
            {
                listener.Stop();
                listener.Close();
            }
            catch (Exception)
            {
            }
            return 0;
        }

        static void Handle(HttpListenerContext context, SiteFiles site, CatalogService catalog)
        {
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;
            string note;
            try
            {
                if (request.HttpMethod == "POST" && request.Url.AbsolutePath.EndsWith(".svc", StringComparison.OrdinalIgnoreCase))
                {
                    note = catalog.Handle(request, response);
                }
                else if (request.HttpMethod == "GET" || request.HttpMethod == "HEAD")
                {
                    note = site.Handle(request, response);
                }
                else
                {
                    response.StatusCode = 405;
                    response.AddHeader("Allow", "GET, HEAD");
                    response.ContentLength64 = 0;
                    note = "";
                }
            }
            catch (Exception ex)
            {
                note = "error: " + ex.Message;
                try
                {
                    response.StatusCode = 500;
                    response.ContentLength64 = 0;
                }
                catch (Exception)
                {
                    // Headers already went out; the connection is closed below.
                }
            }

            Log(string.Format("{0} {1} {2}{3} -> {4}{5}", request.RemoteEndPoint, request.HttpMethod, request.RawUrl,
                request.Headers["Range"] != null ? " [" + request.Headers["Range"] + "]" : "",
                response.StatusCode, string.IsNullOrEmpty(note) ? "" : " " + note));
            try
            {
                response.Close();
            }
            catch (Exception)
            {
                // The client went away.
            }
        }

        internal static void Log(string message)
        {
            lock (LogLock)
            {
                Console.WriteLine("[{0:HH:mm:ss.fff}] {1}", DateTime.Now, message);
                Console.Out.Flush();
            }
        }
    }
}
