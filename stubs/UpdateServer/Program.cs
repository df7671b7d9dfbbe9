// Plain stand-in for the update server of the programs, which can't be had. Started as
// `UpdateServer <folder> [address]` (address http://localhost:8585/ when omitted, as config.xml
// ships it), it serves the files of the folder on GET, ignoring the query string, and keeps the
// body of each POST (a crash report) as a new file in the folder. Nothing more.
using System;
using System.IO;
using System.Net;

string folder = Path.GetFullPath(args[0]);
HttpListener listener = new();
listener.Prefixes.Add(args.Length > 1 ? args[1] : "http://localhost:8585/");
listener.Start();
Console.WriteLine("Serving " + folder + " at " + string.Join(", ", listener.Prefixes));
while (true)
{
    HttpListenerContext context = listener.GetContext();
    HttpListenerResponse response = context.Response;
    if (context.Request.HttpMethod == "POST")
    {
        string name = Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd-HHmmss-fffffff") + ".post");
        using (FileStream file = File.Create(name))
            context.Request.InputStream.CopyTo(file);
        Console.WriteLine("POST " + context.Request.Url.AbsolutePath + " kept as " + name);
    }
    else
    {
        string path = Path.Combine(folder, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'));
        if (File.Exists(path))
        {
            using FileStream file = File.OpenRead(path);
            response.ContentLength64 = file.Length;
            file.CopyTo(response.OutputStream);
        }
        else
        {
            response.StatusCode = 404;
        }
        Console.WriteLine("GET " + context.Request.Url.AbsolutePath + " " + response.StatusCode);
    }
    response.Close();
}
