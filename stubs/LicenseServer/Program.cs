// Stand-in for the vendor's licence server, which can't be had here. It listens on a loopback
// address and answers every request with a refusal (ok false and an error text naming the
// request); it never grants a trial, a licence or a token.
using System;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace LicenseServer;

public static class RefusingLicenseServer
{
    public static void Main(string[] args)
    {
        string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5199/";
        using HttpListener listener = Start(prefix);
        Console.WriteLine("Refusing licence server listening on " + prefix);
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>
    /// Starts answering on the prefix (such as http://127.0.0.1:5199/) until the listener is closed.
    /// </summary>
    public static HttpListener Start(string prefix)
    {
        var listener = new HttpListener();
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
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }

                byte[] body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
                {
                    ok = false,
                    error = "The license server refused the request " + context.Request.Url?.AbsolutePath + "."
                }));
                context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body);
                context.Response.Close();
            }
        });
        return listener;
    }
}
