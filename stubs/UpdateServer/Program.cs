// Stand-in for the update server that the launcher updater asks for the current runtime and
// launcher version. It does that server's work on this machine: to GET with command=launcher-update
// (at any path) it answers the JSON object the updater reads, and it serves the runtime zip (built at
// start, holding the Java stand-in as bin/java) and the launcher jar given on its command line.
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;

namespace UpdateServer
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 5)
            {
                Console.Error.WriteLine("usage: UpdateServer <prefix, e.g. http://127.0.0.1:8080/> <launcher jar> <runtime code> <runtime version no> <runtime version build> [runtime url, else the server's own]");
                return 1;
            }
            string prefix = args[0];
            byte[] jar = File.ReadAllBytes(args[1]);
            string jarHash;
            using (SHA1 sha1 = SHA1.Create())
            {
                jarHash = BitConverter.ToString(sha1.ComputeHash(jar)).Replace("-", "").ToLowerInvariant();
            }
            byte[] runtime;
            using (MemoryStream stream = new MemoryStream())
            {
                using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    zip.CreateEntryFromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "java.exe"), "bin/java");
                }
                runtime = stream.ToArray();
            }
            string runtimeUrl = args.Length > 5 ? args[5] : prefix + "runtime.zip";

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("listening on " + prefix);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerRequest request = context.Request;
                string url = request.Url.GetLeftPart(UriPartial.Path);
                byte[] body = null;
                if (request.HttpMethod == "GET" && request.QueryString["command"] == "launcher-update")
                {
                    body = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new Dictionary<string, object>
                    {
                        ["environment.cd"] = request.QueryString["environment-cd"],
                        ["runtime.cd"] = args[2],
                        ["runtime.bit"] = int.Parse(request.QueryString["environment-bit"]),
                        ["runtime.version.no"] = int.Parse(args[3]),
                        ["runtime.version.build"] = int.Parse(args[4]),
                        ["runtime.version.url"] = runtimeUrl,
                        ["launcher.version.url"] = prefix + "launcher.jar",
                        ["launcher.version.hash"] = jarHash
                    }));
                    context.Response.ContentType = "application/json";
                }
                else if (request.HttpMethod == "GET" && url == prefix + "runtime.zip")
                {
                    body = runtime;
                }
                else if (request.HttpMethod == "GET" && url == prefix + "launcher.jar")
                {
                    body = jar;
                }
                Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery + " -> " + (body == null ? 404 : 200));
                if (body == null)
                {
                    context.Response.StatusCode = 404;
                }
                else
                {
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                context.Response.Close();
            }
        }
    }
}
