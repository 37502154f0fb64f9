// Stand-in for the nopCommerce host's start-up (Nop.Web's program, its plug-in manager and engine): loads the plug-ins
// from Plugins/*/plugin.json, seeds a store, installs the plug-ins, and starts the PayPal and licence stand-ins beside it.
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Razor.RuntimeCompilation;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Http;
using Newtonsoft.Json;
using Nop.Core.Configuration;
using Nop.Core.Infrastructure;
using Nop.Services.Events;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Web.Framework.Mvc.Routing;
using Nop.Web.StandIn;
using PayPal.StandIn;

namespace NopHost;

public sealed class HostStart : IAsyncDisposable
{
    public const string StoreUrl = "http://127.0.0.1:5000/";
    // the stand-ins' addresses when they run in memory (tests)
    public const string PayPalHost = "paypal.stand-in", LicenceHost = "licence.stand-in";
    public const string LicenceServerUrlKey = "PayPalFastlaneCheckout:LicenceServerUrl"; // what TestDataPlugin reads

    public WebApplication Host { get; private set; }
    public WebApplication PayPal { get; private set; }
    public WebApplication Licence { get; private set; }
    public IList<PluginDescriptor> Plugins { get; } = new List<PluginDescriptor>();

    public static string ContentRoot => typeof(HostStart).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .First(a => a.Key == "NopHostContentRoot").Value!;

