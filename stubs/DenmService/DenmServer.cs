// Stand-in for the DENM REST service (not served): an HTTP server on localhost that takes the POSTed
// EventDenm JSON, checks it, prints what it took and answers 201, or 400 with a DenmResponse body
// saying why. Run it with the URL prefix to listen on, by default http://localhost:5080/.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models;
using Newtonsoft.Json;

namespace DenmService
{
    public sealed class DenmServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public DenmServer(string prefix)
        {
            listener.Prefixes.Add(prefix);
            listener.Start();
            _ = Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                using var reader = new StreamReader(context.Request.InputStream);
                var body = await reader.ReadToEndAsync();
                var reason = Check(body);
                if (reason == null)
                {
                    Console.WriteLine($"DENM took: {body}");
                    context.Response.StatusCode = (int)HttpStatusCode.Created;
                }
                else
                {
                    Console.WriteLine($"DENM refused ({reason}): {body}");
                    context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                    var answer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new DenmResponse { Statustype = Statustype.BadRequest, Message = reason }));
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(answer);
                }
                context.Response.Close();
            }
        }

        private static string Check(string body)
        {
            EventDenm denm;
            try
            {
                denm = JsonConvert.DeserializeObject<EventDenm>(body);
            }
            catch (JsonException ex)
            {
                return "Not an EventDenm: " + ex.Message;
            }
            if (string.IsNullOrWhiteSpace(denm?.EventId))
                return "EventId is missing";
            if (denm.EventType == null || !Enum.IsDefined(denm.EventType.Value))
                return $"EventType {(int?)denm.EventType} is not a DENM cause code";
            if (denm.EventPosition == null)
                return "EventPosition is missing";
            return null;
        }

        public void Dispose() => listener.Close();
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://localhost:5080/";
            using var server = new DenmServer(prefix);
            Console.WriteLine($"DENM stand-in listening on {prefix}; Ctrl+C stops it");
            using var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            stop.Wait();
        }
    }
}
