// Stand-in for the coupon service: a small working replacement on HttpListener that serves the
// paths the plug-in's ClientCouponService calls, with the plug-in's own Models/Client classes.
// Campaigns come from a JSON file, coupons live in memory; every path but terminal auth needs a
// Bearer token that it issued.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Plugin.App.Enums;
using Plugin.App.Models.Client;

namespace CouponServer
{
    public class CouponService : IDisposable
    {
        private readonly int _port;
        private readonly List<MarketingCampaign> _campaigns;
        private readonly Dictionary<Guid, Coupon> _coupons = new();
        private readonly HashSet<string> _tokens = new();
        private HttpListener _listener;

        public CouponService(int port, string campaignsPath)
        {
            _port = port;
            _campaigns = JsonConvert.DeserializeObject<List<MarketingCampaign>>(File.ReadAllText(campaignsPath));
        }

        public IReadOnlyList<Coupon> Coupons
        {
            get { lock (_coupons) return _coupons.Values.ToList(); }
        }

        public static void Main(string[] args)
        {
            using var service = new CouponService(int.Parse(args[0]), args[1]);
            service.Start();
            Console.WriteLine($"Coupon service on http://127.0.0.1:{args[0]}/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
            _listener.Start();
            Task.Run(Listen);
        }

        public void Stop() => _listener?.Close();

        public void Dispose() => Stop();

        private async Task Listen()
        {
            var listener = _listener;
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }

                _ = Task.Run(() => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var body = new StreamReader(request.InputStream).ReadToEnd();
            int status;
            object answer;
            try
            {
                lock (_coupons) (status, answer) = Route(request.HttpMethod, request.Url.AbsolutePath.TrimEnd('/'), request, body);
            }
            catch (Exception e)
            {
                (status, answer) = (400, new ErrorResponse { ErrorType = ErrorType.Validation, ErrorMessage = e.Message });
            }

            Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery} -> {status}");
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private (int, object) Route(string method, string path, HttpListenerRequest request, string body)
        {
            if (method == "POST" && path == "/api/v1/terminals/auth")
            {
                var token = Guid.NewGuid().ToString("N");
                _tokens.Add(token);
                // The token is reported as expiring in 3600 seconds, but nothing here enforces
                // that: every issued token stays accepted until the process ends.
                return (200, new AuthResponse { Token = token, ExpiresIn = 3600 });
            }

            var authorization = request.Headers["Authorization"] ?? "";
            if (!authorization.StartsWith("Bearer ") || !_tokens.Contains(authorization.Substring(7)))
                return (401, new ErrorResponse { ErrorType = ErrorType.Unauthorized, ErrorMessage = "A valid Bearer token is required." });

            var id = Guid.TryParse(path.Split('/').Last(), out var guid) ? guid : Guid.Empty;
            switch (method)
            {
                case "POST" when path == "/api/v2/coupons":
                    return Create(JsonConvert.DeserializeObject<CreateCouponRequest>(body));
                case "PUT" when path == "/api/v2/coupons/" + id:
                    return Use(id, JsonConvert.DeserializeObject<List<UpdateCouponRequest>>(body));
                case "POST" when path == "/api/v1/coupons/refund/" + id:
                    return Refund(id, JsonConvert.DeserializeObject<List<RefundCouponRequest>>(body));
                case "GET" when path == "/api/v2/coupons/" + id:
                    return Found(_coupons.TryGetValue(id, out var coupon) ? coupon : null, id);
                case "GET" when path == "/api/v2/coupons":
                    var number = request.QueryString["Number"];
                    return Found(_coupons.Values.FirstOrDefault(c => string.Equals(c.Number, number, StringComparison.OrdinalIgnoreCase)), number);
                case "POST" when path == "/api/v2/coupons/list/plugin":
                    var couponPage = JsonConvert.DeserializeObject<PaginationRequest<CouponFilters>>(body);
                    var activeCampaigns = _campaigns.Where(c => c.IsActive).Select(c => c.Id).ToList();
                    return (200, Page(couponPage, _coupons.Values.Where(c =>
                        (couponPage.Filter?.Status == null || couponPage.Filter.Status.Contains(c.Status)) &&
                        (couponPage.Filter?.IsActive != true || c.Campaigns.Any(x => activeCampaigns.Contains(x.MarketingCampaignId))))));
                case "POST" when path == "/api/v1/MarketingCampaigns/list":
                    var campaignPage = JsonConvert.DeserializeObject<PaginationRequest<MarketingCampingFilters>>(body);
                    return (200, Page(campaignPage, _campaigns.Where(c => campaignPage.Filter?.IsActive == null || c.IsActive == campaignPage.Filter.IsActive)));
                default:
                    return (404, new ErrorResponse { ErrorType = ErrorType.NotFound, ErrorMessage = $"No {method} {path}." });
            }
        }

        private static PaginationResponse<T> Page<T, TFilter>(PaginationRequest<TFilter> request, IEnumerable<T> items) => new()
        {
            Page = request.Page,
            PerPage = request.PerPage,
            Items = items.Skip(Math.Max(0, request.Page - 1) * request.PerPage).Take(request.PerPage).ToList()
        };

        private static (int, object) Found(Coupon coupon, object key) => coupon == null
            ? (404, new ErrorResponse { ErrorType = ErrorType.NotFound, ErrorMessage = $"Coupon {key} not found." })
            : (200, coupon);

        private (int, object) Create(CreateCouponRequest request) => _coupons.Values.Any(c => c.Number == request.Number)
            ? (409, new ErrorResponse { ErrorType = ErrorType.Validation, ErrorMessage = $"Coupon {request.Number} already exists." })
            : (200, Issue(request));

        /// <summary>Issues a coupon for the request's campaigns.</summary>
        public Coupon Issue(CreateCouponRequest request)
        {
            var coupon = new Coupon
            {
                Id = Guid.NewGuid(),
                Number = request.Number,
                TerminalId = request.IssuedTerminalId,
                IssuedOrderNumber = request.IssuedOrderNumber,
                Status = CouponStatus.Issued,
                CreateAt = DateTimeOffset.UtcNow,
                Campaigns = request.Campaigns.Select(c => new CouponCampaign { MarketingCampaignId = c.ActionId, AvailableUsages = c.AvailableCount }).ToList(),
            };
            lock (_coupons) _coupons[coupon.Id] = coupon;
            return coupon;
        }

        /// <summary>Changes a copy of the coupon, so that a refused change leaves it as it was.</summary>
        private (int, object) Change(Guid id, Action<Coupon> change)
        {
            if (!_coupons.TryGetValue(id, out var stored)) return Found(null, id);
            var coupon = JsonConvert.DeserializeObject<Coupon>(JsonConvert.SerializeObject(stored));
            change(coupon);
            return (200, _coupons[id] = coupon);
        }

        private (int, object) Use(Guid id, List<UpdateCouponRequest> usages) => Change(id, coupon =>
        {
            foreach (var usage in usages)
            {
                coupon.Usage(new UsageCoupon
                {
                    MarketingCampaignId = usage.MarketingCampaignId,
                    UsageCount = usage.UsageCount,
                    UsageTerminalId = usage.UsageTerminalId,
                    UsageOrderNumber = usage.UsageOrderNumber,
                });
            }
        });

        private (int, object) Refund(Guid id, List<RefundCouponRequest> refunds) => Change(id, coupon =>
        {
            foreach (var refund in refunds)
            {
                var campaign = coupon.Campaigns.FirstOrDefault(c => c.MarketingCampaignId == refund.MarketingCampaignId)
                               ?? throw new InvalidOperationException($"Coupon {coupon.Number} has no campaign {refund.MarketingCampaignId}.");
                campaign.ApplyUsage(refund.UsageOrderNumber, refund.UsageTerminalId, -refund.UsageCount);
            }

            var used = coupon.Campaigns.Sum(c => c.UsageCount);
            coupon.Status = used == 0 ? CouponStatus.Issued
                : used < coupon.Campaigns.Sum(c => c.AvailableUsages) ? CouponStatus.PartiallyRedeemed
                : CouponStatus.Redeemed;
        });
    }
}