    // Real start: host on 127.0.0.1:5000, PayPal stand-in on :5001, licence stand-in on :5002 (configuration keys
    // "urls", "NopHost:PayPalUrl", "NopHost:LicenceUrl"). inMemory: all three on TestServers, wired to each other.
    public static async Task<HostStart> StartAsync(string[] args, bool inMemory)
    {
        var start = new HostStart();
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args, ApplicationName = typeof(HostStart).Assembly.GetName().Name, ContentRootPath = ContentRoot
        });
        var config = builder.Configuration;
        string Url(string key, string value) => inMemory ? value : config[key] ?? value;
        var hostUrl = Url("urls", StoreUrl.TrimEnd('/'));
        var routing = new StandInRouting(new Uri(Url("NopHost:PayPalUrl", inMemory ? "http://" + PayPalHost : "http://127.0.0.1:5001")));
        var licenceUrl = Url("NopHost:LicenceUrl", inMemory ? "http://" + LicenceHost : "http://127.0.0.1:5002");
        if (inMemory || string.IsNullOrEmpty(config[LicenceServerUrlKey]))
            config[LicenceServerUrlKey] = licenceUrl;

        start.PayPal = StandIn(routing.PayPal.ToString(), inMemory, routing, s => s.AddPayPalStandIn(), app => app.MapPayPalStandIn());
        start.Licence = StandIn(licenceUrl, inMemory, routing, null, app => app.MapLicenceStandIn());
        start.Host = start.BuildHost(builder, inMemory, hostUrl, routing);

        await start.PayPal.StartAsync();
        await start.Licence.StartAsync();
        if (inMemory)
        {
            routing.InMemory[routing.PayPal.Authority] = start.PayPal.GetTestServer().CreateHandler();
            routing.InMemory[new Uri(licenceUrl).Authority] = start.Licence.GetTestServer().CreateHandler();
        }
        await start.InstallAsync(hostUrl.Split(';')[0].TrimEnd('/') + "/");
        await start.Host.StartAsync();
        if (inMemory)
            routing.InMemory[new Uri(StoreUrl).Authority] = start.Host.GetTestServer().CreateHandler();
        return start;
    }

    static WebApplication StandIn(string url, bool inMemory, StandInRouting routing, Action<IServiceCollection> services, Action<WebApplication> map)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = ContentRoot });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        if (inMemory)
            builder.WebHost.UseTestServer();
        else
            builder.WebHost.UseUrls(url);
        services?.Invoke(builder.Services);
        routing.AddTo(builder.Services);
        var app = builder.Build();
        map(app);
        return app;
    }

    WebApplication BuildHost(WebApplicationBuilder builder, bool inMemory, string hostUrl, StandInRouting routing)
    {
        if (inMemory)
        {
            builder.WebHost.UseTestServer();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
        }
        else
            builder.WebHost.UseUrls(hostUrl);
        var services = builder.Services;
        services.AddNopStandIn().AddNopWebStandIn().AddNopCheckoutStandIn();
        services.AddDistributedMemoryCache();
        services.AddSession(o => { o.Cookie.Name = ".Nop.Session"; o.Cookie.IsEssential = true; o.IdleTimeout = TimeSpan.FromHours(2); });
        services.AddAntiforgery(o => o.Cookie.Name = ".Nop.Antiforgery");
        var mvc = services.AddControllersWithViews(o => o.Filters.Add<AdminAntiforgeryFilter>()).AddRazorRuntimeCompilation();
        routing.AddTo(services);

        // the plug-ins, as the host's plug-in manager loads them
        var startups = new List<INopStartup>();
        var routeProviders = new List<IRouteProvider>();
        var pluginsDir = Path.Combine(ContentRoot, "Plugins");
        foreach (var file in Directory.Exists(pluginsDir) ? Directory.GetFiles(pluginsDir, "plugin.json", SearchOption.AllDirectories) : [])
        {
            var descriptor = JsonConvert.DeserializeObject<PluginDescriptor>(File.ReadAllText(file));
            var assembly = LoadPluginAssembly(Path.GetDirectoryName(file)!, descriptor.FileName);
            var types = assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract).ToList();
            descriptor.PluginType = types.FirstOrDefault(typeof(IPlugin).IsAssignableFrom);
            mvc.AddApplicationPart(assembly);
            // its views compile at run time against its assembly
            services.Configure<MvcRazorRuntimeCompilationOptions>(o => o.AdditionalReferencePaths.Add(assembly.Location));
            startups.AddRange(types.Where(typeof(INopStartup).IsAssignableFrom).Select(t => (INopStartup)Activator.CreateInstance(t)!));
            routeProviders.AddRange(types.Where(typeof(IRouteProvider).IsAssignableFrom).Select(t => (IRouteProvider)Activator.CreateInstance(t)!));
            foreach (var type in types)
            {
                foreach (var consumer in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
                    services.AddScoped(consumer, type);
                if (typeof(ISettings).IsAssignableFrom(type))
                    services.AddNopSettings(type);
            }
            Plugins.Add(descriptor);
        }
        foreach (var startup in startups.OrderBy(s => s.Order))
            startup.ConfigureServices(services, builder.Configuration);

        var app = builder.Build();
        // Shows the developer exception page in every environment, unlike nopCommerce, which does
        // so only in development or when full error stacks are turned on and otherwise uses its
        // error page.
        app.UseDeveloperExceptionPage();
        app.UseSession();
        // the plug-ins' own static files (logos), as nopCommerce serves them
        if (Directory.Exists(pluginsDir))
            app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(pluginsDir), RequestPath = "/Plugins" });
        app.Use(Notifications);
        app.UseRouting();
        foreach (var startup in startups.OrderBy(s => s.Order))
            startup.Configure(app);
        foreach (var provider in routeProviders.OrderByDescending(p => p.Priority))
            provider.RegisterRoutes(app);
        app.MapNopCheckoutStandIn();
        app.MapControllerRoute("areaRoute", "{area:exists}/{controller=Home}/{action=Index}/{id?}");
        // the host's named routes that plug-ins redirect to
        app.MapControllerRoute("Homepage", "", new { controller = "Home", action = "Index" });
        app.MapControllerRoute("ShoppingCart", "cart/", new { controller = "ShoppingCart", action = "Cart" });
        app.MapControllerRoute("Checkout", "checkout/", new { controller = "Checkout", action = "Index" });
        app.MapControllerRoute("CheckoutPaymentInfo", "checkout/paymentinfo/", new { controller = "Checkout", action = "PaymentInfo" });
        app.MapControllerRoute("CheckoutCompleted", "checkout/completed/{orderId?}", new { controller = "Checkout", action = "Completed" });
        app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");
        return app;
    }

    static Assembly LoadPluginAssembly(string dir, string fileName)
    {
        var name = Path.GetFileNameWithoutExtension(fileName);
        // what the plug-in references and the host does not hold comes from the plug-in's folder
        AssemblyLoadContext.Default.Resolving += (_, asked) =>
            File.Exists(Path.Combine(dir, asked.Name + ".dll")) ? AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.Combine(dir, asked.Name + ".dll")) : null;
        return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
            ?? AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.Combine(dir, fileName));
    }

    // Seeds the store (its URL: the address the host listens on) and installs every plug-in on first start (the state is in memory: every start is a first one).
    async Task InstallAsync(string storeUrl)
    {
        EngineContext.Current.Initialize(Host.Services);
        var pluginService = Host.Services.GetRequiredService<IPluginService>();
        using (EngineContext.Current.BeginScope())
            await Seed.RunAsync(EngineContext.Current.CurrentProvider, storeUrl);
        foreach (var descriptor in Plugins)
        {
            pluginService.RegisterPlugin(descriptor);
            using (EngineContext.Current.BeginScope())
                await pluginService.InstallPluginAsync(descriptor.SystemName, EngineContext.Current.CurrentProvider);
        }
    }

    public static Task<int> FillCartAsync(IServiceProvider services) => Seed.FillCartAsync(services);

    public async ValueTask DisposeAsync()
    {
        foreach (var app in new[] { Host, PayPal, Licence }.Where(a => a != null))
        {
            await app.StopAsync();
            await app.DisposeAsync();
        }
    }

    // Admin notifications (INotificationService, per request) survive a redirect in the session and are shown at the
    // top of the next HTML page, whichever view (the host's or a plug-in's) made it.
    const string NotificationsKey = "NopHost.Notifications";

    /// <summary>
    /// nopCommerce keeps notifications in TempData and renders them from its layout. Here the whole
    /// response is buffered, and on an HTML page the notification paragraphs are written to the
    /// real body ahead of the buffered page, so they come before its doctype. Stored notifications
    /// stay in the session through responses that are neither redirects nor HTML, and they are
    /// dropped only once an HTML page shows them.
    /// </summary>
    static async Task Notifications(HttpContext context, RequestDelegate next)
    {
        var body = context.Response.Body;
        using var buffer = new MemoryStream();
        context.Response.Body = buffer;
        try
        {
            await next(context);
        }
        finally
        {
            context.Response.Body = body;
        }
        var session = context.Session;
        var added = context.RequestServices.GetRequiredService<INotificationService>().Notifications;
        var kept = JsonConvert.DeserializeObject<List<NotifyData>>(session.GetString(NotificationsKey) ?? "[]")!;
        if (context.Response.StatusCode is >= 300 and < 400)
        {
            if (added.Count > 0)
                session.SetString(NotificationsKey, JsonConvert.SerializeObject(kept.Concat(added)));
        }
        else if (context.Response.ContentType?.StartsWith("text/html") == true && kept.Count + added.Count > 0)
        {
            session.Remove(NotificationsKey);
            var html = string.Concat(kept.Concat(added).Select(n =>
                $"<p class=\"notification {n.Type.ToString().ToLowerInvariant()}\">{(n.Encode ? HtmlEncoder.Default.Encode(n.Message) : n.Message)}</p>\n"));
            context.Response.ContentLength = null;
            await body.WriteAsync(Encoding.UTF8.GetBytes(html));
        }
        buffer.Position = 0;
        await buffer.CopyToAsync(body);
    }
}

