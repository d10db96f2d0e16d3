/*
 * Opens the plugin's dialogs through IDialogService and turns their callbacks into return values
 * and exceptions. Each method declares local variables, hands the view model lambdas that write to
 * them as Autofac named parameters, and reads them once ShowDialog returns. An error reported by a
 * dialog is rethrown to the caller.
 */
using Autofac;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Sync;
using Plugin.App.Wpf.ViewModels;
using Plugin.Sdk.Wpf.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Serilog;
using System;
using System.Collections.Generic;

namespace Plugin.App.Services;

public class ViewService : IViewService
{
    private readonly ILogger _logger;
    private readonly IDialogService _dialogService;

    public ViewService(ILogger logger, IDialogService dialogService)
    {
        _logger = logger;
        _dialogService = dialogService;
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// Runs two dialogs in turn. The request dialog gets only onError, and if it reports an error
    /// the scan dialog never opens. Returns null when the scan dialog never calls scanValue.
    /// </summary>
    public string ShowScanWindow()
    {
        Exception? exception = null;
        Action<Exception> onError = ex => exception = ex;
        string? returnScanValue = null;
        Action<string> setScanValue = message => returnScanValue = message;

        // NamedParameter matches by name, so these strings must equal the view model's constructor
        // parameter names.
        var requestParameters = new NamedParameter[]
        {
            new("onError", onError),
        };
        _dialogService.ShowDialog<ScanRequestHandlingViewModel>(requestParameters);

        if (exception is not null)
        {
            throw exception;
        }

        NamedParameter[] viewParameters =
        {
            new("onError", onError),
            new("scanValue", setScanValue)
        };
        _dialogService.ShowDialog<ScanHandlingViewModel>(viewParameters);

        if (exception is not null)
        {
            throw exception;
        }

        return returnScanValue;
    }

    public AddPositionResult ShowAddPositionWindow(IOperationService operationService, IOrder order, ICredentials credentials,
        ICollection<CouponDetail> details, Plugin.App.Models.Client.Coupon coupon)
    {
        Exception? exception = null;
        // Starts as an empty result, so a dialog that never calls Result yields an object with
        // null lists and zero usage rather than null.
        AddPositionResult result = new();
        Action<AddPositionResult> setResult = (r) => { result = r; };
        Action<Exception> setException = (ex) => { exception = ex; };

        AddedProductAggregate aggregate = new()
        {
            CouponDetailList = details,
            Result = setResult,
            OnError = setException,
            Order = order,
            Coupon = coupon
        };
        NamedParameter[] viewParameters =
        {
            new("operationService", operationService),
            new("credentials", credentials),
            new("aggregate", aggregate)
        };
        _dialogService.ShowDialog<AddedProductToOrderViewModel>(viewParameters);

        if (exception is not null)
        {
            throw exception;
        }

        return result;
    }

    public void ShowConfigurationWindow()
    {
        _dialogService.ShowDialog<ConfigurationPluginViewModel>();
    }

    public void ShowErrorWindow(string message)
    {
        // The title is uppercased at runtime to COUPON ERROR.
        _dialogService.ShowNotification("Coupon Error".ToUpper(), message, "OK");
    }

    public void ShowNotificationWindow(string message)
    {
        // Same notification form, titled ITEM ADDED.
        _dialogService.ShowNotification("item Added".ToUpper(), message, "OK");

    }
}
