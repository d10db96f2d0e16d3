/*
 * Configures the plugin through the remote configuration base class. It names the local
 * configuration file and supplies default settings: fixed server and message-bus connection
 * values, plus the department, terminal group and terminal ids from the terminal info.
 */
using System;
using Plugin.App.Interfaces;
using Plugin.App.Models.Client;
using Plugin.Sdk.Models;
using Plugin.Sdk.Services;
using Resto.Front.Api;

namespace Plugin.App.Services
{
    public class PluginConfigurationService : RemoteConfigurationService<PluginConfiguration>
    {
        private GeneralTerminalInfo _terminalInfo;
        private IOperationService _operationService;

        public PluginConfigurationService(IOperationService operationService, GeneralTerminalInfo terminalInfo)
        {
            _operationService = operationService;
            _terminalInfo = terminalInfo;
        }

        protected override string ConfigFileName => @"coupon_service_conf.json";

        /// <summary>
        /// A missing department id becomes Guid.Empty in SalePointId, while the terminal group and
        /// terminal ids are copied as they are.
        /// </summary>
        protected override PluginConfiguration GetDefaultConfig()
        {
            _operationService.GetHostRestaurant();
            return new PluginConfiguration
            {
                HostName = @"https://refill.prod.coupons.example",
                MessageBusAddress = "refill.prod.coupons.example",
                MessageBusPassword = "<message-bus-password>",
                MessageBusPort = 5524,
                SalePointId = _terminalInfo.RestaurantDepartmentId ?? Guid.Empty,
                TerminalGroupId = _terminalInfo.TerminalsGroupId,
                TerminalId = _terminalInfo.TerminalId,
                MessageBusLogin = "refill"
            };
        }
    }
}
