/*
 * Wraps a remote coupon HTTP API for the plugin: issuing, redeeming, refunding and looking up
 * coupons, and listing active marketing campaigns. Every request first gets a bearer token from
 * Auth, which posts the terminal's identifiers and keeps the token in the injected cache under one
 * fixed key until shortly before it expires. Requests go through an IGenericHttpClient built from
 * the remote configuration's host name. The constructor builds this client once and rebuilds it,
 * together with the stored configuration, each time the configuration service reports a change.
 * Unsuccessful responses become thrown exceptions, which are logged and rethrown, and disposing
 * ends the configuration subscription.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using LazyCache;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.App.Models.Client;
using Clients.General.HttpClient;
using Clients.General.HttpClient.Interfaces;
using Clients.General.HttpClient.Models;
using Clients.General.HttpClient.Models.Configurations;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Services;
using Microsoft.Extensions.Caching.Memory;
using Serilog;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using Plugin.App.Enums;

namespace Plugin.App.Services;

public class ClientCouponService : IClientCouponService, IDisposable {
    private readonly ILogger _logger;
    /// <summary>
    /// Not readonly because InitializeHttpClient replaces it on every configuration change;
    /// requests started after a change use the new client.
    /// </summary>
    private IGenericHttpClient _httpClient;
    /// <summary>
    /// Replaced together with the client. Request lambdas read it when they run, so host and
    /// terminal identifiers always come from the latest configuration.
    /// </summary>
    private PluginConfiguration _configuration;
    private readonly IAppCache _appCache;

    private const string AuthorizationPath = "/api/v1/terminals/auth";
    private const string CouponPath = "/api/v2/coupons";
    private const string GetCouponPath = "/api/v2/coupons/list/plugin";
    private const string GetMarketingCampaignsPath = "/api/v1/MarketingCampaigns/list";
    private const string ReturnCouponPath = "/api/v1/coupons/refund";

    /// <summary>
    /// Holds the configuration-change subscription so Dispose can end it.
    /// </summary>
    private readonly CompositeDisposable _disposables = new();

    public ClientCouponService(ILogger logger,
                               IGenericHttpClient.Factory factory,
                               RemoteConfigurationService<PluginConfiguration> configurationService,
                               IAppCache appCache) 
    {
        _logger = logger;
        _appCache = appCache;

        // Builds the first client from the configuration available at construction, so methods can
        // be called before any change notification arrives.
        InitializeHttpClient(factory, configurationService.Get());
        
        // Each change rebuilds the client with the new host name. The cached token is not cleared
        // here, so a token obtained under the earlier configuration stays in use until its cache
        // entry expires.
        configurationService.Changed
                            .Subscribe(conf => {
                                InitializeHttpClient(factory, conf);
                            })
                            .DisposeWith(_disposables);
    }

    private void InitializeHttpClient(IGenericHttpClient.Factory factory, PluginConfiguration configuration) {
        _configuration = configuration;
        // Sets BaseUrl from the host name and a 20-second timeout for every request this client
        // makes.
        var options = new HttpClientOptions {
                                                BaseUrl = _configuration.HostName,
                                                Timeout = 20.Seconds()
                                            };
        _httpClient = factory(options);
    }
    /// <summary>
    /// Returns a bearer token. The fixed cache key "service_token" means concurrent and later
    /// callers share one token instead of authenticating per request. The key does not include
    /// terminal or host.
    /// </summary>
    private async Task<string> Auth(CancellationToken token = default) {
        return await _appCache.GetOrAddAsync("service_token", async entry => {
            try {
                var request = new AuthRequest {
                                                  TerminalId = _configuration.TerminalId,
                                                  SalePointId = _configuration.SalePointId,
                                                  TerminalGroupId = _configuration.TerminalGroupId,
                                              };

                // The auth request carries only a Request-Id header, since no token exists yet.
                // The path is built from the host name, the endpoint and "https" through
                // StringHelper.FormatePath.
                var response = await _httpClient.ExecuteAsync<AuthResponse>(
                    r => {
                        r.Body = request;
                        r.ContentType = ContentType.Json;
                        r.Method = HttpMethod.Post;
                        r.Path = StringHelper.FormatePath(_configuration.HostName, AuthorizationPath, "https");
                        r.Headers = new Dictionary<string, object> {
                                                                       {"Request-Id", Guid.NewGuid()}
                                                                   }; 
                    }, token);

                if (!response.IsSuccess) {
                    // Gives the entry a 50 ms lifetime before throwing, so a failed attempt is not
                    // kept and the next call tries again almost at once.
                    entry.AbsoluteExpirationRelativeToNow = 50.Milliseconds();
                    throw response.Exception;
                }
                
                // Caches the token for its lifetime minus 20 minutes, so it is refreshed before
                // the server rejects it. Example: ExpiresIn 3600 seconds gives 60 − 20 = 40
                // minutes in the cache.
                entry.AbsoluteExpirationRelativeToNow = response.Body.ExpiresIn.Seconds().Add(TimeSpan.FromMinutes(-20));
                return response.Body.Token;
            } catch (Exception ex) {
                _logger.Error(ex, "[{method}] Auth failed", nameof(Auth));
                // Also covers exceptions thrown by the request itself, such as timeouts or
                // cancellation. The error is logged here and rethrown to the caller of Auth.
                entry.AbsoluteExpirationRelativeToNow = 50.Milliseconds();
                throw;
            }
        });
    }
    
    /// <summary>
    /// Issues a new coupon with a POST to the coupons endpoint. Errors are already logged inside
    /// SendCouponEvent before they reach this catch.
    /// </summary>
    public async Task<Coupon> SendCoupon(CreateCouponRequest coupon, CancellationToken token = default) {
        try {
            // Overwrites the caller's IssuedTerminalId with the configured terminal, so the
            // issuing terminal always comes from configuration.
            coupon.IssuedTerminalId = _configuration.TerminalId;
            return await SendCouponEvent(coupon, HttpMethod.Post, CouponPath, token);
        } catch (Exception ex) {
            throw ex;
        }
    }
    
    /// <summary>
    /// Redeems a coupon with a PUT to coupons/{couponId}, sending the whole list of update entries
    /// as one JSON array body.
    /// </summary>
    public async Task<Coupon?> UseCoupon(Guid couponId, IReadOnlyList<UpdateCouponRequest> coupon, CancellationToken token = default) {
        return await SendCouponEvent(coupon, HttpMethod.Put, $"{CouponPath}/{couponId}", token);
    }
    
    /// <summary>
    /// Refunds with a POST to the refund endpoint for the given coupon id, again sending the list
    /// as a JSON array.
    /// </summary>
    public async Task<Coupon?> RefundCoupon(Guid couponId, IReadOnlyList<RefundCouponRequest> coupon, CancellationToken token = default) {
        return await SendCouponEvent(coupon, HttpMethod.Post, $"{ReturnCouponPath}/{couponId}", token);
    }
    
    /// <summary>
    /// Shared send path for issue, use and refund. It takes a token, serialises the body as JSON,
    /// sends it with the given method and path, and returns the coupon the server sends back. Any
    /// failure is logged under SendCoupon's name and rethrown.
    /// </summary>
    private async Task<Coupon?> SendCouponEvent(object body, HttpMethod method, string path, CancellationToken token = default) {
        try {
            var authToken = await Auth(token);

            var response = await _httpClient.ExecuteAsync<Coupon>(r => {
                                                                      r.Body = body;
                                                                      r.ContentType = ContentType.Json;
                                                                      r.Method = method;
                                                                      r.Path = StringHelper.FormatePath(_configuration.HostName, path, "https");
                                                                      // Every authorised request carries the bearer token
                                                                      // and a fresh Request-Id GUID, so each call, retries
                                                                      // included, has its own id.
                                                                      r.Headers = new Dictionary<string, object> {
                                                                                                                     {"Authorization", $"Bearer {authToken}"},
                                                                                                                     {"Request-Id", Guid.NewGuid()}
                                                                                                                 };
                                                                  }, token);

            if (!response.IsSuccess) {
                throw response.Exception;
            }

            return response.Body;
        } catch (Exception ex) {
            _logger.Error(ex, "[{method}] Registration new coupon failed", nameof(SendCoupon));
            throw;
        }
    }
    
    /// <summary>
    /// Fetches one coupon by id with a body-less GET to coupons/{couponId}, using the same token
    /// and header pattern as the other calls.
    /// </summary>
    private async Task<Coupon?> GetCoupon(Guid couponId, CancellationToken token = default) {
        try {
            var authToken = await Auth(token);
            var response = await _httpClient.ExecuteAsync<Coupon>(r => {
                                                                      r.ContentType = ContentType.NoBody;
                                                                      r.Method = HttpMethod.Get;
                                                                      r.Path = StringHelper.FormatePath(_configuration.HostName, $"{CouponPath}/{couponId}", "https");
                                                                      r.Headers = new Dictionary<string, object> {
                                                                                                                     {"Authorization", $"Bearer {authToken}"},
                                                                                                                     {"Request-Id", Guid.NewGuid()}
                                                                                                                 };
                                                                  }, token);

            if (!response.IsSuccess) {
                throw response.Exception;
            }

            return response.Body;
        } catch (Exception ex) {
            _logger.Error(ex, "[{method}] Get coupon failed", nameof(GetCoupons));
            throw;
        }
    }

    /// <summary>
    /// Looks up a coupon by its number through the Number query parameter rather than by id.
    /// </summary>
    public async Task<Coupon?> GetCoupon(string couponNumber, CancellationToken token = default) {
        try {
            var authToken = await Auth(token);
            var response = await _httpClient.ExecuteAsync<Coupon>(r => {
                                                                      r.ContentType = ContentType.NoBody;
                                                                      r.Method = HttpMethod.Get;
                                                                      // Uri.EscapeDataString keeps characters in the
                                                                      // number from breaking the query string; for example
                                                                      // "A&B" is sent as "A%26B".
                                                                      r.Path = StringHelper.FormatePath(_configuration.HostName, $"/api/v2/coupons?Number={Uri.EscapeDataString(couponNumber)}", "https");
                                                                      r.Headers = new Dictionary<string, object> {
                                                                                                                     {"Authorization", $"Bearer {authToken}"},
                                                                                                                     {"Request-Id", Guid.NewGuid()}
                                                                                                                 };
                                                                  }, token);

            if (!response.IsSuccess) {
                throw response.Exception;
            }

            return response.Body;
        } catch (Exception ex) {
            _logger.Error(ex, "[{method}] Get coupon failed", nameof(GetCoupons));
            throw;
        }
    }

    /// <summary>
    /// Lists active coupons that are issued or partially redeemed and not deleted. It posts a
    /// paging request and returns only the Items of the response.
    /// </summary>
    public async Task<ICollection<Coupon>?> GetCoupons(CancellationToken token = default) {
        try {
            // Only page 1 is requested, so the large PerPage of 100000 is what lets one call
            // return the whole list; coupons beyond that count are not fetched.
            var request = new PaginationRequest<CouponFilters> {
                                                                   Page = 1, PerPage = 100000, Filter =
                                                                       new CouponFilters {
                                                                                             IsActive = true,
                                                                                             Status = new[] {CouponStatus.Issued, CouponStatus.PartiallyRedeemed},
                                                                                             ShowDeleted = false
                                                                                         }
                                                               };
            var authToken = await Auth(token);
            var response = await _httpClient.ExecuteAsync<PaginationResponse<Coupon>>(r => {
                                                                                          r.Body = request;
                                                                                          r.ContentType = ContentType.Json;
                                                                                          r.Method = HttpMethod.Post;
                                                                                          r.Path = StringHelper.FormatePath(_configuration.HostName, GetCouponPath, "https");
                                                                                          r.Headers = new Dictionary<string, object> {
                                                                                                                                         {"Authorization", $"Bearer {authToken}"},
                                                                                                                                         {"Request-Id", Guid.NewGuid()}
                                                                                                                                     };
                                                                                      }, token);

            if (!response.IsSuccess) {
                throw response.Exception;
            }

            // Paging metadata in the response is not read; only the items of page 1 are returned.
            return response.Body.Items;
        } catch (Exception ex) {
            _logger.Error(ex, "[{method}] Get coupons failed", nameof(GetCoupons));
            throw;
        }
    }

    /// <summary>
    /// Lists active, non-deleted marketing campaigns with the same POST-and-page pattern as
    /// GetCoupons.
    /// </summary>
    public async Task<ICollection<MarketingCampaign>?> GetMarketingCampaigns(CancellationToken token = default) {
        try {
            // Only page 1 with 100 entries is requested, so at most 100 campaigns are returned.
            var request = new PaginationRequest<MarketingCampingFilters> {
                                                                             Page = 1,
                                                                             PerPage = 100,
                                                                             Filter = new MarketingCampingFilters {
                                                                                                                      IsActive = true,
                                                                                                                      ShowDeleted = false
                                                                                                                  }
                                                                         };
            var authToken = await Auth(token);
            var response = await _httpClient.ExecuteAsync<PaginationResponse<MarketingCampaign>>(r => {
                                                                                                     r.Body = request;
                                                                                                     r.ContentType = ContentType.Json;
                                                                                                     r.Method = HttpMethod.Post;
                                                                                                     r.Path = StringHelper.FormatePath(_configuration.HostName, GetMarketingCampaignsPath, "https");
                                                                                                     r.Headers = new Dictionary<string, object> {
                                                                                                                                                    {"Authorization", $"Bearer {authToken}"},
                                                                                                                                                    {"Request-Id", Guid.NewGuid()}
                                                                                                                                                };
                                                                                                 }, token);

            if (!response.IsSuccess) {
                throw response.Exception;
            }

            return response.Body.Items;
        } catch (Exception ex) {
            _logger.Error(ex, "[{method}] Get marketing campaigns failed", nameof(GetMarketingCampaigns));
            throw;
        }
    }

    /// <summary>
    /// Ends the configuration subscription so later configuration changes no longer rebuild the
    /// client; the HTTP client itself is not disposed here.
    /// </summary>
    public void Dispose() {
        _disposables?.Dispose();
    }
}
