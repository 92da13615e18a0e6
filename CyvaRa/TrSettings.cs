using System.Collections.Generic;

namespace CyvaRa
{
    /// <summary>
    /// Site-wide settings bound from configuration, including connection strings, payment and forum
    /// keys, static content versions and disabled features.
    /// </summary>
    public class TrSettings
    {
        /// <summary>
        /// Displayed on the addon so people can tell which dev version they have, so we know
        /// what version to model.
        /// </summary>
        public const string DEV_BETA_VERSION = "Dev2";

        /// <summary>
        /// Displayed on the addon so people can tell which public BETA version they have, so we know
        /// what version to model.
        /// </summary>
        public const string PUBLIC_BETA_VERSION = "SimBetaBfa1";

        /// <summary>
        /// True for development. Enables more expensive database operations which are not practical
        /// or needed in production.
        /// </summary>
        public bool IsDevelopment { get; set; }

        /// <summary>
        /// Path to a set of sandbox files (optional)
        /// </summary>
        public string SandboxPath { get; set; }

        /// <summary>
        /// Specific features that have been disabled, which will give the user a message when they try to access or use those features.
        /// </summary>
        public HashSet<GarmetraFeatures> DisabledFeatures { get; set; }

        /// <summary>
        /// Controllers to hide
        /// </summary>
        public string HiddenControllers { get; set; }

        /// <summary>
        /// Connection string to load static data from
        /// </summary>
        public string StaticConnectionString { get; set; }

        /// <summary>
        /// Connection string to read and write general data from and to.
        /// Expected that data in this db can be lost at any moment or database can be dropped.
        /// </summary>
        public string GeneralConnectionString { get; set; }

        /// <summary>
        /// Table storage connection string. Do not call this variable TableConnectionString,
        /// because it will conflict with an Azure PowerShell variable used when compiling these
        /// projects.
        /// </summary>
        public string AccountConnectionString { get; set; }

        /// <summary>
        /// Connection string for the live account database which is to be used for website operations.
        /// </summary>
        public string LiveAccountConnectionString { get; set; }

        /// <summary>
        /// Full backup table storage connection string
        /// </summary>
        public string BackupConnectionString { get; set; }

        /// <summary>
        /// Connection string for the live notification store.
        /// </summary>
        public string LiveNotificationConnectionString { get; set; }

        /// <summary>
        /// Data protection encryption thumbprint
        /// </summary>
        public string DataProtectionThumbprint { get; set; }

        /// <summary>
        /// Postmark token
        /// </summary>
        public string PostmarkToken { get; set; }

        /// <summary>
        /// Stripe secret key to use when making calls to the api
        /// </summary>
        public string StripeSecretKey { get; set; }

        /// <summary>
        /// Stripe publishable key
        /// </summary>
        public string StripePublishableKey { get; set; }

        /// <summary>
        /// Paypal API host
        /// </summary>
        public string PayPalApiUrl { get; set; }

        /// <summary>
        /// Paypal URL
        /// </summary>
        public string PayPalUrl { get; set; }

        /// <summary>
        /// Paypal API user
        /// </summary>
        public string PayPalApiUser { get; set; }

        /// <summary>
        /// Password for paypal API user
        /// </summary>
        public string PayPalPassword { get; set; }

        /// <summary>
        /// Paypal API signature
        /// </summary>
        public string PayPalSignature { get; set; }

        /// <summary>
        /// Private key for the IPQS service.
        /// </summary>
        public string IpqsPrivateKey { get; set; }

        /// <summary>
        /// SSO secret for forums integration
        /// </summary>
        public string ForumSsoSecret { get; set; }

        /// <summary>
        /// Forum url
        /// </summary>
        public string ForumUrl { get; set; }

        /// <summary>
        /// Static content host
        /// </summary>
        public string StaticHost { get; set; } = "static.contenthost.example";

        /// <summary>
        /// Static content folder under StaticHost
        /// </summary>
        public string StaticContentFolder { get; set; } = "wowsite";

        /// <summary>
        /// Static content version
        /// </summary>
        public int StaticJsVersion { get; set; } = 134;

        /// <summary>
        /// Static content version for stylesheets; raising it changes the version the site uses for
        /// its CSS.
        /// </summary>
        public int StaticCssVersion { get; set; } = 98;

        /// <summary>
        /// Domain under which to write cookies
        /// </summary>
        public string CookieDomain { get; set; }

        /// <summary>
        /// Number of cores to use to optimize WoW talents
        /// </summary>
        public int OptimizerCores { get; set; } = 4;

        /// <summary>
        /// True if the site is in BETA
        /// </summary>
        public bool IsBeta { get; set; }

        /// <summary>
        /// True if we are migrating
        /// </summary>
        public bool IsMigrate { get; set; }

        /// <summary>
        /// Version string for the closed beta.
        /// </summary>
        public string ClosedBetaVersion { get; set; }

        /// <summary>
        /// True if premium features are free.
        /// </summary>
        public bool IsPremiumFree { get; set; }

        /// <summary>
        /// Private token value read from configuration.
        /// </summary>
        public string PrivateToken { get; set; }

        /// <summary>
        /// Host of the talent optimizer.
        /// </summary>
        public string OptimizerHost { get; set; }

        /// <summary>
        /// True if errors are always returned as JSON.
        /// </summary>
        public bool AlwaysJsonErrors { get; set; }
    }
}
