/*
 * Windows the code opens: a scan prompt that returns text, an add-positions dialog for a coupon's
 * details that returns an AddPositionResult, configuration, and an error message.
 */
using System.Collections.Generic;
using Plugin.App.Models;
using Plugin.App.Models.Client;
using Plugin.App.Models.Sync;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;

namespace Plugin.App.Interfaces;

public interface IViewService
{
    string ShowScanWindow();
    AddPositionResult ShowAddPositionWindow(IOperationService operationService, IOrder order, ICredentials credentials,
        ICollection<CouponDetail> details, Coupon coupon);
    void ShowConfigurationWindow();
    void ShowErrorWindow(string message);
}
