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

    public string ShowScanWindow()
    {
        Exception? exceptionHandler = null;
        Action<Exception> onError = ex => exceptionHandler = ex;
        string? returnScanValue = null;
        Action<string> setScanValue1 = message => returnScanValue = message;

        var re = new NamedParameter[]
        {
            new("onError", onError),
        };
        _dialogService.ShowDialog<ScanRequestHandlingViewModel>(re);

        if (exceptionHandler is not null)
        {
            throw exceptionHandler;
        }

        NamedParameter[] viewParameters =
        {
            new("onError", onError),
            new("scanValue", setScanValue1)
        };
        _dialogService.ShowDialog<ScanHandlingViewModel>(viewParameters);

        if (exceptionHandler is not null)
        {
            throw exceptionHandler;
        }

        return returnScanValue;
    }

    public AddPositionResult ShowAddPositionWindow(IOperationService operationService, IOrder order, ICredentials credentials,
        ICollection<CouponDetail> details, Plugin.App.Models.Client.Coupon coupon)
    {
        Exception? exceptionHandler = null;
        AddPositionResult entities = new();
        Action<AddPositionResult> setEntities = (r) => { entities = r; };
        Action<Exception> setException = (ex) => { exceptionHandler = ex; };

        AddedProductAggregate aggregate = new()
        {
            CouponDetailList = details,
            Result = setEntities,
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

        if (exceptionHandler is not null)
        {
            throw exceptionHandler;
        }

        return entities;
    }

    public void ShowConfigurationWindow()
    {
        _dialogService.ShowDialog<ConfigurationPluginViewModel>();
    }

    public void ShowErrorWindow(string message)
    {
        _dialogService.ShowNotification("Coupon Error".ToUpper(), message, "OK");
    }

    public void ShowNotificationWindow(string message)
    {
        _dialogService.ShowNotification("item Added".ToUpper(), message, "OK");

    }
}
