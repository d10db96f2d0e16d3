/*
 * Supplies fixed build settings through IGeneralConstantsService: release identity, license module
 * id, connection interval, credentials and whether a message-bus connection is used, which here is
 * off.
 */
using Plugin.Sdk.Interfaces;

namespace Plugin.App.Services
{
    public class GeneralConstantsService : IGeneralConstantsService
    {
        /// <summary>
        /// ReleaseVersion and PluginLicenseModuleId return these two constants, so editing them
        /// changes what the interface reports.
        /// </summary>
        public const string Version = "2.0.45";
        public const int PluginLicense = 21016318;
        
        public string SentryDsn => "https://<sentry-key>@sentry.coupons.example/74";
        public string ReleaseType => "dev";
        public int ConectionInterval => 60;
        public int PluginLicenseModuleId => PluginLicense;
        public string IikoUserPin => "<user-pin>";
        public string ReleaseVersion => Version;
        public string ComponentKey => "<component-key>";
        public string ComponentToken => "<component-token>";
        public bool MqConnection => false;
    }
}
