// Stand-in for the licence web service. It listens on localhost and refuses every request: the
// reply's Message names the function and the licence that it was asked about. No setting, date or
// request makes it accept.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LicensingServer
{
    public static class LicenceService
    {
        /// <summary>Starts answering on the prefix, e.g. http://localhost:5080/, until the listener is stopped.</summary>
        public static HttpListener Start(string prefix)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (HttpListenerException)
                    {
                        return;
                    }
                    Refuse(context);
                }
            });
            return listener;
        }

        private static void Refuse(HttpListenerContext context)
        {
            string function = context.Request.Url.Segments[context.Request.Url.Segments.Length - 1];
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            string licence = (string)JObject.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body)["licence"] ?? "(none)";
            byte[] reply = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new
            {
                Message = function + " refused: licence " + licence + " is not recognised by this stand-in licence service."
            }));
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(reply, 0, reply.Length);
            context.Response.Close();
        }

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://localhost:5080/";
            Start(prefix);
            Console.WriteLine("Stand-in licence service on " + prefix + " refuses every request. Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
