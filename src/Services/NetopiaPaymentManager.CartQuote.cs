/*
 * Two steps come before a NETOPIA payment starts. GetCartWarningsAsync lists the reasons the cart
 * cannot be paid, and returns early on an empty cart or on a missing or zero total.
 * BuildCartQuoteAsync turns a payable cart into a NetopiaCartQuote holding the primary currency
 * total, the amount converted and rounded for the charge currency, the rate, a cart fingerprint,
 * the payment page language and an order GUID. A recent attempt with the same fingerprint whose
 * order does not exist yet lends its GUID. Quote failures are thrown as NopException with a
 * localized message.
 */
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain;
using MelveVo.Plugin.Payments.NETOPIAPayments.Helpers;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Services
{
    /// <summary>
    /// The checkout orchestration layer: cart validation, multicurrency
    /// conversion, fingerprinting and the order GUID submitted for payment.
    /// </summary>
    public partial class NetopiaPaymentManager : INetopiaPaymentManager
    {
        #region Cart warnings and settlement

        /// <summary>
        /// Collect every reason the cart must not start a card payment.
        /// </summary>
        public virtual async Task<IList<string>> GetCartWarningsAsync(IList<ShoppingCartItem> cart, Customer customer, Store store, NetopiaPaymentSettings settings)
        {
            var warnings = new List<string>();

            // An empty or null cart gives just this one warning, and nothing further is checked.
            if (cart == null || cart.Count == 0)
            {
                warnings.Add(await _localizationService.GetResourceAsync("MelveVo.Netopia.Checkout.CartEmpty"));
                return warnings;
            }

            var (cartTotal, _, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart);
            // A total that cannot be calculated, or is zero or less, also ends the checks with a
            // single warning, since a card charge needs a positive amount.
            if (!cartTotal.HasValue || cartTotal.Value <= decimal.Zero)
            {
                warnings.Add(await _localizationService.GetResourceAsync("MelveVo.Netopia.Checkout.ZeroTotal"));
                return warnings;
            }

            // Checkout attributes are stored on the customer per store, and they are validated
            // with the cart-wide warnings below.
            var attributesXml = await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.CheckoutAttributes, store.Id);

            warnings.AddRange(await _shoppingCartService.GetShoppingCartWarningsAsync(cart, attributesXml, true));
            // Each line is checked again against its own product, attributes, price, rental dates
            // and quantity. The product is fetched by id for each line.
            foreach (var sci in cart)
            {
                var product = await _productService.GetProductByIdAsync(sci.ProductId);
                warnings.AddRange(await _shoppingCartService.GetShoppingCartItemWarningsAsync(customer, sci.ShoppingCartType,
                    product, store.Id,
                    sci.AttributesXml, sci.CustomerEnteredPrice, sci.RentalStartDateUtc, sci.RentalEndDateUtc, sci.Quantity, false, sci.Id));
            }

            var workingCurrency = await _workContext.GetWorkingCurrencyAsync();

            if (!await _orderProcessingService.ValidateMinOrderSubtotalAmountAsync(cart))
            {
                // Minimum amounts are configured in the primary store currency. They are converted
                // into the shopper's working currency before being formatted into the message.
                var minAmount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(_orderSettings.MinOrderSubtotalAmount, workingCurrency);
                warnings.Add(string.Format(await _localizationService.GetResourceAsync("MelveVo.Netopia.Checkout.MinOrderSubtotal"), await _priceFormatter.FormatPriceAsync(minAmount, true, false)));
            }

            if (!await _orderProcessingService.ValidateMinOrderTotalAmountAsync(cart))
            {
                var minAmount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(_orderSettings.MinOrderTotalAmount, workingCurrency);
                warnings.Add(string.Format(await _localizationService.GetResourceAsync("MelveVo.Netopia.Checkout.MinOrderTotal"), await _priceFormatter.FormatPriceAsync(minAmount, true, false)));
            }

            var billingAddress = await _customerService.GetCustomerBillingAddressAsync(customer);
            // The email is checked only once a billing address exists. Both the address email and
            // the customer email go to PickEmail, and a null result gives the warning.
            if (billingAddress is null)
            {
                warnings.Add(await _localizationService.GetResourceAsync("MelveVo.Netopia.Settlement.MissingBillingAddress"));
            }
            else if (NetopiaTextHelper.PickEmail(billingAddress.Email, customer.Email) == null)
            {
                // A card payment needs a usable email address.
                warnings.Add(await _localizationService.GetResourceAsync("MelveVo.Netopia.Settlement.MissingEmail"));
            }

            if (await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart))
            {
                // A cart shipped to a pickup point legitimately has no delivery
                // address. Only a real courier shipment has to produce an
                // address and an option.
                var pickupPoint = await _genericAttributeService.GetAttributeAsync<PickupPoint>(customer, NopCustomerDefaults.SelectedPickupPointAttribute, store.Id);
                // An address and a shipping option are required unless pickup in store is allowed
                // and the customer has a saved pickup point for this store.
                if (!_shippingSettings.AllowPickupInStore || pickupPoint is null)
                {
                    var shippingAddress = await _customerService.GetCustomerShippingAddressAsync(customer);
                    var shippingOption = await _genericAttributeService.GetAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, store.Id);
                    if (shippingAddress is null || shippingOption is null)
                    {
                        warnings.Add(await _localizationService.GetResourceAsync("MelveVo.Netopia.Settlement.MissingShipping"));
                    }
                }
            }

            // Blank texts and repeated texts are dropped before returning.
            return warnings.Where(w => !string.IsNullOrWhiteSpace(w)).Distinct().ToList();
        }

        #endregion

        #region Cart quote

        /// <summary>
        /// Build the priced, fingerprinted and identified snapshot for the current cart.
        /// </summary>
        public virtual async Task<NetopiaCartQuote> BuildCartQuoteAsync(IList<ShoppingCartItem> cart, Customer customer, Store store, NetopiaPaymentSettings settings)
        {
            // Settings for the quote's store are loaded when the caller passes none.
            settings = settings ?? await LoadSettingsAsync(store.Id);

            // Records this plug-in as the customer's selected payment method before any check, so
            // the choice is saved even when the method throws later.
            await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, PluginLog.SystemName, store.Id);

            var (orderTotal, _, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart);
            // A missing or non-positive total throws instead of producing a quote with nothing to
            // charge.
            if (!orderTotal.HasValue || orderTotal.Value <= decimal.Zero)
            {
                throw new NopException(await _localizationService.GetResourceAsync("MelveVo.Netopia.Settlement.BuildQuote.MissingTotal"));
            }

            // Record the locale that was active while the shopper priced the
            // cart, and store it on the current customer when it differs.
            var language = await _workContext.GetWorkingLanguageAsync();
            var workingCurrency = await _workContext.GetWorkingCurrencyAsync();

            var current = await _workContext.GetCurrentCustomerAsync();
            // Applies only when the quote is for the customer of the current request. For any
            // other customer, the working language and currency are left unchanged.
            if (current != null && current.Id == customer.Id)
            {
                if (language != null && current.LanguageId != language.Id)
                {
                    await _workContext.SetWorkingLanguageAsync(language);
                }

                if (workingCurrency != null && current.CurrencyId != workingCurrency.Id)
                {
                    await _workContext.SetWorkingCurrencyAsync(workingCurrency);
                }
            }

            // A null charge currency stops the quote. The message names the working currency code,
            // which is empty when there is no working currency.
            var chargeCurrency = await GetChargeCurrencyAsync(settings, workingCurrency);
            if (chargeCurrency == null)
            {
                throw new NopException(string.Format(await _localizationService.GetResourceAsync("MelveVo.Netopia.Settlement.BuildQuote.NoChargeCurrency"), workingCurrency?.CurrencyCode));
            }

            var primaryCurrency = await GetPrimaryStoreCurrencyAsync();

            // The order total is charged as is in the primary store currency
            // and converted otherwise.
            decimal decimalValue;
            if (chargeCurrency.Id == primaryCurrency.Id)
            {
                decimalValue = orderTotal.Value;
            }
            else
            {
                decimalValue = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(orderTotal.Value, chargeCurrency);
            }

            var amount = decimalValue;
            // Rate of the charge currency against the primary currency. It is 1 when the two match
            // or when the primary rate is not positive. Example: a primary rate of 1.0 and a
            // charge rate of 0.2 give 0.2. The rate comes from the currency rates, not from the
            // amounts.
            var rate = chargeCurrency.Id == primaryCurrency.Id || primaryCurrency.Rate <= decimal.Zero
                ? decimal.One
                : chargeCurrency.Rate / primaryCurrency.Rate;
            // Rounding happens after conversion, with the charge currency passed to
            // RoundAmountAsync. OrderTotal below keeps the unrounded primary currency total.
            amount = await RoundAmountAsync(amount, chargeCurrency);

            // Trimmed and upper-cased so the fingerprint and the quote get one spelling; for
            // example, " ron" becomes RON.
            var currencyCode = chargeCurrency.CurrencyCode.Trim().ToUpperInvariant();

            // CurrencyId is the working currency, which may differ from the charge currency held
            // in Currency. The fingerprint is computed from the customer, the store, the cart, the
            // primary currency total and the charge currency code. Language maps the working
            // language culture, with the settings' PaymentPageLanguage also passed in.
            var quote = new NetopiaCartQuote
            {
                OrderTotal = orderTotal.Value,
                Amount = amount,
                Currency = chargeCurrency,
                CurrencyCode = currencyCode,
                Rate = rate,
                Fingerprint = await ComputeCartFingerprintAsync(customer, store.Id, cart, orderTotal.Value, currencyCode),
                LanguageId = language?.Id ?? 0,
                CurrencyId = workingCurrency?.Id ?? 0,
                Language = NetopiaLanguageHelper.Map(language?.LanguageCulture, settings.PaymentPageLanguage)
            };

            // One reusable attempt per fingerprint and store: a recent attempt
            // for the same cart gets the same order number back.
            var reuse = await _transactionService.GetReusableAfterPaymentTransactionAsync(customer.Id, store.Id, quote.Fingerprint, DateTime.UtcNow.AddMinutes(-NetopiaDefaults.OrderGuidReuseMinutes));

            // Never return an attempt whose order already exists.
            var reusable = reuse != null && await _orderService.GetOrderByGuidAsync(reuse.OrderGuid) == null;

            // Without a reusable attempt a fresh GUID is issued, and Reused tells the caller which
            // case applied.
            quote.OrderGuid = reusable ? reuse.OrderGuid : Guid.NewGuid();
            quote.Reused = reusable;

            // Logs the whole quote only when debug output is on.
            if (_showDebugInfo)
            {
                await LogAsync($"BuildCartQuote: customer {customer.Id}, store {store.Id}, total {orderTotal.Value} {primaryCurrency.CurrencyCode} -> {NetopiaAmount.Format(quote.Amount, currencyCode)} at rate {rate}, multi-currency {settings.SupportMultiCurrency}, language {quote.Language}, fingerprint {quote.Fingerprint}, guid {quote.OrderGuid}, reused {quote.Reused}");
            }

            return quote;
        }

        #endregion
    }
}
