/*
 * Keeps local coupon and marketing campaign data in step with a remote coupon service and a
 * RabbitMQ topic exchange, and mirrors cache changes into storage. Three DynamicData source caches
 * hold coupons, campaigns and coupons in use; the coupon and campaign pipelines upsert or delete
 * storage rows for each change that passes them. Start loads storage into the caches, starts a
 * ten-second resend timer for failed service calls, connects to the message bus and then pulls
 * full lists from the service with endless retries. Sale operations (create, use, refund) call the
 * service synchronously and, on failure, record a queue item that the timer resends later. A
 * configuration change closes the bus connection and runs Start again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Clients.General.HttpClient.Extensions;

using DynamicData;
using DynamicData.Binding;

using LiteDB;

using Newtonsoft.Json;

using Plugin.App.Enums;
using Plugin.App.Exceptions;
using Plugin.App.Extensions;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Client;
using Plugin.App.Models.Sync;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Services;

using Polly;

using RabbitMQ.Client;
using RabbitMQ.Client.Events;

using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

using Serilog;

using IConnection = RabbitMQ.Client.IConnection;

namespace Plugin.App.Services
{
    /// <summary>
    /// Owns the bus connection, channel and consumer as mutable fields that
    /// ChangeConfigurationPlugin and Dispose tear down, while the caches and their subscriptions
    /// live as long as the instance.
    /// </summary>
    public class SyncService: ISyncService, IDisposable
    {
        private readonly ILogger _logger;
        private readonly CompositeDisposable _disposables = new ();
        /// <summary>
        /// Passed to every service fetch and cancelled in Dispose, which is how the endless retry
        /// loop in UpdateCouponsFromService is stopped.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new ();
        private readonly IClientCouponService _couponService;
        private readonly IStorageService _db;

        /// <summary>
        /// Replaced on each configuration change; terminal, sale point and bus settings are read
        /// from it at call time, so requests built after a change carry the new terminal ID.
        /// </summary>
        private PluginConfiguration _pluginConfiguration;

        /// <summary>
        /// Bus objects are created by ConnectToMq and stay null until it gets that far, which is
        /// why ChangeConfigurationPlugin and Dispose null-check them before unhooking or closing.
        /// </summary>
        private IConnection _rabbitMqConnection;
        private RabbitMQ.Client.IModel _channel;
        private IConnectionFactory _connectionFactory;
        private EventingBasicConsumer _consumer;

        /// <summary>
        /// Durable topic exchange declared in ConnectToMq; the consumer queue is bound to it once
        /// per routing key.
        /// </summary>
        private readonly string _exchangeName = "marketing.events";

        private readonly string _exchangeType = "topic";
        /// <summary>
        /// Routing key formats filled with SalePointId and TerminalGroupId by string.Format, the ID
        /// replacing {0}.
        /// </summary>
        private readonly string _salePointRoutingKey = "route.id.{0}";
        private readonly string _terminalGroupRoutingKey = "route.id.{0}";

        /// <summary>
        /// Keyed by coupon Id, so adding a coupon with an existing Id replaces it; the constructor
        /// pipeline exposes and persists only coupons whose status isn't Unknown, though those stay
        /// in this cache.
        /// </summary>
        private readonly ISourceCache<Coupon, Guid> _couponsSourceCache =
            new SourceCache<Coupon, Guid>(x => x.Id);
        public ReadOnlyObservableCollection<Coupon> Coupons => _coupons;
        private readonly ReadOnlyObservableCollection<Coupon> _coupons;

        /// <summary>
        /// Keyed by campaign Id; the bound view is sorted by CreateAt.
        /// </summary>
        private readonly ISourceCache<MarketingCampaign, Guid> _marketingCampaignSourceCache =
            new SourceCache<MarketingCampaign, Guid>(x => x.Id);
        public ReadOnlyObservableCollection<MarketingCampaign> MarketingCampaigns => _marketingCampaigns;
        private readonly ReadOnlyObservableCollection<MarketingCampaign> _marketingCampaigns;

        /// <summary>
        /// Coupons currently applied to an order; changes here are only logged, never written to
        /// storage.
        /// </summary>
        private readonly ISourceCache<Coupon, Guid> _usingCouponsSourceCache =
            new SourceCache<Coupon, Guid>(x => x.Id);
        public ReadOnlyObservableCollection<Coupon> UsingCoupons => _usingCoupons;
        private readonly ReadOnlyObservableCollection<Coupon> _usingCoupons;

        /// <summary>
        /// In-memory FIFO of pending resends; each item comes from _db.Enqueue or _db.Queue, and
        /// Restart adds stored items missing here so pending work survives a restart.
        /// </summary>
        private ConcurrentQueue<QueueItem> _errorQueue = new ();
        /// <summary>
        /// Holds the resend timer; assigning a new subscription disposes the previous one, so
        /// repeated Restart calls keep a single timer.
        /// </summary>
        private readonly SerialDisposable _errorQueueSubscription = new ();

        public SyncService(
            ILogger logger,
            RemoteConfigurationService<PluginConfiguration> configurationService,
            IClientCouponService couponService,
            IStorageService db,
            IOperationService operationService)
        {
            _logger = logger;
            _pluginConfiguration = configurationService.Get();
            _couponService = couponService;

            _db = db;

            // Throttle delivers a configuration only after one second without further changes, so
            // a burst of edits causes one reconnect with the last value.
            configurationService
                .Changed
                .Throttle(1.Seconds())
                .Subscribe(ChangeConfigurationPlugin)
                .DisposeWith(_disposables);

            // Bind assigns the readonly collection field, which is why this wiring has to sit in
            // the constructor; the subscribed handler then mirrors each change into storage.
            _couponsSourceCache
                .Connect()
                .Filter(x => x.Status != CouponStatus.Unknown)
                .Bind(out _coupons)
                .DisposeMany()
                .Subscribe(CouponCollectionHandle)
                .DisposeWith(_disposables);

            _marketingCampaignSourceCache
                .Connect()
                .SortBy(x => x.CreateAt)
                .Bind(out _marketingCampaigns)
                .DisposeMany()
                .Subscribe(MarketingCampaignCollectionHandle)
                .DisposeWith(_disposables);

            _usingCouponsSourceCache
                .Connect()
                .Bind(out _usingCoupons)
                .DisposeMany()
                .Subscribe(UsingCouponsHandle)
                .DisposeWith(_disposables);

            // Observable.Timer with a single due time fires once, ten minutes after construction,
            // and runs one full refresh; it does not repeat.
            Observable
                .Timer(10.Minutes())
                .Subscribe(_ =>
                {
                    Observable.StartAsync(async () =>
                    {
                        await UpdateCouponsFromService(_cancellationTokenSource.Token);
                    });
                })
                .DisposeWith(_disposables);
        }

        /// <summary>
        /// Logs each add, update or remove on the in-use set together with the coupon number.
        /// </summary>
        private void UsingCouponsHandle(IChangeSet<Coupon, Guid> changes)
        {
            foreach (var c in changes)
            {
                _logger.Information("[{class}.{method}.{event}]: {coupon}",
                    nameof(SyncService),
                    nameof(UsingCouponsHandle),
                    c.Reason,
                    c.Current.Number);
            }
        }

        /// <summary>
        /// Unhooks consumer and connection handlers before closing so the old channel can no longer
        /// deliver into this instance; close errors are only logged, so Start still runs with the
        /// new configuration.
        /// </summary>
        private void ChangeConfigurationPlugin(PluginConfiguration config)
        {
            _pluginConfiguration = config;

            try
            {
                if (_consumer != null)
                {
                    _consumer.Registered -= ConsumerOnRegistered;
                    _consumer.Received -= ConsumerOnReceived;
                }

                if (_rabbitMqConnection != null)
                {
                    _rabbitMqConnection.CallbackException -= CallbackException;
                }

                _channel?.Close();

                if (_rabbitMqConnection?.IsOpen == true)
                {
                    _rabbitMqConnection?.Close();
                }
            }
            catch (Exception e)
            {
                _logger.Warning(e, "[{method}] error: {message}", nameof(ChangeConfigurationPlugin), e.Message);
            }

            // Start reloads storage, replaces the resend timer and opens a new bus connection from
            // the new settings.
            Start();
        }

        /// <summary>
        /// Mirrors the filtered coupon view into storage: adds and updates upsert by Id, removals
        /// delete by key, and other reasons such as Refresh are ignored.
        /// </summary>
        private void CouponCollectionHandle(IChangeSet<Coupon, Guid> changes)
        {
            foreach (var c in changes)
            {
                switch (c.Reason)
                {
                    case ChangeReason.Add:
                    case ChangeReason.Update:
                        _db.Coupons.Upsert(c.Current);
                        break;
                    case ChangeReason.Remove:
                        _db.Coupons.Delete(c.Key);
                        break;
                }
            }
        }

        /// <summary>
        /// Same mirroring for campaigns; the Moved and Refresh reasons that sorting can produce
        /// fall through the switch untouched.
        /// </summary>
        private void MarketingCampaignCollectionHandle(IChangeSet<MarketingCampaign, Guid> changes)
        {
            foreach (var c in changes)
            {
                switch (c.Reason)
                {
                    case ChangeReason.Add:
                    case ChangeReason.Update:
                        _db.Campaigns.Upsert(c.Current);
                        break;
                    case ChangeReason.Remove:
                        _db.Campaigns.Delete(c.Key);
                        break;
                }
            }
        }

        /// <summary>
        /// Each tick sends at most one queued item, so with a ten-second period a backlog of six
        /// items takes about a minute to drain.
        /// </summary>
        private void ErrorQueueCollectionHandle(TimeSpan period)
        {
            _errorQueueSubscription.Disposable = Observable.Interval(period)
                .Subscribe(SendErrorEvent,
                    ex =>
                    {
                        _logger.WithoutSentry().Error(ex, "[{method}] Send error event stream failed", nameof(ErrorQueueCollectionHandle));
                    });
        }

        /// <summary>
        /// The stored row is deleted before the call is replayed, so a failed send has to create a
        /// fresh item, which the catch block does by type.
        /// </summary>
        private void SendErrorEvent(long l)
        {
            // An empty queue makes the tick a no-op.
            if (!_errorQueue.TryDequeue(out var @event)) return;
            try
            {
                _db.Queue.Delete(@event.Id);
                Coupon coupon = null;
                switch (@event.Type)
                {
                    case QueueType.Create:
                        coupon = _couponService
                            .SendCoupon(@event.GetPayload<CreateCouponRequest>())
                            .GetAwaiter()
                            .GetResult();
                        break;
                    case QueueType.Update:
                        coupon = _couponService
                            .UseCoupon(@event.CouponId, @event.GetPayload<IReadOnlyList<UpdateCouponRequest>>())
                            .GetAwaiter()
                            .GetResult();
                        break;
                    case QueueType.Refund:
                        coupon = _couponService
                            .RefundCoupon(@event.CouponId, @event.GetPayload<IReadOnlyList<RefundCouponRequest>>())
                            .GetAwaiter()
                            .GetResult();
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
                // A null coupon from the service leaves the cache unchanged.
                if(coupon == null) return;
                // Updating the cache also upserts storage through CouponCollectionHandle.
                _couponsSourceCache.AddOrUpdate(coupon);
            }
            catch (Exception e)
            {
                _logger.WithoutSentry().Error(e, "[{method}] Send error event {@event} failed", nameof(SendErrorEvent), @event);
                // Failed creates and refunds are requeued as new items at the back of the queue on
                // every failure, so they keep retrying; the item returned by _db.Enqueue is what
                // goes into memory, keeping both queues paired.
                switch (@event.Type)
                {
                    case QueueType.Create:
                        _errorQueue.Enqueue(_db.Enqueue(@event.GetPayload<CreateCouponRequest>(), @event.CouponId, QueueType.Create));
                        break;
                    case QueueType.Update:
                        // A failed usage update is requeued only while the coupon is cached, has
                        // status Active or Off and was created less than a day ago; a coupon
                        // created 30 hours ago is logged and dropped here.
                        var p = @event.GetPayload<IReadOnlyList<UpdateCouponRequest>>();

                        var c = _couponsSourceCache.Lookup(@event.CouponId);
                        if(c.HasValue)
                        {
                            if (c.Value.Status is CouponStatus.Active or CouponStatus.Off &&
                                DateTimeOffset.UtcNow - c.Value.CreateAt < TimeSpan.FromDays(1))
                            {
                                _errorQueue.Enqueue(_db.Enqueue(p, @event.CouponId, QueueType.Update));
                            }
                        }
                        break;
                    case QueueType.Refund:
                        _errorQueue.Enqueue(_db.Enqueue(@event.GetPayload<IReadOnlyList<RefundCouponRequest>>(), @event.CouponId, QueueType.Refund));
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// For each trigger SKU the order quantity is divided by the required quantity with integer
        /// division, a missing SKU counts as 0, and the minimum is the number of times the campaign
        /// fires. Example: triggers A:2, B:1 with order A:5, B:3 give min(2, 3) = 2; with no B in
        /// the order it gives 0. Triggers must be non-empty, since Min on an empty sequence throws,
        /// and each required count must be non-zero.
        /// </summary>
        private int CalculateTriggerExecutions(IOrder order, Dictionary<string, int> triggers)
        {
            var positions = order.GetPositionList();
            var minTriggered = triggers.Select(trigger =>
                positions.TryGetValue(trigger.Key, out var count) ? count / trigger.Value : 0).Min();
            return minTriggered;
        }

        /// <summary>
        /// Searches the exposed list first with a case-insensitive number match, so Unknown-status
        /// coupons are never found locally, then asks the service; not found and any other error
        /// both end in a logged error and null.
        /// </summary>
        public Coupon? GetCoupon(string couponNumber)
        {
            try
            {
                var c = Coupons.FirstOrDefault(x => x.Number
                                     .ToLower()
                                     .Equals(couponNumber.ToLower())) ??
                        _couponService.GetCoupon(couponNumber, _cancellationTokenSource.Token).GetAwaiter().GetResult();

                if(c == null) 
                    throw new EntityNotFoundException(couponNumber, typeof(Coupon));

                return c;
            }
            catch (Exception e)
            {
                _logger.Error(e, "[{class}.{method}] GetCoupon failed", nameof(SyncService), nameof(GetCoupon));
                return null;
            }
        }

        /// <summary>
        /// Returns null when none of the IDs matches a known campaign.
        /// </summary>
        public string CreateCoupon(IOrder order, Guid[] marketingCampaignId)
        {
            Coupon? coupon = null;
            var campaigns = _marketingCampaignSourceCache.Items
                .Where(x => marketingCampaignId.Contains(x.Id))
                .ToImmutableList();

            if (!campaigns.Any())
            {
                return null;
            }

            // The number prefix is MCPN for several campaigns and CPN for one; each AvailableCount
            // is trigger executions times AvailableUsageAmount, e.g. 2 executions with 3 uses
            // gives 6.
            var couponRequest = new CreateCouponRequest()
            {
                Number = campaigns.Count > 1 ? CouponHelper.Generate("MCPN") : CouponHelper.Generate("CPN"),
                IssuedOrderNumber = order.Number.ToString(),
                IssuedTerminalId = _pluginConfiguration.TerminalId,
                Campaigns = campaigns.Select(s => new Campaign()
                {
                    ActionId = s.Id,
                    AvailableCount = CalculateTriggerExecutions(order, s.TriggerPosition) * s.AvailableUsageAmount
                }).ToList(),
            };

            // On success the server's coupon goes into the cache and storage, and its number is
            // returned.
            try
            {
                _logger.Debug("[{method}] Generate new coupon {@coupon} for marketing campaign {@m}", nameof(CreateCoupon), couponRequest, campaigns.Select(s => s.Name).ToArray());
                coupon = _couponService
                    .SendCoupon(couponRequest)
                    .GetAwaiter()
                    .GetResult();

                _couponsSourceCache.AddOrUpdate(coupon);

                return coupon.Number;
            }
            catch (Exception e)
            {
                // On failure the request is queued for resend and the locally generated number is
                // returned so the sale continues; coupon is still null when SendCoupon threw, so
                // the queue item carries Guid.Empty.
                _logger.Error(e, e.Message);
                _errorQueue.Enqueue(_db.Enqueue(couponRequest, coupon?.Id ?? Guid.Empty, QueueType.Create));
                return couponRequest.Number;
            }
        }

        /// <summary>
        /// One usage request per selected position, tagged with the order number and the current
        /// terminal ID.
        /// </summary>
        public void UpdateCoupon(Guid couponId, string orderNumber, IReadOnlyList<Position> positions)
        {
            var updateRequests = positions
                .Select(position => new UpdateCouponRequest()
                {
                    MarketingCampaignId = position.MarketingCampaignId,
                    UsageCount = position.SelectedCount,
                    UsageOrderNumber = orderNumber,
                    UsageTerminalId = _pluginConfiguration.TerminalId
                })
                .ToImmutableList();
            try
            {
                _logger.Debug("[{method}] Send update coupon {@coupon}", nameof(CreateCoupon), updateRequests);
                var coupon = _couponService
                    .UseCoupon(couponId, updateRequests)
                    .GetAwaiter()
                    .GetResult();

                _couponsSourceCache.AddOrUpdate(coupon);
            }
            catch (Exception e)
            {
                // Попробовать фиксануть состояние купона, чтобы процесс продажи прошел максимально в штатном режиме
                // Если фиксануть не удалось или нужно дополнительно уведомить кассира, то это нужно сделать не в этом методе,
                // а в том месте, где определяем ошибку фиксации
                _logger.Error(e, e.Message);
                // The cached coupon, if present, gets each usage applied locally and is written
                // back, so cache and storage show the use before the server confirms it; the
                // request is queued whether or not the coupon was cached.
                var c = _couponsSourceCache.Lookup(couponId);
                if (c.HasValue)
                {
                    foreach (var position in positions)
                    {
                        c.Value.Usage(new UsageCoupon()
                        {
                            MarketingCampaignId = position.MarketingCampaignId,
                            UsageCount = position.SelectedCount,
                            UsageTerminalId = _pluginConfiguration.TerminalId,
                            UsageOrderNumber = orderNumber,
                        });
                    }

                    _couponsSourceCache.AddOrUpdate(c.Value);
                }

                _errorQueue.Enqueue(_db.Enqueue(updateRequests, couponId, QueueType.Update));
            }
        }

        /// <summary>
        /// Builds refund requests only for the coupon's campaigns known locally; each count sums
        /// the order quantities over the campaign's redeem SKUs, e.g. redeem SKUs X and Y with X:2
        /// and no Y in the order give 2.
        /// </summary>
        public void RefundCoupon(Coupon coupon, IOrder order)
        {
            var marketing = _marketingCampaigns
                .Where(x => coupon.Campaigns
                .Select(s => s.MarketingCampaignId)
                .Contains(x.Id))
                .ToDictionary(x => x.Id);

            var positions = order.GetPositionList();

            var refundRequest = coupon.Campaigns
                .Select(c =>
                {

                    if (!marketing.TryGetValue(c.MarketingCampaignId, out var m)) return null;
                    int count = m.RedeemPosition.Sum(sku => positions.TryGetValue(sku, out int amount) ? amount : 0);
                    return new RefundCouponRequest()
                    {
                        MarketingCampaignId = c.MarketingCampaignId,
                        UsageOrderNumber = order.Number.ToString(),
                        UsageTerminalId = _pluginConfiguration.TerminalId,
                        UsageCount = count
                    };
                })
                .Where(x => x != null)
                .ToImmutableList();
            try
            {
                _logger.Debug("[{method}] Send update coupon {@coupon}", nameof(CreateCoupon), refundRequest);
                var refundedCoupon = _couponService
                    .RefundCoupon(coupon.Id, refundRequest)
                    .GetAwaiter()
                    .GetResult();

                _couponsSourceCache.AddOrUpdate(refundedCoupon);
            }
            catch (Exception e)
            {
                // A failed refund is queued with the same request list for the resend timer.
                _logger.Error(e, e.Message);
                _errorQueue.Enqueue(_db.Enqueue(refundRequest, coupon.Id, QueueType.Refund));
            }
        }

        /// <summary>
        /// Loads stored coupons and campaigns into the caches, which upserts them again, then
        /// appends stored queue items not already in memory, oldest CreatedAt first, so repeated
        /// calls don't duplicate pending work, and finally restarts the ten-second resend timer.
        /// </summary>
        private void Restart()
        {
            var coupons = _db.Coupons.FindAll();
            _couponsSourceCache.AddOrUpdate(coupons);

            var campaigns = _db.Campaigns.FindAll();
            _marketingCampaignSourceCache.AddOrUpdate(campaigns);

            foreach (var queueItem in _db.Queue.FindAll().Where(x => _errorQueue.All(q => q.Id != x.Id)).OrderBy(x => x.CreatedAt))
            {
                _errorQueue.Enqueue(queueItem);
            }

            ErrorQueueCollectionHandle(10.Seconds());
        }

        /// <summary>
        /// Restart runs synchronously; the bus connection and service refresh run in a background
        /// task that isn't awaited, so Start returns before either finishes, and a bus failure is
        /// logged without stopping the refresh.
        /// </summary>
        public void Start()
        {
            Restart();
            try
            {
                Observable.StartAsync(async () =>
                {
                    try
                    {
                        ConnectToMq();
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e, e.Message);
                    }
                    await UpdateCouponsFromService(_cancellationTokenSource.Token);
                });

                _logger.Information("[{method}] Sync coupon started", nameof(Start));
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
        }

        /// <summary>
        /// Retries the whole refresh every 30 seconds on any exception, logging the attempt number
        /// each time.
        /// </summary>
        private async Task UpdateCouponsFromService(CancellationToken cancellationToken = default)
        {
            await Policy.Handle<Exception>()
                .WaitAndRetryForeverAsync(_ => 30.Seconds(),
                    (ex, count, t) =>
                    {
                        _logger.Warning(ex,
                            "[{r}][{method}] start plugin failed - {ex}", count,
                            nameof(Start),
                            ex.Message);
                    })
                .ExecuteAsync(async _ =>
                {
                    var data = await _couponService.GetCoupons(cancellationToken);
                    // An empty list keeps current data; a non-empty one replaces it: Clear emits
                    // removals that delete rows, DeleteAll removes any rows still left, then the
                    // new items are added and upserted.
                    if (data.Any())
                    {
                        _couponsSourceCache.Clear();
                        _db.Coupons.DeleteAll();
                        _couponsSourceCache.AddOrUpdate(data);
                    }

                    // Campaigns are fetched after coupons in the same attempt, so a failed
                    // campaign fetch makes the next attempt replace the coupons again too.
                    var market = await _couponService.GetMarketingCampaigns(cancellationToken);
                    if (market.Any())
                    {
                        _marketingCampaignSourceCache.Clear();
                        _db.Campaigns.DeleteAll();
                        _marketingCampaignSourceCache.AddOrUpdate(market);
                    }
                }, cancellationToken);
        }

        /// <summary>
        /// Keyed by Id, so applying the same coupon twice replaces the entry rather than adding a
        /// second one.
        /// </summary>
        public void UsingCoupon(Coupon coupon, IOrder order)
        {
            _usingCouponsSourceCache.AddOrUpdate(coupon);
        }

        /// <summary>
        /// Removes the entry with this coupon's Id; an absent coupon changes nothing.
        /// </summary>
        public void UnUsingCoupon(Coupon coupon, IOrder order)
        {
            _usingCouponsSourceCache.Remove(coupon);
        }

        /// <summary>
        /// Builds the factory from the current configuration; ClientProperties identify sale point,
        /// terminal group and terminal to the broker, and automatic recovery retries every ten
        /// seconds after a network failure. Channel, queue and consumer are set up only when the
        /// new connection reports open.
        /// </summary>
        private void ConnectToMq()
        {
            _connectionFactory = new ConnectionFactory()
            {
                HostName = _pluginConfiguration.MessageBusAddress,
                UserName = _pluginConfiguration.MessageBusLogin,
                Password = _pluginConfiguration.MessageBusPassword,
                Port = _pluginConfiguration.MessageBusPort,
                VirtualHost = "/",
                ClientProperties =
                {
                    { "SalePointId", _pluginConfiguration.SalePointId.ToString() },
                    { "TerminalGroupId", _pluginConfiguration.TerminalGroupId.ToString() },
                    { "TerminalId", _pluginConfiguration.TerminalId.ToString() },
                },
                NetworkRecoveryInterval = 10.Seconds(),
                AutomaticRecoveryEnabled = true,
                ClientProvidedName = $"plugin-{_pluginConfiguration.TerminalId}"
            };

            _rabbitMqConnection = _connectionFactory.CreateConnection();
            _rabbitMqConnection.CallbackException += CallbackException;

            if (_rabbitMqConnection.IsOpen)
            {
                _logger.Information("[{method}] RabbitMQ {server} connection opened",
                    nameof(ConnectToMq), _pluginConfiguration.MessageBusAddress);

                _channel = _rabbitMqConnection.CreateModel();

                _channel.ExchangeDeclare(_exchangeName, _exchangeType, true);

                // declare a server-named queue
                var queue = _channel.QueueDeclare(queue: "", false, true, true);

                // The queue declared above is non-durable, exclusive and auto-deleted, so each
                // connection gets its own and the broker drops it with the connection; binding it
                // with both keys delivers messages addressed to either the sale point or the
                // terminal group.
                _channel.QueueBind(queue: queue.QueueName,
                    exchange: _exchangeName,
                    routingKey: string.Format(_salePointRoutingKey, _pluginConfiguration.SalePointId));

                _channel.QueueBind(queue: queue.QueueName,
                    exchange: _exchangeName,
                    routingKey: string.Format(_terminalGroupRoutingKey, _pluginConfiguration.TerminalGroupId));


                _consumer = new EventingBasicConsumer(_channel);
                _consumer.Registered += ConsumerOnRegistered;
                _consumer.Received += ConsumerOnReceived;

                // autoAck is true, so each message is acknowledged on delivery and one that fails
                // in ConsumerOnReceived is logged, not redelivered.
                _channel.BasicConsume(queue: queue.QueueName, true, _consumer);
            }
        }

        /// <summary>
        /// Logs bus callback errors with their serialized detail; no reconnect is attempted here.
        /// </summary>
        private void CallbackException(object sender, CallbackExceptionEventArgs @event)
        {
            _logger.WithoutSentry().Error(@event.Exception, "[{method}] Connection failed: {details}", nameof(ConnectToMq), JsonConvert.SerializeObject(@event.Detail));
        }

        private void ConsumerOnRegistered(object sender, ConsumerEventArgs e)
        {
            _logger.Warning("[{method}] {@e}", nameof(ConsumerOnRegistered), e.ConsumerTags);
        }

        /// <summary>
        /// Decodes the body as UTF-8 and dispatches on BasicProperties.Type: campaign and coupon
        /// sync commands update their caches, other types are only logged; any exception, including
        /// bad JSON, is logged and the message dropped.
        /// </summary>
        private void ConsumerOnReceived(object sender, BasicDeliverEventArgs @event)
        {
            try
            {
                _logger.Information("[{class}.{method}] [{type}] {exchange}:{routingKey}",
                    nameof(SyncService),
                    nameof(ConsumerOnReceived),
                    @event.BasicProperties.Type,
                    @event.Exchange,
                    @event.RoutingKey);
                var message = Encoding.UTF8.GetString(@event.Body.ToArray());

                if (@event.BasicProperties.Type == "SyncExternalCommandMarketingCampaignResponse")
                {
                    MarketingCampaignHandler(JsonConvert.DeserializeObject<SyncExternalCommand<MarketingCampaign>>(message));
                }

                if (@event.BasicProperties.Type == "SyncExternalCommandCouponV2")
                {
                    CouponHandler(message.ConvertTo<SyncExternalCommand<Coupon>>());
                }


                _logger.Information("[DEBUG] [{class}.{method}] {msg}",
                    nameof(SyncService),
                    nameof(ConsumerOnReceived),
                    message);
            }
            catch (Exception e)
            {
                _logger.Error(e,"[{class}.{method}] {@ex}",
                    nameof(SyncService),
                    nameof(ConsumerOnReceived),
                    e);
            }
        }

        /// <summary>
        /// Create and Update upsert by Id, Delete removes by the entity's Id, other events are
        /// ignored; storage follows through the cache handler.
        /// </summary>
        private void CouponHandler(SyncExternalCommand<Coupon> @event)
        {
            // Обработка события изменения купонов
            switch (@event.Event)
            {
                case SyncEvent.Create:
                case SyncEvent.Update:
                    _couponsSourceCache.AddOrUpdate(@event.Entity);
                    break;
                case SyncEvent.Delete:
                    _couponsSourceCache.Remove(@event.Entity.Id);
                    break;
            }
        }

        /// <summary>
        /// Same rules for campaigns, with storage updated by MarketingCampaignCollectionHandle.
        /// </summary>
        private void MarketingCampaignHandler(SyncExternalCommand<MarketingCampaign> @event)
        {
            // Обработка события изменения маркетинговой кампании
            if (@event.Event == SyncEvent.Create || @event.Event == SyncEvent.Update)
            {
                _marketingCampaignSourceCache.AddOrUpdate(@event.Entity);
            }

            if (@event.Event == SyncEvent.Delete)
            {
                _marketingCampaignSourceCache.Remove(@event.Entity.Id);
            }
        }

        /// <summary>
        /// Cancels the token first so retries and fetches stop, then ends the resend timer,
        /// detaches consumer handlers, closes channel and connection, and finally disposes the
        /// cache subscriptions.
        /// </summary>
        public void Dispose()
        {
            _cancellationTokenSource.Cancel();
            _errorQueueSubscription.Dispose();

            if (_consumer != null)
            {
                _consumer.Registered -= ConsumerOnRegistered;
                _consumer.Received -= ConsumerOnReceived;
            }

            _channel?.Close();
            _rabbitMqConnection?.Close();

            _disposables.Dispose();
        }
    }
}
