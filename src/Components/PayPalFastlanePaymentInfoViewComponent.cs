/*
 * Renders the PayPal Fastlane payment info view for the current customer and store. It reads the
 * funding source the customer selected earlier, which is kept as a generic attribute scoped to the
 * store. That value reaches the view model only when the helper recognizes it and the plugin
 * settings enable it for the PayPal SDK. Otherwise the model keeps its default. The view path is
 * resolved at runtime by a helper rather than fixed in this class.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Helpers;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Models;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;
using Nop.Web.Framework.Components;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Components
{
    /// <summary>
    /// Represents a view component
    /// </summary>
    [ViewComponent(Name = "PayPalFastlanePaymentInfo")]
    public class PayPalFastlanePaymentInfoViewComponent : NopViewComponent
    {
        #region Fields

        /// <summary>
        /// The settings hold the plugin configuration that decides which funding sources count as
        /// enabled for the SDK.
        /// </summary>
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;
        private readonly PayPalFastlaneCheckoutSettings _settings;

        #endregion

        #region Ctor

        public PayPalFastlanePaymentInfoViewComponent(IGenericAttributeService genericAttributeService,
            IWorkContext workContext,
            IStoreContext storeContext,
            PayPalFastlaneCheckoutSettings settings)
        {
            _genericAttributeService = genericAttributeService;
            _workContext = workContext;
            _storeContext = storeContext;
            _settings = settings;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Invoke view component
        /// </summary>
        /// <param name="widgetZone">Widget zone name</param>
        /// <param name="additionalData">Additional data</param>
        /// <returns>View component result</returns>
        public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData = null)
        {
            var model = new FastlanePaymentInfoModel();

            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();

            // The attribute is read for this store's id, so a selection saved in another store is
            // not picked up here.
            var fundingSource = await _genericAttributeService.GetAttributeAsync<string>(customer,
                PayPalFastlaneDefaults.SelectedFundingSource,
                store.Id);

            // Check if selected payment method is supported in current SDK context
            if (PaymentMethodValueHelper.IsKnownFundingSource(fundingSource) &&
                Services.PayPalSdkUrlBuilder.IsFundingSourceEnabled(_settings, fundingSource))
            {
                // The value is normalized before it reaches the view, so " Card " becomes "card".
                model.FundingSource = fundingSource.Trim().ToLowerInvariant();
            }

            //prepare the view's path
            var viewPath = await ResolveViewPathHelper.GetViewPathAsync(PayPalFastlaneDefaults.PAYMENT_INFO_PATH);

            return View(viewPath, model);
        }

        #endregion
    }
}
