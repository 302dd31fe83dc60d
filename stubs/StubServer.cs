using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Stubs
{
    /// <summary>
    /// The HttpListener loop the three stand-ins share: one request at a time, on 127.0.0.1.
    /// </summary>
    public abstract class StubServer
    {
        private HttpListener listener;

        public void Start(int port)
        {
            listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Handle(context);
                }
                catch (Exception ex)
                {
                    Reply(context, 500, ex.Message, "text/plain");
                }
            }
        }

        protected abstract void Handle(HttpListenerContext context);

        protected static byte[] ReadBody(HttpListenerRequest request)
        {
            using (var body = new MemoryStream())
            {
                request.InputStream.CopyTo(body);
                return body.ToArray();
            }
        }

        protected static void Reply(HttpListenerContext context, int status, byte[] body, string content_type)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = content_type;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        protected static void Reply(HttpListenerContext context, int status, string body, string content_type)
        {
            Reply(context, status, Encoding.UTF8.GetBytes(body), content_type);
        }
    }
}
