// Stand-in for the maker's chassis abstractions (not served): clock, date parsing, logging to the
// console, configuration from appsettings.json, hosted services with timers, mapping and REST
// interfaces. Each hands on to what .NET gives.
using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace Braroro.Elvovia.TC.Libs.Abstractions
{
    public static class Clock
    {
        public static DateTime Now => DateTime.UtcNow;
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Extensions
{
    public static class StringExtensions
    {
        public static DateTime FromString(this string value)
            => DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Logging
{
    public static class Logger
    {
        public static void Trace(string message) => Write("TRACE", message, null);
        public static void Debug(string message, Exception exception = null) => Write("DEBUG", message, exception);
        public static void Info(string message) => Write("INFO", message, null);
        public static void Warn(string message, Exception exception = null) => Write("WARN", message, exception);

        private static void Write(string level, string message, Exception exception)
            => Console.WriteLine($"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{(exception == null ? string.Empty : " " + exception.Message)}");
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Config
{
    public static class ConfigExtensions
    {
        private static readonly IConfiguration configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .Build();

        // Binds the config class from the appsettings.json section named as the class.
        public static void RegisterConfig<TInterface, TClass>(this IDependencyFactory factory) where TClass : TInterface, new()
            => factory.RegisterInstance<TInterface>(configuration.GetSection(typeof(TClass).Name).Get<TClass>() ?? new TClass());
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting
{
    public abstract class HostedServiceBase : BackgroundService
    {
        private Timer timer;

        // Calls OnTimerElapsed at once, then every period (milliseconds); a failed call is logged.
        protected void StartTimer(int period)
            => timer = new Timer(state =>
            {
                try
                {
                    OnTimerElapsed(state);
                }
                catch (Exception ex)
                {
                    Logger.Warn($"{GetType().Name} timer failed", ex);
                }
            }, null, 0, period);

        protected virtual void OnTimerElapsed(object state) { }

        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            timer?.Dispose();
            await base.StopAsync(cancellationToken);
        }
    }

    public static class ServiceExtensions
    {
        public static void RegisterService<T>(this IDependencyFactory factory) where T : HostedServiceBase
            => factory.RegisterTypeAsSingleton<IHostedService, T>(typeof(T).FullName);
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Mapping
{
    public interface IMapperConfig { }

    public interface IMapperResolver
    {
        T Map<T>(object source);
        TDestination Map<TSource, TDestination>(TSource source, TDestination destination);
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Rest
{
    public interface IRestClientConfig
    {
        string Url { get; }
        int Timeout { get; }
    }

    public interface IRestRequest
    {
        HttpMethod Method { get; set; }
        void AddHeaderAccept(string mediaType);
        void AddStringContent(string content, string mediaType);
    }

    public interface IRestResponse
    {
        HttpStatusCode StatusCode { get; }
        HttpContent Content { get; }
    }

    public interface IRestClient : IDisposable
    {
        IRestRequest CreateRequest();
        IRestResponse SendRequest(IRestRequest request);
    }

    public static class HttpContentExtensions
    {
        public static string ReadAsString(this HttpContent content) => content.ReadAsStringAsync().GetAwaiter().GetResult();
    }

    // Sends each request to the config's Url within its Timeout (milliseconds).
    public sealed class RestClient : IRestClient
    {
        private readonly HttpClient client;
        private readonly IRestClientConfig config;

        public RestClient(IRestClientConfig config)
        {
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(config.Timeout) };
        }

        public IRestRequest CreateRequest() => new RestRequest(config.Url);

        public IRestResponse SendRequest(IRestRequest request)
            => new RestResponse(client.Send(((RestRequest)request).Message));

        public void Dispose() => client.Dispose();

        private sealed class RestRequest : IRestRequest
        {
            public RestRequest(string url) => Message = new HttpRequestMessage(HttpMethod.Get, url);

            public HttpRequestMessage Message { get; }

            public HttpMethod Method { get => Message.Method; set => Message.Method = value; }

            public void AddHeaderAccept(string mediaType) => Message.Headers.Accept.ParseAdd(mediaType);

            public void AddStringContent(string content, string mediaType)
                => Message.Content = new StringContent(content, System.Text.Encoding.UTF8, mediaType);
        }

        private sealed class RestResponse : IRestResponse
        {
            public RestResponse(HttpResponseMessage message) => (StatusCode, Content) = (message.StatusCode, message.Content);

            public HttpStatusCode StatusCode { get; }

            public HttpContent Content { get; }
        }
    }
}
