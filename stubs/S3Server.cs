using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Stubs
{
    /// <summary>
    /// Stand-in for the S3 bucket FileUploader writes to. It takes PutObject requests in path style
    /// (PUT /bucket/key), decodes the aws-chunked body the AWS SDK sends over http, and stores the
    /// object as a file under its folder.
    /// </summary>
    public class S3Server : StubServer
    {
        private readonly string folder;

        public S3Server(string folder)
        {
            this.folder = folder;
        }

        protected override void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            string key = Uri.UnescapeDataString(request.Url.AbsolutePath).TrimStart('/');
            if (request.HttpMethod != "PUT" || !key.Contains("/"))
            {
                Reply(context, 405, "<Error><Code>MethodNotAllowed</Code></Error>", "application/xml");
                return;
            }
            byte[] body = ReadBody(request);
            if ((request.Headers["x-amz-content-sha256"] ?? "").StartsWith("STREAMING-"))
            {
                body = DecodeChunks(body);
            }
            string path = Path.Combine(folder, key);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, body);
            using (var md5 = MD5.Create())
            {
                context.Response.Headers["ETag"] = "\"" + string.Concat(md5.ComputeHash(body).Select(b => b.ToString("x2"))) + "\"";
            }
            Reply(context, 200, "", "application/xml");
        }

        /// <summary>
        /// Each chunk is "size-in-hex;chunk-signature=...\r\n", the data, then "\r\n"; a zero-size
        /// chunk ends the data and any trailers follow it.
        /// </summary>
        private static byte[] DecodeChunks(byte[] body)
        {
            var data = new MemoryStream();
            int position = 0;
            while (position < body.Length)
            {
                int line_end = position;
                while (body[line_end] != '\r' || body[line_end + 1] != '\n')
                {
                    line_end++;
                }
                string header = Encoding.ASCII.GetString(body, position, line_end - position);
                int size = Convert.ToInt32(header.Split(';')[0], 16);
                if (size == 0)
                {
                    break;
                }
                data.Write(body, line_end + 2, size);
                position = line_end + 2 + size + 2;
            }
            return data.ToArray();
        }
    }
}
