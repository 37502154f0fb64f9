using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Filters;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Logger;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Infrastructure
{
    /// <summary>
    /// Represents object for the configuring services on application startup
    /// </summary>
    public class PluginNopStartup : INopStartup
    {
        /// <summary>
        /// Add and configure any of the middleware
        /// </summary>
        /// <param name="services">Collection of service descriptors</param>
        /// <param name="configuration">Configuration of the application</param>
        public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
        {
            services.AddHttpClient<PayPalFastlaneApiClient>()
                .ConfigureHttpClient(client => client.Timeout = TimeSpan.FromSeconds(PayPalFastlaneDefaults.PaymentRequestTimeout));
            services.AddHttpClient<TestDataPlugin>();
            services.AddScoped(serviceProvider => new ZENDATRALogger(serviceProvider.GetRequiredService<PayPalFastlaneCheckoutSettings>().showDebugInfo));
            services.AddScoped<IPayPalService, PayPalService>();
            services.AddScoped<IContactEmailService, ContactEmailService>();
            services.AddScoped<IShippingOptionsCacheService, ShippingOptionsCacheService>();
            services.Configure<MvcOptions>(options => options.Filters.Add<PayPalFastlaneCheckoutActionFilter>());
        }

        /// <summary>
        /// Configure the using of added middleware
        /// </summary>
        /// <param name="application">Builder for configuring an application's request pipeline</param>
        public void Configure(IApplicationBuilder application)
        {
        }

        /// <summary>
        /// Gets order of this startup configuration implementation
        /// </summary>
        public int Order => 3000;
    }
}