// nopCommerce checks the antiforgery token of every admin POST
sealed class AdminAntiforgeryFilter(IAntiforgery antiforgery) : IAsyncAuthorizationFilter
{
    public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
    {
        if (HttpMethods.IsPost(context.HttpContext.Request.Method)
            && string.Equals(context.RouteData.Values["area"] as string, "Admin", StringComparison.OrdinalIgnoreCase)
            && !await antiforgery.IsRequestValidAsync(context.HttpContext))
            context.Result = new BadRequestObjectResult("The antiforgery token is missing or not valid.");
    }
}

// Where the plug-in's calls go on this machine: PayPal's hosts (*.paypal.com) are rewritten to the PayPal stand-in (the
// plug-in keeps its own URLs); in memory, requests for the stand-ins' and the host's addresses go to their TestServers.
sealed class StandInRouting(Uri payPal)
{
    public Uri PayPal { get; } = payPal;
    public Dictionary<string, HttpMessageHandler> InMemory { get; } = new(StringComparer.OrdinalIgnoreCase);

    public void AddTo(IServiceCollection services) =>
        services.ConfigureAll<HttpClientFactoryOptions>(o => o.HttpMessageHandlerBuilderActions.Add(b => b.AdditionalHandlers.Add(new Handler(this))));

    sealed class Handler(StandInRouting routing) : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var uri = request.RequestUri!;
            if (uri.Host.Equals("paypal.com", StringComparison.OrdinalIgnoreCase) || uri.Host.EndsWith(".paypal.com", StringComparison.OrdinalIgnoreCase))
                request.RequestUri = uri = new Uri(routing.PayPal, uri.PathAndQuery);
            return routing.InMemory.TryGetValue(uri.Authority, out var handler)
                ? new HttpMessageInvoker(handler, false).SendAsync(request, cancellationToken)
                : base.SendAsync(request, cancellationToken);
        }
    }
}
