/*
 * Renders the checkout's payment information step. InvokeAsync reads the redirection message
 * setting, translated into the customer's working language. When that text is blank it falls back
 * to a localized resource text. It then passes the result in a PaymentInfoModel to the PaymentInfo
 * view, whose path ResolveViewPathHelper builds from fixed folder strings.
 */
using MelveVo.Plugin.Payments.GoCardlessPayment.Helpers;
using MelveVo.Plugin.Payments.GoCardlessPayment.Models;
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Localization;
using Nop.Web.Framework.Components;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Components
{
    /// <summary>
    /// The payment information step of the checkout: tells the customer they will be sent to GoCardless.
    /// </summary>
    [ViewComponent(Name = "GoCardlessPayment")]
    public class GoCardlessPaymentViewComponent : NopViewComponent
    {
        private readonly ILocalizationService _localizationService;
        private readonly IWorkContext _workContext;
        private readonly GoCardlessPaymentSettings _goCardlessPaymentSettings;

        public GoCardlessPaymentViewComponent(ILocalizationService localizationService, IWorkContext workContext, GoCardlessPaymentSettings goCardlessPaymentSettings)
        {
            _localizationService = localizationService;
            _workContext = workContext;
            _goCardlessPaymentSettings = goCardlessPaymentSettings;
        }

        public async Task<IViewComponentResult> InvokeAsync()
        {
            var language = await _workContext.GetWorkingLanguageAsync();
            // Store id 0 reads the shared setting value, so a per-store override of the message is
            // not consulted here.
            var tip = await _localizationService.GetLocalizedSettingAsync(_goCardlessPaymentSettings, x => x.RedirectionTip, language.Id, 0);
            // IsNullOrWhiteSpace means a message of only spaces also falls back to the resource
            // text.
            if (string.IsNullOrWhiteSpace(tip))
                tip = await _localizationService.GetResourceAsync(GoCardlessDefaults.ResourcePrefix + "Plugins.Payments.GoCardless.RedirectionTip");

            var model = new PaymentInfoModel { RedirectionTip = tip };
            return await ViewAsync(await ResolveViewPathHelper.GetViewPathAsync("PaymentInfo"), model);
        }
    }
}
