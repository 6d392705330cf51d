// Stand-ins, on 127.0.0.1 only, for the installation server (LLAMA_INSTALACION_URL) and a
// time-stamping authority (TSA_URL), which can't be had here.
namespace VelvaNia.Core.Servers;

using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

public static class StandInServers
{
    /// <summary>
    /// Serves POST /instalacion/{uuid} and POST /tsa on http://127.0.0.1:port/ until the listener stops.
    /// </summary>
    public static HttpListener Start(int port)
    {
        var installation = new InstallationServer();
        var authority = new TimeStampAuthority();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Task.Run(() =>
        {
            while (listener.IsListening)
            {
                var context = listener.GetContext();
                Task.Run(() => Handle(context, installation, authority));
            }
        });
        return listener;
    }

    private static void Handle(HttpListenerContext context, InstallationServer installation, TimeStampAuthority authority)
    {
        var body = new MemoryStream();
        context.Request.InputStream.CopyTo(body);
        var response = context.Response;
        var answer = Array.Empty<byte>();
        if (context.Request.Url.AbsolutePath.StartsWith("/instalacion/"))
        {
            var (status, json) = installation.Sign(context.Request.Headers["Authorization"], Encoding.UTF8.GetString(body.ToArray()));
            response.StatusCode = status;
            response.ContentType = "application/json";
            answer = Encoding.UTF8.GetBytes(json.ToJsonString());
        }
        else if (context.Request.Url.AbsolutePath == "/tsa")
        {
            response.ContentType = "application/timestamp-reply";
            answer = authority.Stamp(body.ToArray());
        }
        else
        {
            response.StatusCode = 404;
        }
        response.OutputStream.Write(answer);
        response.Close();
    }

    public static void Main(string[] args)
    {
        var port = int.Parse(args[0]);
        Start(port);
        Console.WriteLine($"LLAMA_INSTALACION_URL=http://127.0.0.1:{port}/instalacion");
        Console.WriteLine($"TSA_URL=http://127.0.0.1:{port}/tsa");
        Thread.Sleep(Timeout.Infinite);
    }
}
