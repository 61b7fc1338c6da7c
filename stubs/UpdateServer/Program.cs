// Stand-in for the product's update server, which is not part of this library: it serves the
// endpoints that AutoUpdateManager calls from a folder of releases named <version>.zip.
// UpdateServer.exe <prefix, e.g. http://127.0.0.1:8765/> <releases folder>
using System;
using System.IO;
using System.Linq;
using System.Net;

namespace UpdateServer
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine($"Serving {args[1]} on {args[0]}");
            while (true)
            {
                var context = listener.GetContext();
                string body;
                using (var reader = new StreamReader(context.Request.InputStream))
                    body = reader.ReadToEnd();
                var path = context.Request.Url.AbsolutePath.TrimEnd('/');
                Console.WriteLine($"{context.Request.HttpMethod} {path} Authorization: {context.Request.Headers["Authorization"]} Body: {body}");
                var latest = Directory.GetFiles(args[1], "*.zip")
                    .Select(f => (File: f, Version: Version.TryParse(Path.GetFileNameWithoutExtension(f), out var v) ? v : null))
                    .Where(r => r.Version != null).OrderBy(r => r.Version).LastOrDefault();
                var response = context.Response;
                byte[] answer;
                if (context.Request.HttpMethod == "POST" && path == "/version" && latest.File != null)
                    answer = System.Text.Encoding.UTF8.GetBytes(latest.Version.ToString());
                else if (context.Request.HttpMethod == "POST" && path == "/download" && latest.File != null)
                {
                    answer = File.ReadAllBytes(latest.File);
                    response.AddHeader("Content-Disposition", $"attachment; filename=\"{Path.GetFileName(latest.File)}\"");
                }
                else
                {
                    response.StatusCode = 404;
                    answer = new byte[0];
                }
                response.ContentLength64 = answer.Length;
                response.OutputStream.Write(answer, 0, answer.Length);
                response.Close();
            }
        }
    }
}
