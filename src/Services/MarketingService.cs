/*
 * Links the point-of-sale order lifecycle to coupon campaigns held by the sync service. At
 * checkout, GetMarketingCampaign matches order items against campaign triggers, and
 * GetCouponChequeData creates one coupon per order and prints it as a QR code prefixed with cpn::.
 * Scanning that code runs ProcessScannerResult, which checks the coupon, resolves each campaign's
 * refill products through a cached assortment lookup, lets staff pick items in a dialog and stores
 * the choice on the order as external data. UsageCoupon later reads that data back to report the
 * redemption, and RefundCoupon passes refunds to the sync service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Xml.Linq;
using DynamicData;
using LazyCache;
using Plugin.App.Enums;
using Plugin.App.Exceptions;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Client;
using Plugin.App.Models.Sync;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Serilog;

namespace Plugin.App.Services
{
    /// <summary>
    /// Holds no coupon state of its own. Campaigns, coupons and coupons in use come from the sync
    /// service, and per-order progress is kept in order external data under CouponExtData,
    /// refill_data and a key built from the order number and open time.
    /// </summary>
    public class MarketingService : IMarketingService, IDisposable
    {
        private readonly ILogger _logger;
        private readonly ISyncService _syncService;
        private readonly IAssortmentService _assortmentService;
        /// <summary>
        /// Shared cache that GetPositionList uses to memoise product lookups per redeem SKU, under
        /// keys of the form mc_ plus the SKU.
        /// </summary>
        private readonly IAppCache _appCache;
        private readonly IOperationService _operationService;
        private readonly ICredentials _credentials;
        private readonly IExternalDataService _externalDataService;
        private readonly IViewService _viewService;
        private readonly CompositeDisposable _disposables = new CompositeDisposable();

        public MarketingService(
            ILogger logger,
            ISyncService syncService,
            IAssortmentService assortmentService,
            IAppCache appCache,
            IOperationService operationService,
            ICredentials credentials,
            IExternalDataService externalDataService,
            IViewService viewService)
        {
            _logger = logger;
            _syncService = syncService;
            _assortmentService = assortmentService;
            _appCache = appCache;
            _operationService = operationService;
            _credentials = credentials;
            _externalDataService = externalDataService;
            _viewService = viewService;
        }

        public void Start()
        {
        }

        /// <summary>
        /// Builds the refill picker content for one campaign attached to a coupon. The counts come
        /// from the coupon's campaign entry, and names and ids come from the restaurant assortment.
        /// Any failure, including an unknown or inactive campaign, is logged and returns null
        /// instead of throwing.
        /// </summary>
        public CouponDetail GetPositionList(CouponCampaign campaign)
        {
            try
            {
                var marketingCampaign = _syncService.MarketingCampaigns
                                                    .FirstOrDefault(x => x.Id == campaign.MarketingCampaignId && x.IsActive == true)
                                     ?? throw new EntityNotFoundException(campaign.MarketingCampaignId, typeof(MarketingCampaign));

                var couponDetail = new CouponDetail
                {
                    MarketingCampaignId = marketingCampaign.Id,
                    MarketingCampaignName = marketingCampaign.Name,
                    AvailableCount = campaign.AvailableUsages,
                    UsingCount = campaign.UsageCount
                };
                
                var positionList = new List<PositionEntity>();

                foreach (var redeem in marketingCampaign.RedeemPosition)
                {
                    // Each lookup is cached per SKU. A found product is kept for 30 minutes, but a
                    // miss or a lookup error is kept for only 100 ms. This way a product added to
                    // the menu later is picked up on the next call instead of staying hidden for
                    // half an hour.
                    var position = _appCache.GetOrAdd("mc_" + redeem, entry =>
                    {
                        try
                        {
                            var product = _assortmentService.GetProductByNumber(redeem);
                        
                            if (product is null)
                            {
                                _logger.Debug("[{method}] Redeem position {item} not found in a restaurant", nameof(GetPositionList), redeem);
                                entry.AbsoluteExpiration = DateTime.Now.AddMilliseconds(100);
                                
                                return null;
                            }

                            entry.AbsoluteExpiration = DateTime.Now.AddMinutes(30);
                            return new PositionEntity
                            {
                                Id = product.Id,
                                Sku = redeem,
                                Name = product.Name,
                                IsSelected = false
                            };
                        }
                        catch (Exception e)
                        {
                            _logger.Warning(e, "[{method}] Find position [{sku}] is failed", nameof(GetPositionList), redeem);
                            entry.AbsoluteExpiration = DateTime.Now.AddMilliseconds(100);
                            
                            return null;
                        }
                    });

                    // SKUs with no product in this restaurant are dropped, so PositionList can be
                    // shorter than the campaign's redeem list or empty. ProcessScannerResult
                    // treats the case where every list is empty as an error.
                    if (position != null)
                    {
                        positionList.Add(position);
                    }
                }

                _logger.Debug("[{method}] Find redeem position for MC [{actionId}:{actionName}]:{@item}",
                              nameof(GetPositionList), marketingCampaign.Id, marketingCampaign.Name,
                              positionList.Select(s => new {s.Id, s.Name}).ToList());

                couponDetail.PositionList.AddRange(positionList);

                return couponDetail;
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "[{class}.{method}] get redeem position is failed",nameof(MarketingService),nameof(GetPositionList));
                return null;
            }
        }

        /// <summary>
        /// Добавляет товарные позиции в заказ.
        /// </summary>
        /// <param name="positions">Список добавляемых позиций.</param>
        /// <param name="order">Заказ.</param>
        /// <param name="os">Открытая сессия для редактирования заказа и товарных позиций в нем.</param>
        public List<String> AddPositionToOrder(ICollection<PositionEntity> positions, IOrder order, IOperationService os = null)
        {
            if (os is null) os = _operationService;
            
            var output = new List<string>();
            
            // All positions go into one edit session, which is submitted once at the end and only
            // if something was added. A call that adds nothing leaves the order untouched.
            var editSession = os.CreateEditSession();

            foreach (var position in positions)
            {
                try
                {
                    var product = os.GetProductById(position.Id);
                    
                    if (product is null) continue;

                    // Skips a product whose number is already a key of the order's position list,
                    // so repeated calls do not add the same refill twice. Example: for positions A
                    // and B with A already ordered, only B is added and only B's name is returned.
                    if (order.GetPositionList().Keys.Any(x=>x.Equals(product.Number))) continue;
                    
                    // Adds one unit for the first guest, or null when the order has no guests, at
                    // the product's default scale size. The item is then marked with the comment
                    // refill.
                    var item = editSession.AddOrderProductItem(
                        1,
                        product,
                        order,
                        order.Guests?.FirstOrDefault(),
                        product?.Scale?.DefaultSize);
                    
                    editSession.ChangeOrderItemComment("refill", order, item);
                    output.Add(product.Name);
                }
                catch (Exception e)
                {
                    // A failure on one position is logged and the loop goes on, so the remaining
                    // positions can still be added and submitted.
                    _logger.Error(e,"[{view}] failed add position {name}", nameof(AddPositionToOrder), position.Name);
                }
            }

            if(editSession.HasChanges) os.SubmitChanges(editSession, _credentials);

            return output;
        }

        /// <summary>
        /// Reports the redemption for an order that ProcessScannerResult prepared by storing the
        /// dialog result under CouponExtData. Returns false when that data is absent or any step
        /// fails. Returns true otherwise, including when the order no longer holds a redeem item
        /// and nothing is sent.
        /// </summary>
        public bool UsageCoupon(IOrder order)
        {
            try 
            {
                var extData = _externalDataService.TryGetOrderExternalData("CouponExtData", order);

                if(string.IsNullOrWhiteSpace(extData)) return false;

                var result = extData.GetObjectFromJson<AddPositionResult>();
                
                // The coupon is fetched again so its status is checked at this moment. A coupon
                // that has since become inactive, expired or fully redeemed makes the call return
                // false.
                var coupon = GetCoupon(result.CouponNumber)
                          ?? throw new EntityNotFoundException(result.CouponNumber, typeof(Coupon));
                
                _logger.Information("[{method}] marked update coupon {@coupon}", nameof(UsageCoupon), coupon);

                // Collects the redeem SKUs of every active campaign on the coupon. An empty set is
                // treated as not found.
                var redeemSkus = _syncService.MarketingCampaigns
                                                       .Where(x => coupon.Campaigns.Select(s => s.MarketingCampaignId).Contains(x.Id)
                                                                && x.IsActive == true)
                                                       .SelectMany(s => s.RedeemPosition)
                                                       .ToList();

                if(!redeemSkus.Any())
                    throw new EntityNotFoundException(coupon.Campaigns, typeof(MarketingCampaign));

                var orderPositionList = order.GetPositionList()
                                             .Select(s => s.Key)
                                             .ToList();

                // The usage is sent only if at least one order position key matches one of those
                // SKUs. Example: with redeem SKUs 101 and 102 and order keys 101 and 305, the keys
                // match on 101, so the update is sent with the order number and the stored
                // entities.
                if (orderPositionList.Any(redeemSkus.Contains))
                {
                    _syncService.UpdateCoupon(coupon.Id, order.Number.ToString(), result.Entities);
                }
                
                return true;
            }
            catch (Exception e)
            {
                 _logger.WithoutSentry().Warning("[{method}] marketing usage coupon is failed: {ex}", nameof(UsageCoupon), e.Message);
                 
                return false;
            }
        }

        /// <summary>
        /// Passes a refund for the coupon and order to the sync service. The coupon goes through
        /// GetCoupon first, so one that is inactive, expired or fully redeemed is not refunded.
        /// Failures are only logged, and the caller gets no result.
        /// </summary>
        public void RefundCoupon(string couponNumber, IOrder order)
        {
            try
            {
                var coupon = GetCoupon(couponNumber)
                          ?? throw new EntityNotFoundException(couponNumber, typeof(Coupon));
                
                _logger.Information("[{class}.{method}] marked update coupon {@coupon}",
                                                    nameof(MarketingService),
                                                    nameof(UsageCoupon),
                                                    coupon);
                
                _syncService.RefundCoupon(coupon, order);
            }
            catch (Exception e)
            {
                  _logger.WithoutSentry().Warning(e,"[{class}.{method}] refund coupon is failed",
                                             nameof(MarketingService),
                                             nameof(RefundCoupon));
            }
        }

        /// <summary>
        /// Fetches a coupon from the sync service and throws EntityException when its status is
        /// NotActive, Expired or Redeemed. Any other status passes, and an unknown number gives null.
        /// Callers rely on this to refuse such coupons before they change any order.
        /// </summary>
        private Coupon GetCoupon(string couponNumber)
        {
            var coupon = _syncService.GetCoupon(couponNumber);

            if (coupon?.Status == CouponStatus.NotActive)
            {
                throw new EntityException($"The Coupon {coupon.Number} is not active.");
            }

            if (coupon?.Status == CouponStatus.Expired)
            {
                // The reported expiry is the creation time plus one day. For example, a coupon
                // created at 10:00 reports an expiry of 10:00 on the following day.
                throw new EntityException($"The Coupon {coupon.Number} expired at {coupon.CreateAt.AddDays(1)}.");
            }

            if (coupon?.Status == CouponStatus.Redeemed)
            {
                throw new EntityException($"The Coupon {coupon.Number} coupon was fully redeemed.");
            }

            return coupon;
        }

        /// <summary>
        /// Handles a code scanned while an order is open. Only values starting with cpn::, the
        /// prefix written by GetCouponChequeData, are accepted. Returns true only after the dialog
        /// result has been stored on the order. A cancelled dialog returns false with no error
        /// window, while other failures show the exception message.
        /// </summary>
        public bool ProcessScannerResult(string scanValue, IOrder order, IOperationService os = null)
        {
            try
            {
                if (os is null) os = _operationService;

                _logger.Information("[{method}] barcode scan: {scan}", nameof(ProcessScannerResult), scanValue);

                if (string.IsNullOrWhiteSpace(scanValue)) return false;

                if (!scanValue.StartsWith("cpn::"))
                {
                    _viewService.ShowErrorWindow("This scan result is not a valid coupon.");
                    
                    return false;
                }

                // Example: cpn::ABC123 becomes ABC123, which is then looked up as the coupon
                // number.
                scanValue = scanValue.Substring("cpn::".Length);

                var coupon = GetCoupon(scanValue) ?? throw new EntityNotFoundException(scanValue, typeof(Coupon));
                
                // Rejects a coupon already listed among the coupons in use, comparing numbers
                // without regard to case.
                if (_syncService.UsingCoupons.Any(x=>string.Equals(x.Number, coupon.Number, StringComparison.CurrentCultureIgnoreCase)))
                {
                    throw new EntityException($"Coupon [{coupon.Number}] is already used by another order.");
                }

                _logger.Information(
                    "[{method}] [{orderNum}:{orderId}] find coupon {@coupon}",
                    nameof(ProcessScannerResult),
                    order.Number,
                    order.Id,
                    coupon);

                // Builds one CouponDetail per campaign attached to the coupon, each holding the
                // refill products found in this restaurant. An unknown or inactive campaign gives
                // no CouponDetail.
                var redeemList = coupon.Campaigns.Select(GetPositionList).Where(x => x != null).ToList();

                // When no campaign has a product available here, the message lists the active
                // campaigns' redeem SKUs that were not found. Since every list is empty, that is
                // all of them.
                if (!redeemList.SelectMany(x=>x.PositionList).Any())
                {
                    var unavailableSkus = _syncService.MarketingCampaigns
                                                 .Where(x => coupon.Campaigns.Select(s => s.MarketingCampaignId)
                                                                       .ToList()
                                                                       .Contains(x.Id)
                                                      && x.IsActive == true)
                                                 .SelectMany(s => s.RedeemPosition)
                                                 .ToList()
                                                 .Where(x => !redeemList.SelectMany(s => s.PositionList.Select(a => a.Sku)).Contains(x));

                    _viewService.ShowErrorWindow($"Dishes with SKU `{string.Join(";", unavailableSkus)}` are not available in the outlet.");
                    return false;
                }

                var result = _viewService.ShowAddPositionWindow(os, order, _credentials, redeemList ,coupon); 

                result.CouponNumber = coupon.Number;
                
                _logger.Information("[{method}] User add position list {@result}]", nameof(ProcessScannerResult), result.ProductName);
                
                // Stores the choice on the order so that UsageCoupon can report it later.
                SetExternalDataToOrder(order, result, os);

                return true;
            }
            catch (CancelOperationException e)
            {
                _logger.Information(e,"[{method}] User cancelled operation", nameof(ProcessScannerResult));

                return false;
            }
            catch (Exception e)
            {
                _logger.Error(e, "[{method}] Error", nameof(ProcessScannerResult));
                _viewService.ShowErrorWindow(e.Message);

                return false;
            }
        }

        /// <summary>
        /// Saves the scan result on the order in two places. The coupon number and item quantity go
        /// under refill_data through an edit session, and the full result goes as JSON under
        /// CouponExtData, which UsageCoupon reads. The order is first reloaded by id, so the edit
        /// session targets the current instance rather than the one passed in.
        /// </summary>
        private void SetExternalDataToOrder(IOrder order, AddPositionResult result, IOperationService os)
        {
            var refillData = new RefillOrderData
            {
                Coupon = result.CouponNumber,
                ItemsQty = result.UsageAmount,
                
            }.ToJson();

            var editSession = os.CreateEditSession();

            order = os.TryGetOrderById(order.Id);

            editSession.AddOrderExternalData("refill_data", refillData,true, order);
            
            os.SubmitChanges(editSession, _credentials);
            _externalDataService.SetOrderExternalData("CouponExtData", result.ToJson(), order);
        }

        /// <summary>
        /// Looks up the active campaigns of a coupon by its bare number, without the cpn:: prefix.
        /// Any failure, including a rejected coupon status, is logged and returns null.
        /// </summary>
        public IReadOnlyList<MarketingCampaign> GetMarketingCampaign(string scanResult)
        {
            try
            {
                var coupon = GetCoupon(scanResult);

                return coupon is null ? null : _syncService.MarketingCampaigns.Where(x =>
                    coupon.Campaigns.Select(s=>s.MarketingCampaignId).Contains(x.Id) && x.IsActive).ToList();
            }
            catch (Exception e)
            {
                _logger.Error(e, "Coupon not found");

                return null;
            }
        }
        
        /// <summary>
        /// Decides which active campaigns an order earns. Campaigns are tried newest first, and each one
        /// that fits consumes its trigger quantities, so the same items never count toward two
        /// campaigns. Returns null, not an empty list, when nothing fits.
        /// </summary>
        public IReadOnlyList<MarketingCampaign> GetMarketingCampaign(IOrder order)
        {
            var currentPositionList = order.GetPositionList();
            
            _logger.Information("[{method}] Order processing:\r\n{@obj}\r\nAccess {mcCount} marketing campaign",
                nameof(GetMarketingCampaign),
                new {order.Id, order.Number, order.Status, PositionList = currentPositionList},
                _syncService.MarketingCampaigns.Count);

            // Works on a copy of the position counts, so the decrements below leave the order's
            // own list unchanged.
            var orderPositionList = new Dictionary<string, int>(currentPositionList);
            var marketingList = new List<MarketingCampaign>();

            foreach (var marketingCampaign in _syncService.MarketingCampaigns.Where(x => x.IsActive).OrderByDescending(x=>x.CreateAt))
            {
                var isFit = true;

                foreach (var trigger in marketingCampaign.TriggerPosition)
                {
                    // A campaign fits only if every trigger SKU is present with at least the
                    // required count. A campaign with no triggers always fits.
                    if (!orderPositionList.TryGetValue(trigger.Key, out var count) || count < trigger.Value)
                    {
                        isFit = false;
                        break;
                    }
                }

                if (!isFit) continue;

                _logger.Information("[{method}] marketing campaign found: {@c}", nameof(GetMarketingCampaign), marketingCampaign);

                marketingList.Add(marketingCampaign);
                // Example: the order has A:3. The newer campaign X needs A:2 and fits, leaving
                // A:1. The older campaign Y, which also needs A:2, then fails.
                foreach (var trigger in marketingCampaign.TriggerPosition)
                {
                    orderPositionList[trigger.Key] -= trigger.Value;
                }
            }

            if (!marketingList.Any())
            {
                return null;
            }

            return marketingList;
        }

        /// <summary>
        /// Builds the receipt fragment for the earned campaigns: a line plus the description of
        /// each active campaign, then a QR code. Returns an empty center element when the id array
        /// is null or none of the listed campaigns is active. In that case no coupon is created.
        /// </summary>
        public XElement GetCouponChequeData(IOrder order, Guid[] marketingCampaignId)
        {
            var xEl = new XElement("center");
            
            if (marketingCampaignId is null) return xEl;

            var marketingCampaignList = _syncService.MarketingCampaigns
                                                    .Where(x => marketingCampaignId.Contains(x.Id)
                                                             && x.IsActive == true)
                                                    .ToList();

            if (!marketingCampaignList.Any()) return xEl;

            foreach (var marketingCampaign in marketingCampaignList)
            {
                xEl.Add(new XElement("line"));
                if (!string.IsNullOrWhiteSpace(marketingCampaign.Description))
                {
                    xEl.Add(new XElement("wrap",
                        marketingCampaign.Description
                                         .Replace("%t", $"{DateTime.Now.AddDays(1):dd-MM-yyyy HH:mm}")));
                }
            }

            // Stores the coupon on the order under a key made of its number and open time.
            // Printing the receipt again therefore reuses the same coupon instead of calling
            // CreateCoupon again.
            var extKey = $"{order.Number}_{order.OpenTime}";
            var couponData = _externalDataService.TryGetOrderExternalData(extKey, order);

            if (string.IsNullOrWhiteSpace(couponData))
            {
                couponData = _syncService.CreateCoupon(order, marketingCampaignId);
                
                _externalDataService.SetOrderExternalData(extKey, couponData, order, new()
                {
                    IsPublic = false,
                });
            }

            // The cpn:: prefix is what ProcessScannerResult checks for and strips when this code
            // is scanned.
            xEl.Add(new XElement("qrcode", new XAttribute("size", "normal"), new XAttribute("correction", "medium"),
                new XAttribute("align", "center"), $"cpn::{couponData}"));

            return xEl;
        }

        public void Dispose()
        {
            _disposables.Dispose();
        }
    }
}
