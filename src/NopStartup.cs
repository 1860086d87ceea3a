/*
 * Registers the plugin's services with the dependency container at startup. The API client,
 * transaction service, payment manager and TestDataPlugin get one instance per scope. A single
 * ZENDATRALogger, built once with true, is shared by every consumer, such as the payment
 * processor.
 */
using MelveVo.Plugin.Payments.GoCardlessPayment.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Payments.GoCardlessPayment
{
    /// <summary>
    /// NopStartup.
    /// </summary>
    public class NopStartup : INopStartup
    {
        /// <summary>
        /// ConfigureServices.
        /// </summary>
        public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
        {
            services.AddScoped<IGoCardlessApiClient, GoCardlessApiClient>();
            services.AddScoped<IGoCardlessTransactionService, GoCardlessTransactionService>();
            services.AddScoped<IGoCardlessPaymentManager, GoCardlessPaymentManager>();
            services.AddScoped<TestDataPlugin>();
            // Because a ready-made instance is registered, the container hands out this same
            // object and never builds another one from the constructor.
            services.AddSingleton<ZENDATRALogger>(new ZENDATRALogger(true));
        }

        /// <summary>
        /// Configure
        /// </summary>
        public void Configure(IApplicationBuilder application)
        {
        }

        /// <summary>
        /// Get the order of this dependency registrar configuration implementation
        /// </summary>
        public int Order => 10;
    }
}
