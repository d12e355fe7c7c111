using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace synchronizer.Services
{
    public static class FormUpload
    {
        private const string FilePrefix = "file://";

        public static HttpWebResponse multipartFormDataPost(string url, Action<HttpWebRequest> prepare, Dictionary<string, string> parameters)
        {
            var boundary = "----------" + Guid.NewGuid().ToString("N");
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            // This runs before the body is written, since headers such as authentication cannot be
            // changed once the request stream is opened.
            prepare(request);

            var body = new MemoryStream();
            foreach (var parameter in parameters)
            {
                var header = "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + parameter.Key + "\"";
                byte[] content;
                if (parameter.Value != null && parameter.Value.StartsWith(FilePrefix))
                {
                    var path = parameter.Value.Substring(FilePrefix.Length);
                    header += "; filename=\"" + Path.GetFileName(path) + "\"\r\nContent-Type: application/octet-stream";
                    content = File.ReadAllBytes(path);
                }
                else
                {
                    content = Encoding.UTF8.GetBytes(parameter.Value ?? "");
                }
                Write(body, header + "\r\n\r\n");
                body.Write(content, 0, content.Length);
                Write(body, "\r\n");
            }
            Write(body, "--" + boundary + "--\r\n");

            // The length is known exactly because the full body is buffered first.
            request.ContentLength = body.Length;
            using (var stream = request.GetRequestStream())
            {
                body.WriteTo(stream);
            }

            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e)
            {
                if (e.Response == null)
                {
                    throw;
                }
                return (HttpWebResponse)e.Response;
            }
        }

        private static void Write(Stream stream, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
