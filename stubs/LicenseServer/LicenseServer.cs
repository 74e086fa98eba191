// Stand-in for the licence server: answers every request with 403 and a JSON message. It never
// issues a licence, so no activation made against it can pass the licence check.
using System;
using System.Net;
using System.Text;

namespace LicenseServer
{
    public class LicenseServer : IDisposable
    {
        public const string Refusal = "This licence server issues no licences.";
        private readonly HttpListener listener = new HttpListener();

        public LicenseServer(string prefix)
        {
            listener.Prefixes.Add(prefix);
            listener.Start();
            listener.BeginGetContext(OnRequest, null);
        }

        private void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception)
            {
                return; // stopped
            }
            byte[] body = Encoding.UTF8.GetBytes("{\"message\":\"" + Refusal + "\"}");
            context.Response.StatusCode = 403;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8090/";
            using (new LicenseServer(prefix))
            {
                Console.WriteLine("Licence server stand-in listening on " + prefix + " (Ctrl+C stops it)");
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
        }
    }
}
