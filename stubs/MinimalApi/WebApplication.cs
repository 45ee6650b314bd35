// Stand-in for ASP.NET Core 6's WebApplication / WebApplicationBuilder (minimal hosting) over the
// ASP.NET Core 2.3 WebHostBuilder, Kestrel, ApplicationBuilder and RouterMiddleware.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder.Internal;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Microsoft.AspNetCore.Builder
{
    /// <summary>Collects services, logging and host settings, then builds a <see cref="WebApplication"/>.</summary>
    public sealed class WebApplicationBuilder
    {
        internal WebApplicationBuilder()
        {
            Services = new ServiceCollection();
            // No logging providers are added, unlike ASP.NET Core's builder, which adds console,
            // debug and event-source logging by default.
            Services.AddLogging();
            Services.AddRouting();
            Logging = new LoggingBuilder(Services);
            // This is a plain host builder with Kestrel, so no appsettings.json or command-line
            // configuration is loaded, unlike ASP.NET Core's CreateBuilder.
            WebHost = new WebHostBuilder().UseKestrel();
        }

        /// <summary>The 2.3 host builder (Kestrel); UseUrls and the other IWebHostBuilder extensions apply.</summary>
        public IWebHostBuilder WebHost { get; }

        public IServiceCollection Services { get; }

        public ILoggingBuilder Logging { get; }

        public WebApplication Build()
        {
            WebApplication? app = null;
            var host = WebHost
                .ConfigureServices(services =>
                {
                    foreach (var descriptor in Services) services.Add(descriptor);
                })
                // The 2.3 host builds its pipeline on start, after the routes have been mapped.
                .Configure(pipeline => pipeline.Run(((IApplicationBuilder)app!).Build()))
                .Build();
            app = new WebApplication(host);
            return app;
        }

        private sealed class LoggingBuilder : ILoggingBuilder
        {
            public LoggingBuilder(IServiceCollection services) => Services = services;

            public IServiceCollection Services { get; }
        }
    }

    /// <summary>
    /// The web server and its request pipeline. Middleware added through IApplicationBuilder runs in
    /// order, then the routes mapped with MapGet/MapPost; an unmatched request gets 404.
    /// </summary>
    public sealed class WebApplication : IApplicationBuilder, IAsyncDisposable
    {
        private readonly IWebHost _host;
        private readonly IApplicationBuilder _pipeline;
        private readonly List<(string Verb, string Template, RequestDelegate Handler)> _routes = new();

        internal WebApplication(IWebHost host)
        {
            _host = host;
            _pipeline = new ApplicationBuilder(host.Services, host.ServerFeatures);
        }

        public static WebApplicationBuilder CreateBuilder() => new();

        public IServiceProvider Services => _host.Services;

        /// <summary>
        /// Returns nothing, unlike ASP.NET Core, which returns a RouteHandlerBuilder that
        /// conventions can be chained on.
        /// </summary>
        public void MapGet(string pattern, Delegate handler) => Map("GET", pattern, handler);

        public void MapPost(string pattern, Delegate handler) => Map("POST", pattern, handler);

        private void Map(string verb, string pattern, Delegate handler)
        {
            var template = pattern.TrimStart('/');
            _routes.Add((verb, template, RequestDelegateFactory.Create(handler, template, Services)));
        }

        public Task StartAsync(CancellationToken cancellationToken = default) => _host.StartAsync(cancellationToken);

        public Task StopAsync(CancellationToken cancellationToken = default) => _host.StopAsync(cancellationToken);

        public ValueTask DisposeAsync()
        {
            _host.Dispose();
            return default;
        }

        IServiceProvider IApplicationBuilder.ApplicationServices
        {
            get => _pipeline.ApplicationServices;
            set => _pipeline.ApplicationServices = value;
        }

        IFeatureCollection IApplicationBuilder.ServerFeatures => _pipeline.ServerFeatures;

        IDictionary<string, object> IApplicationBuilder.Properties => _pipeline.Properties;

        IApplicationBuilder IApplicationBuilder.Use(Func<RequestDelegate, RequestDelegate> middleware)
        {
            _pipeline.Use(middleware);
            return this;
        }

        IApplicationBuilder IApplicationBuilder.New() => _pipeline.New();

        RequestDelegate IApplicationBuilder.Build()
        {
            var routes = new RouteBuilder(_pipeline);
            foreach (var (verb, template, handler) in _routes) routes.MapVerb(verb, template, handler);
            _pipeline.UseRouter(routes.Build());
            return _pipeline.Build();
        }
    }
}
