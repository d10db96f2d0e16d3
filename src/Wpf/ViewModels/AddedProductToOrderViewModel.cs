/*
 * Lets the user pick how many units of each coupon position to add to an existing order, then
 * writes those items into the order through a front-end edit session. The constructor takes the
 * order, coupon list and callbacks from the aggregate, prepares each coupon's positions and wires
 * the commands. The add, subtract and select handlers change position counts on the view's
 * dispatcher and call UpdateCanSelect on the parent coupon after each change. Apply or Cancel
 * report the outcome through the result or error callback and then close the view through the host
 * router.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Threading;
using DynamicData;
using DynamicData.Binding;
using Plugin.App.Exceptions;
using Plugin.App.Extensions;
using Plugin.App.Models;
using Plugin.App.Models.Sync;
using Plugin.Sdk.Wpf.ViewModels;
using Resto.Front.Api;
using Resto.Front.Api.Editors;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Serilog;

namespace Plugin.App.Wpf.ViewModels
{
    public class AddedProductToOrderViewModel : ReactiveObject, IRoutableViewModel, IDisposable
    {
        private readonly ILogger _logger;
        private readonly IOperationService _operationService;
        /// <summary>
        /// Receives the summary of added positions after the order changes are submitted without
        /// error.
        /// </summary>
        private readonly Action<AddPositionResult> _result;
        /// <summary>
        /// Receives any failure from Apply, and a CancelOperationException when the user cancels.
        /// </summary>
        private readonly Action<Exception> _onError;
        private readonly Resto.Front.Api.Data.Security.ICredentials _credentials;
        private Resto.Front.Api.Data.Orders.IOrder _order;
        private readonly CompositeDisposable _disposables = new CompositeDisposable();
        private IObservable<bool> ApplyCommandCanExecute;
        private IObservable<bool> AddCommandCanExecute;
        private IObservable<bool> SelectPositionCanExecute;

        [Reactive] public ObservableCollection<CouponDetail> CouponDetails { get; set; }

        public ReactiveCommand<PositionEntity, Unit> SelectPositionCommand { get; set; }
        public ReactiveCommand<PositionEntity, Unit> SubtractCountCommand { get; set; }
        public ReactiveCommand<PositionEntity, Unit> AddCountCommand { get; set; }
        public ReactiveCommand<Unit, Unit> ApplyCommand { get; set; }
        public ReactiveCommand<Unit, Unit> CancelCommand { get; set; }
        public IScreen HostScreen { get; }
        public string UrlPathSegment { get; } = "AddedProductToOrderViewModel";

        /// <summary>
        /// Both are null when the host screen is not an AppRouterScreen, and then every
        /// dispatcher-guarded block in this class is skipped.
        /// </summary>
        private Dispatcher Dispatcher => (HostScreen as AppRouterScreen)?.View.Dispatcher;
        private Sdk.Wpf.Views.AppRouter View => (HostScreen as AppRouterScreen)?.View;

        public AddedProductToOrderViewModel(
            IScreen screen,
            ILogger logger,
            IOperationService operationService,
            Resto.Front.Api.Data.Security.ICredentials credentials,
            AddedProductAggregate aggregate)
        {
            HostScreen = screen;
            _logger = logger;
            _operationService = operationService;
            _order = aggregate.Order;
            _result = aggregate.Result;
            _credentials = credentials;
            _onError = aggregate.OnError;
            // Keeps only coupons that have positions, and resets each position so no count carries
            // over from earlier use of the same objects.
            CouponDetails = new ObservableCollection<CouponDetail>(aggregate.CouponDetailList
                .Where(x => x.PositionList.Any())
                .Select(s =>
                {
                    foreach (var item in s.PositionList)
                    {
                        // Handlers reach the coupon through this back-reference, so it must be set
                        // before any command runs.
                        item.ParentCoupon = s;
                        item.IsSelected = false;
                        item.SelectedCount = 0;
                    }

                    // The limit shown is AvailableCount minus UsingCount, so 5 available with 2 in
                    // use reads "No more than 3 items".
                    s.Description = $"Promotion: {s.MarketingCampaignName}.\r\n" + string.Format(
                        "No more than {0} items can be added to the order.",
                        s.AvailableCount - s.UsingCount);
                    s.UpdateCanSelect();
                    return s;
                }));

            // Flattens all coupons' positions and re-checks them whenever any SelectedCount
            // changes, so Apply is enabled only while at least one position has a count above
            // zero.
            ApplyCommandCanExecute =
                CouponDetails.ToObservableChangeSet().TransformMany(x => x.PositionList).AutoRefreshOnObservable(
                    x => x.WhenAnyValue(item => item.SelectedCount)).ToCollection().Select(x => x.Any(item => item.SelectedCount>0));

            ApplyCommand =
                ReactiveCommand.CreateFromObservable(Apply, ApplyCommandCanExecute, RxApp.MainThreadScheduler)
                    .DisposeWith(_disposables);

            SelectPositionCommand = ReactiveCommand
                .CreateFromObservable<PositionEntity, Unit>(SelectedPositionHandle, SelectPositionCanExecute, RxApp.MainThreadScheduler).DisposeWith(_disposables);

            SubtractCountCommand = ReactiveCommand
                .CreateFromObservable<PositionEntity, Unit>(SubtractCountHandle).DisposeWith(_disposables);

            AddCountCommand = ReactiveCommand.CreateFromObservable<PositionEntity, Unit>(AddCountHandle)
                .DisposeWith(_disposables);

            CancelCommand = ReactiveCommand.CreateFromObservable(CloseObservable).DisposeWith(_disposables);

            SelectPositionCommand.ThrownExceptions.Subscribe(CommandThrownExceptionsHandler).DisposeWith(_disposables);
            ApplyCommand.ThrownExceptions.Subscribe(CommandThrownExceptionsHandler).DisposeWith(_disposables);
            CancelCommand.ThrownExceptions.Subscribe(CommandThrownExceptionsHandler).DisposeWith(_disposables);
        }

        /// <summary>
        /// Logs failures that a command throws instead of letting them escape the command.
        /// </summary>
        private void CommandThrownExceptionsHandler(Exception ex)
        {
            _logger?.Error(ex, "[{view}] failed execute command", nameof(ScanHandlingViewModel));
        }

        /// <summary>
        /// Runs the whole order edit in one session and reports either the result or the exception,
        /// closing the view in both cases.
        /// </summary>
        private IObservable<Unit> Apply() => Observable.StartAsync(async () =>
        {
            var addPositionResult = new AddPositionResult
            {
                ProductName = new List<string>(),
                Entities = new List<Position>()
            };

            // A deferred query, evaluated again by each loop and by the Sum below, so it always
            // reflects the current counts.
            var positions = CouponDetails.SelectMany(x =>
                    x.PositionList)
                .Where(x => x.SelectedCount > 0);

            var now = DateTime.Now;
            // Sets the pricing time to 23:59:30 of the current day, whatever the current time of
            // day.
            var workTime = new DateTime(now.Year, now.Month, now.Day, 23, 59, 30);
            var session = _operationService.CreateEditSession();
            session.ChangeOrderPricingTime(workTime, _order);
            try
            {
                // Existing order items with a selected position's id are deleted first, so the
                // item added below replaces them instead of sitting beside them.
                foreach (var position in positions)
                {
                    var orderItem = _order.Find(position.Id);
                    if (orderItem != null)
                    {
                        session.DeleteOrderItem(_order, orderItem);
                    }
                }

                foreach (var position in positions.Where(x => x.SelectedCount > 0))
                {
                    // Positions whose product cannot be found are skipped and are left out of the
                    // names and entities, but their counts still go into UsageAmount.
                    var product = _operationService.GetProductById(position.Id);
                    if (product != null)
                    {
                        // Adds the selected count as one item for the order's first guest, if any,
                        // using the product's default scale size.
                        var newOrderProductItem = session.AddOrderProductItem(position.SelectedCount, product, _order, _order.Guests?.FirstOrDefault(), product?.Scale?.DefaultSize);
                        session.ChangeOrderItemComment("refill", _order, newOrderProductItem);
                        addPositionResult.ProductName.Add(product.Name);

                        addPositionResult.Entities.Add(new Position
                        {
                            MarketingCampaignId = position.ParentCoupon.MarketingCampaignId,
                            SelectedCount = position.SelectedCount,
                            Name = position.Name,
                            Sku = position.Sku
                        });
                    }
                }

                addPositionResult.UsageAmount = positions.Sum(x => x.SelectedCount);

                // Submitting happens only after both loops finish, so an exception in either loop
                // means none of the session's changes are submitted.
                if (session.HasChanges)
                {
                    _operationService.SubmitChanges(session, _credentials);
                }

                // Called only when every step above succeeded; any failure goes to the error
                // callback instead.
                _result.Invoke(addPositionResult);
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "[{view}] failed add positions to order {num}", nameof(Apply),_order.Number);
                _onError.Invoke(exception);
            }

            Close();
        });

        private void Close()
        {
            try
            {
                // The view must be closed on its own dispatcher thread; a failure to close is
                // logged and not rethrown.
                Dispatcher?.Invoke(() => View.Close(this));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
        }

        private IObservable<Unit> CloseObservable() => Observable.StartAsync(async () =>
        {
            // Cancellation is reported through the error callback as a CancelOperationException
            // before the view closes.
            _onError.Invoke(new CancelOperationException("User select cancelled operation"));
            Close();
        }, RxApp.MainThreadScheduler);

        private IObservable<Unit> AddCountHandle(PositionEntity positionEntity) => Observable.StartAsync(async () =>
        {
            Dispatcher?.Invoke(() =>
            {
                var couponDetail = positionEntity.ParentCoupon;
                // Nothing changes when the coupon reports it cannot take more units, so the count
                // stays within the coupon's limit.
                if (!couponDetail.CanAdd) return;
                positionEntity.SelectedCount++;
                positionEntity.IsSelected = true;
                couponDetail.UpdateCanSelect();
            });
        }, RxApp.MainThreadScheduler);

        private IObservable<Unit> SubtractCountHandle(PositionEntity positionEntity) => Observable.StartAsync(async () =>
        {
            Dispatcher?.Invoke(() =>
            {
                // A count never goes below zero, and reaching zero also clears the selection flag.
                if (positionEntity.SelectedCount == 0) return;
                positionEntity.SelectedCount--;
                if (positionEntity.SelectedCount == 0)
                {
                    positionEntity.IsSelected = false;
                }

                // Refreshes the coupon's selectability after the count drops.
                positionEntity.ParentCoupon.UpdateCanSelect();
            });
        }, RxApp.MainThreadScheduler);

        /// <summary>
        /// Toggles a position: selecting gives it every unit still free on its coupon, and
        /// deselecting sets its count back to zero.
        /// </summary>
        private IObservable<Unit> SelectedPositionHandle(PositionEntity positionEntity) =>
            Observable.StartAsync(async () =>
            {
                Dispatcher?.Invoke(() =>
                {
                    var parentCoupon = positionEntity.ParentCoupon;
                    if (!positionEntity.IsSelected)
                    {
                        // With a RemainingCount of 4 and a coupon SelectedCount of 1, the position
                        // gets 3; at 0 or below it stays unselected.
                        var selectCount = parentCoupon.RemainingCount - parentCoupon.SelectedCount;
                        if(selectCount <= 0)
                            return;
                        positionEntity.IsSelected = true;
                        positionEntity.SelectedCount = selectCount;
                    }
                    else
                    {
                        positionEntity.IsSelected = false;
                        positionEntity.SelectedCount = 0;
                    }

                    parentCoupon.UpdateCanSelect();
                    _logger.Information("[{method}] {@e}", nameof(SelectedPositionHandle), positionEntity);
                });
            }, RxApp.MainThreadScheduler);

        /// <summary>
        /// Empties the collection on the dispatcher, because the view is bound to it, and then
        /// disposes the commands and their exception subscriptions.
        /// </summary>
        public void Dispose()
        {
            Dispatcher?.Invoke(() =>
            {
                CouponDetails.Clear();
            });
            _disposables?.Dispose();
        }
    }
}
