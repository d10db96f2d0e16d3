// Stand-in for the maker's plug-in SDK: the plug-in contract, its attributes and models, the
// configuration file service, the host-backed services and the extensions that the plug-in calls.
using System;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Autofac;
using Newtonsoft.Json;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Serilog;

namespace Plugin.Sdk.Interfaces
{
    public interface IFrontPlugin
    {
        void Configuration(ContainerBuilder builder);
        void Run(IContainer container, CompositeDisposable subscription);
        void Stop(IContainer container);
    }

    /// <summary>Marks a class that subscribes to the host's events.</summary>
    public interface IEventsHandler { }

    public interface IGeneralConstantsService
    {
        string IikoUserPin { get; }
    }

    /// <summary>Order external data, through the host's edit sessions.</summary>
    public interface IExternalDataService
    {
        string TryGetOrderExternalData(string key, IOrder order);
        void SetOrderExternalData(string key, string value, IOrder order, ExternalDataOptions options = null);
    }

    public interface IAssortmentService
    {
        IProduct GetProductByNumber(string number);
    }
}

namespace Plugin.Sdk.Attributes
{
    /// <summary>The SDK creates a class marked so when the plug-in starts.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PrecreationAttribute : Attribute { }
}

namespace Plugin.Sdk.Models
{
    public class GeneralTerminalInfo
    {
        public Guid? RestaurantDepartmentId { get; set; }
        public Guid TerminalsGroupId { get; set; }
        public Guid TerminalId { get; set; }
    }

    public class ExternalDataOptions
    {
        public bool IsPublic { get; set; } = true;
    }
}

namespace Plugin.Sdk.Services
{
    /// <summary>
    /// The plug-in's settings, kept as JSON in ConfigFileName in the host's data directory;
    /// GetDefaultConfig stands in while no file is there.
    /// </summary>
    public abstract class RemoteConfigurationService<T> : IDisposable where T : class
    {
        private readonly Subject<T> _changed = new();

        protected abstract string ConfigFileName { get; }

        protected abstract T GetDefaultConfig();

        public IObservable<T> Changed => _changed;

        private string FilePath => Path.Combine(HostContext.IntegrationService.GetDataStorageDirectoryPath(), ConfigFileName);

        public T Get() => File.Exists(FilePath) ? File.ReadAllText(FilePath).GetObjectFromJson<T>() : GetDefaultConfig();

        public void Save(T configuration)
        {
            File.WriteAllText(FilePath, configuration.ToJson());
            _changed.OnNext(configuration);
        }

        /// <summary>Holds nothing to release: the settings stay usable for the plug-in's other parts.</summary>
        public void Dispose() { }
    }

    public class ExternalDataService : IExternalDataService
    {
        private readonly IOperationService _operationService;
        private readonly ICredentials _credentials;

        public ExternalDataService(IOperationService operationService, ICredentials credentials)
        {
            _operationService = operationService;
            _credentials = credentials;
        }

        public string TryGetOrderExternalData(string key, IOrder order) =>
            _operationService.TryGetOrderById(order.Id)?.ExternalData.TryGetValue(key, out var value) == true ? value : null;

        public void SetOrderExternalData(string key, string value, IOrder order, ExternalDataOptions options = null)
        {
            var editSession = _operationService.CreateEditSession();
            editSession.AddOrderExternalData(key, value, (options ?? new ExternalDataOptions()).IsPublic, order);
            _operationService.SubmitChanges(editSession, _credentials);
        }
    }

    public class AssortmentService : IAssortmentService
    {
        private readonly IOperationService _operationService;

        public AssortmentService(IOperationService operationService) => _operationService = operationService;

        public IProduct GetProductByNumber(string number) =>
            _operationService.GetProducts().FirstOrDefault(p => p.Number == number);
    }
}

namespace Plugin.Sdk.Extensions
{
    public static class TimeExtensions
    {
        public static TimeSpan Milliseconds(this int value) => TimeSpan.FromMilliseconds(value);
        public static TimeSpan Seconds(this int value) => TimeSpan.FromSeconds(value);
        public static TimeSpan Minutes(this int value) => TimeSpan.FromMinutes(value);
    }

    public static class JsonExtensions
    {
        public static string ToJson(this object value) => JsonConvert.SerializeObject(value);

        public static T GetObjectFromJson<T>(this string json) => JsonConvert.DeserializeObject<T>(json);

        /// <summary>The JSON text as a T, or defaultValue when it is empty or not a T.</summary>
        public static T ConvertTo<T>(this string json, T defaultValue = default)
        {
            if (string.IsNullOrWhiteSpace(json)) return defaultValue;
            try
            {
                return JsonConvert.DeserializeObject<T>(json) ?? defaultValue;
            }
            catch (JsonException)
            {
                return defaultValue;
            }
        }
    }

    public static class LoggerExtensions
    {
        /// <summary>The logger itself: the stand-in sends nothing to an error tracker.</summary>
        public static ILogger WithoutSentry(this ILogger logger) => logger;
    }
}
