// Stand-in for the collector server, which can't be had here: answers the service's connection
// check with a short text and keeps each upload of the data collector as a file in a folder.
// Usage: mono CollectorServer.exe ADDRESS PORT FOLDER (e.g. 127.0.0.1 8731 /tmp/uploads)
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

public sealed class CollectorServer
{
    private readonly HttpListener _listener = new HttpListener();
    private readonly string _folder;
    private int _uploads;

    public CollectorServer(string address, int port, string folder)
    {
        _folder = folder;
        Directory.CreateDirectory(folder);
        _listener.Prefixes.Add("http://" + address + ":" + port + "/");
        _listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public static void Main(string[] args)
    {
        new CollectorServer(args[0], int.Parse(args[1]), args[2]);
        Console.WriteLine("collector stand-in listening on http://{0}:{1}/, uploads kept in {2}", args[0], args[1], args[2]);
        Thread.Sleep(Timeout.Infinite);
    }

    public void Stop() => _listener.Close();

    private void Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.GetContext();
            }
            catch (Exception)
            {
                return; // stopped
            }
            string reply = "collector stand-in ready";
            if (context.Request.HttpMethod == "POST")
            {
                string entries;
                using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    entries = reader.ReadToEnd();
                }
                string product = context.Request.QueryString["product"];
                string version = context.Request.QueryString["version"];
                int number = Interlocked.Increment(ref _uploads);
                File.WriteAllText(Path.Combine(_folder, "upload-" + number + "-" + product + ".txt"), entries, Encoding.UTF8);
                int count = entries.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Length;
                Console.WriteLine("upload {0}: product {1}, version {2}, {3} entries", number, product, version, count);
                reply = "taken " + count;
            }
            byte[] body = Encoding.UTF8.GetBytes(reply);
            context.Response.ContentType = "text/plain";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
