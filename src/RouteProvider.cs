/*
 * Maps the three endpoints served by the GoCardlessPayment controller: Webhook at a fixed URL, and
 * RedirectHandler and ReturnHandler under the store's language route pattern.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Core.Infrastructure;
using Nop.Web.Framework.Mvc.Routing;
using Nop.Web.Infrastructure;

namespace MelveVo.Plugin.Payments.GoCardlessPayment
{
    public class RouteProvider : BaseRouteProvider, IRouteProvider
    {
        public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
        {
            // The language pattern gets a trailing slash so the interpolated templates below read
            // pattern/url; only the redirect and return routes use it.
            string lang = GetLanguageRoutePattern();
            lang += "/";

            // Unlike the other two routes, the webhook template has no language prefix.
            endpointRouteBuilder.MapControllerRoute(GoCardlessDefaults.WebhookRoute,
                GoCardlessDefaults.WebhookUrl,
                new { controller = "GoCardlessPayment", action = "Webhook" }
            );

            endpointRouteBuilder.MapControllerRoute(GoCardlessDefaults.RedirectHandlerRoute,
                $"{lang}{GoCardlessDefaults.RedirectHandlerUrl}",
                new { controller = "GoCardlessPayment", action = "RedirectHandler" }
            );

            endpointRouteBuilder.MapControllerRoute(GoCardlessDefaults.ReturnHandlerRoute,
                $"{lang}{GoCardlessDefaults.ReturnHandlerUrl}",
                new { controller = "GoCardlessPayment", action = "ReturnHandler" }
            );
        }

        public int Priority
        {
            get { return -100; }
        }
    }
}
