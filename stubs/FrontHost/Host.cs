// Stand-in for the point-of-sale host program: it creates the plug-in's entry point as the host
// would and does the host's part and no more - an in-memory menu and orders, edit sessions applied
// on submit, the barcode, payment-screen and button events the plug-in subscribes to, and the
// cheque processors it registers - driven by typed commands. It checks no licence: that check
// belongs to the real host, and runs begin behind it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Editors;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace FrontHost
{
    public class Host : IOperationService, INotificationService, IPluginIntegrationService, IRestaurant, ITerminal, ICredentials, IDisposable
    {
        private readonly string _dataDirectory;
        private readonly List<Product> _menu;
        private readonly List<Order> _orders = new();
        private readonly Subject<string> _barcodes = new();
        private readonly HandledEvent<(string, IOrder, IOperationService, IViewManager)> _orderEditBarcodes = new();
        private readonly Subject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> _navigatingToPayment = new();
        private readonly Dictionary<string, Action> _buttons = new();
        private readonly List<IChequeTaskProcessor> _processors = new();
        private IDisposable _plugin;

        public Host(string dataDirectory, string menuPath)
        {
            _dataDirectory = dataDirectory;
            _menu = JsonConvert.DeserializeObject<List<Product>>(File.ReadAllText(menuPath));
        }

        public Order Current { get; private set; }

        /// <summary>The plug-in's entry point, as the host created it.</summary>
        public Plugin.EntryPoint Plugin => (Plugin.EntryPoint)_plugin;

        public void Start()
        {
            HostContext.OperationService = this;
            HostContext.NotificationService = this;
            HostContext.IntegrationService = this;
            _plugin = new Plugin.EntryPoint();
        }

        /// <summary>Runs one typed command; false once the command is quit.</summary>
        public bool Execute(string line)
        {
            var parts = line.Trim().Split(new[] { ' ' }, 2);
            var argument = parts.Length > 1 ? parts[1].Trim() : "";
            try
            {
                switch (parts[0])
                {
                    case "order": Open(new Order(_orders.Count + 1), argument); break;
                    case "delivery": Open(new DeliveryOrder(_orders.Count + 1), argument); break;
                    case "scan":
                        _barcodes.OnNext(argument);
                        // The view manager is passed as null here, as it also is for payment and
                        // button presses, while the real host supplies one for showing dialogs.
                        if (!_orderEditBarcodes.Raise((argument, RequireCurrent(), this, null))) Console.WriteLine("Barcode not taken.");
                        break;
                    case "button":
                        if (_buttons.TryGetValue(argument, out var press)) press();
                        else Console.WriteLine($"No button '{argument}'. Buttons: {string.Join(", ", _buttons.Keys)}");
                        break;
                    case "payment": _navigatingToPayment.OnNext((RequireCurrent(), null, this, null, null)); break;
                    case "pay": PrintCheque(false); break;
                    case "refund": PrintCheque(true); break;
                    case "show": Show(RequireCurrent()); break;
                    case "quit": return false;
                    case "": break;
                    default:
                        Console.WriteLine("Commands: order SKU=QTY ..., delivery SKU=QTY ..., scan TEXT, button CAPTION, payment, pay, refund, show, quit");
                        break;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"error: {e.Message}");
            }

            return true;
        }

        private Order RequireCurrent() => Current ?? throw new InvalidOperationException("No order is open.");

        private void Open(Order order, string argument)
        {
            foreach (var pair in argument.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=')))
            {
                var product = _menu.FirstOrDefault(p => p.Number == pair[0]) ?? throw new ArgumentException($"No product {pair[0]} on the menu.");
                order.Items.Add(new OrderItem(product, pair.Length > 1 ? decimal.Parse(pair[1], CultureInfo.InvariantCulture) : 1));
            }

            lock (_orders) _orders.Add(order);
            Current = order;
            Show(order);
        }

        private void PrintCheque(bool isRefund)
        {
            var order = RequireCurrent();
            var task = new ChequeTask { OrderId = order.Id, IsRefund = isRefund };
            Console.WriteLine($"--- {(isRefund ? "Refund" : "Sale")} cheque, order {order.Number} ---");
            foreach (var processor in _processors.ToList())
            {
                var result = processor.BeforeDoCheckAction(task, null, new CashRegisterChequeExtensions(), null);
                foreach (var document in result?.AfterCheque ?? new List<Document>()) Console.WriteLine(document.Markup);
            }

            foreach (var processor in _processors.ToList()) processor.AfterDoCheckAction(task, new PostResult(), null, null);
            if (!isRefund) order.Status = OrderStatus.Closed;
        }

        private static void Show(Order order)
        {
            Console.WriteLine($"{order.GetType().Name} {order.Number}, opened {order.OpenTime:g}, {order.Status}");
            foreach (var item in order.Items) Console.WriteLine($"  {item.Product.Number} {item.Product.Name} x{item.Amount} {item.Comment}");
            foreach (var data in order.ExternalData) Console.WriteLine($"  [{data.Key}] {data.Value}");
        }

        public void Dispose() => _plugin?.Dispose();

        // IOperationService
        public ICredentials Authenticate(string pin) => this;
        public IRestaurant GetHostRestaurant() => this;
        public ITerminal GetHostTerminal() => this;
        public IReadOnlyList<IProduct> GetProducts() => _menu;
        public IProduct GetProductById(Guid productId) => _menu.FirstOrDefault(p => p.Id == productId);

        public IOrder TryGetOrderById(Guid orderId)
        {
            lock (_orders) return _orders.FirstOrDefault(o => o.Id == orderId);
        }

        public IEditSession CreateEditSession() => new EditSession();

        /// <summary>
        /// The credentials are ignored, so submitting checks no user rights as the real host does;
        /// queued changes run in the order they were added.
        /// </summary>
        public void SubmitChanges(IEditSession editSession, ICredentials credentials)
        {
            lock (_orders) ((EditSession)editSession).Changes.ForEach(change => change());
        }

        public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder, IOperationService, IViewManager)> callback) =>
            AddButton(caption, () => callback((RequireCurrent(), this, null)));

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager, IReceiptPrinter)> callback) =>
            AddButton(caption, () => callback((null, null)));

        private IDisposable AddButton(string caption, Action press)
        {
            _buttons[caption] = press;
            return Disposable.Create(() => _buttons.Remove(caption));
        }

        public IDisposable AddChequeTaskProcessor(IChequeTaskProcessor processor)
        {
            _processors.Add(processor);
            return Disposable.Create(() => _processors.Remove(processor));
        }

        // INotificationService
        public IObservable<string> BarcodeScanned => _barcodes;
        public IHandledEvent<(string, IOrder, IOperationService, IViewManager)> OrderEditBarcodeScanned => _orderEditBarcodes;
        public IObservable<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> NavigatingToPaymentScreen => _navigatingToPayment;

        // IPluginIntegrationService, IRestaurant, ITerminal
        public string GetDataStorageDirectoryPath() => _dataDirectory;
        /// <summary>
        /// Fixed ids, the same on every run, where the real host reports its own department,
        /// terminal and group.
        /// </summary>
        public Guid? DepartmentId { get; } = new Guid("3f2b7c10-6a4d-4e8b-9c21-000000000001");
        public Guid Id { get; } = new Guid("3f2b7c10-6a4d-4e8b-9c21-000000000003");
        public Guid GroupId { get; } = new Guid("3f2b7c10-6a4d-4e8b-9c21-000000000002");

        private class HandledEvent<T> : IHandledEvent<T>
        {
            private readonly List<Func<T, bool>> _handlers = new();

            public IDisposable Subscribe(Func<T, bool> handler)
            {
                _handlers.Add(handler);
                return Disposable.Create(() => _handlers.Remove(handler));
            }

            public bool Raise(T args) => _handlers.ToList().Any(handler => handler(args));
        }

        private class EditSession : IEditSession
        {
            public readonly List<Action> Changes = new();

            public bool HasChanges => Changes.Any();

            /// <summary>
            /// The guest and size are ignored and the item is appended to the order's list, while
            /// the real host places it under the given guest and size.
            /// </summary>
            public IOrderProductItem AddOrderProductItem(decimal amount, IProduct product, IOrder order, IOrderGuest guest, IProductSize size)
            {
                var item = new OrderItem((Product)product, amount);
                Changes.Add(() => ((Order)order).Items.Add(item));
                return item;
            }

            public void ChangeOrderItemComment(string comment, IOrder order, IOrderProductItem item) =>
                Changes.Add(() => ((OrderItem)item).Comment = comment);

            public void DeleteOrderItem(IOrder order, IOrderProductItem item) =>
                Changes.Add(() => ((Order)order).Items.Remove((OrderItem)item));

            public void ChangeOrderPricingTime(DateTime pricingTime, IOrder order) =>
                Changes.Add(() => ((Order)order).PricingTime = pricingTime);

            /// <summary>
            /// isPublic is ignored, and every value is stored the same way under its key, a
            /// repeated key overwriting the earlier value.
            /// </summary>
            public void AddOrderExternalData(string key, string value, bool isPublic, IOrder order) =>
                Changes.Add(() => ((Order)order).ExternalData[key] = value);
        }
    }

    public class Product : IProduct
    {
        public Guid Id { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
        public IProductScale Scale => null;
    }

    public class Order : IOrder
    {
        public Order(int number) => Number = number;

        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; }
        public OrderStatus Status { get; set; }
        public DateTime OpenTime { get; } = DateTime.Now;
        public DateTime? PricingTime { get; set; }
        public IReadOnlyList<IOrderGuest> Guests { get; } = new[] { new OrderGuest() };
        public List<OrderItem> Items { get; } = new();
        IReadOnlyList<IOrderProductItem> IOrder.Items => Items;
        public Dictionary<string, string> ExternalData { get; } = new();
        IReadOnlyDictionary<string, string> IOrder.ExternalData => ExternalData;
    }

    public class DeliveryOrder : Order, IDeliveryOrder
    {
        public DeliveryOrder(int number) : base(number) { }
    }

    public class OrderGuest : IOrderGuest
    {
        public string Name => "Guest 1";
    }

    public class OrderItem : IOrderProductItem
    {
        public OrderItem(Product product, decimal amount)
        {
            Product = product;
            Amount = amount;
        }

        public IProduct Product { get; }
        public decimal Amount { get; }
        public string Comment { get; set; }
    }
}
