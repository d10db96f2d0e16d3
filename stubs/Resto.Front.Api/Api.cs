// Stand-in for the point-of-sale host's plug-in API: the services a host hands to a plug-in,
// with only the members that the plug-in and the SDK stand-in call.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Editors;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>
    /// The host sets these before it creates the plug-in's entry point.
    /// </summary>
    public static class HostContext
    {
        public static IOperationService OperationService { get; set; }
        public static INotificationService NotificationService { get; set; }
        public static IPluginIntegrationService IntegrationService { get; set; }
    }

    public interface IOperationService
    {
        ICredentials Authenticate(string pin);
        IRestaurant GetHostRestaurant();
        ITerminal GetHostTerminal();
        IReadOnlyList<IProduct> GetProducts();
        IProduct GetProductById(Guid productId);
        IOrder TryGetOrderById(Guid orderId);
        IEditSession CreateEditSession();
        void SubmitChanges(IEditSession editSession, ICredentials credentials);
        IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder, IOperationService, IViewManager)> callback);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager, IReceiptPrinter)> callback);
        IDisposable AddChequeTaskProcessor(IChequeTaskProcessor processor);
    }

    public interface INotificationService
    {
        /// <summary>Every barcode the scanner reads.</summary>
        IObservable<string> BarcodeScanned { get; }
        /// <summary>A barcode read on the order screen; a handler returns true when it took it.</summary>
        IHandledEvent<(string, IOrder, IOperationService, IViewManager)> OrderEditBarcodeScanned { get; }
        IObservable<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> NavigatingToPaymentScreen { get; }
    }

    public interface IHandledEvent<T>
    {
        IDisposable Subscribe(Func<T, bool> handler);
    }

    public interface IPluginIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) => ModuleId = moduleId;
        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Editors
{
    /// <summary>
    /// Changes recorded here reach the orders only when the host submits the session.
    /// </summary>
    public interface IEditSession
    {
        bool HasChanges { get; }
        IOrderProductItem AddOrderProductItem(decimal amount, IProduct product, IOrder order, IOrderGuest guest, IProductSize size);
        void ChangeOrderItemComment(string comment, IOrder order, IOrderProductItem item);
        void DeleteOrderItem(IOrder order, IOrderProductItem item);
        void ChangeOrderPricingTime(DateTime pricingTime, IOrder order);
        void AddOrderExternalData(string key, string value, bool isPublic, IOrder order);
    }
}

namespace Resto.Front.Api.OperationContexts
{
    public interface INavigatingToPaymentScreenOperationContext { }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager { }

    public interface IReceiptPrinter { }
}
