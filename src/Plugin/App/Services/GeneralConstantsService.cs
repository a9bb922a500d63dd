/*
 * Supplies fixed plugin settings to the SDK: the licence module id, release version and type,
 * project name, and the values the SDK uses for user PIN, error reporting and log shipping.
 */
using Plugin.Sdk.Interfaces;

namespace Plugin.App.Services
{
    public class GeneralConstantsService : IGeneralConstantsService
    {
        public const int PluginLicense = 61040018;
        public const string Version = "0.1.19";

        public int PluginLicenseModuleId
        {
            get => PluginLicense;
        }

        public string IikoUserPin => "USER_PIN_PLACEHOLDER";

        public string SentryDsn => "https://public-key-placeholder@sentry.example/85";
        public string ElkUrl => "https://elk.example";
        public string ProjectName => "iiko-master-delivery";
        public string ReleaseVersion => Version;
        public string ReleaseType => "market";
    }
}
