/*
 * Collects the enums and literal values shared across the service API: HTTP route paths, CORS and
 * version header names, registry key paths for proxy, DNS and service settings, Windows service
 * names, and performance defaults. NancyHeaders builds every CORS and version response header from
 * these names and values. SimpleInternalErrorHandler uses RequestContainer as the key that finds
 * the per-request Autofac scope in a Nancy context. Because the members are const, their values
 * are compiled into each assembly that uses them, so changing one means rebuilding callers in
 * other assemblies.
 */
using System;

namespace MivoRia.Hawk.Agent.Service.Api {
    public static class Constants {
        /// <summary>
        /// Each member is a distinct single bit (2, 4, 8), and the value 1 is not used.
        /// </summary>
        public enum ProxyOptions {
            Fixed = 2,
            Pac = 4,
            Wpad = 8
        }

        /// <summary>
        /// Values come from implicit numbering: Success is 0 and SuccessRestartRequired is 1, then
        /// the explicit 0x40 restarts the count, so each member maps to a fixed numeric code that
        /// must not shift.
        /// </summary>
        public enum SetDnsServerSearchOrderReturnValues {
            Success,
            SuccessRestartRequired,
            /// <summary>
            /// 0x40 is 64, so UnknownFailure is 65, InvalidSubnetMask is 66, and so on up to
            /// NotAllDHCPLeasesCouldBeReleasedRenewed at 98; inserting or reordering a member here
            /// renumbers everything after it.
            /// </summary>
            MethodNotSupportedOnThisPlatform						= 0x40,
            UnknownFailure,
            InvalidSubnetMask,
            AnErrorOccurredWhileProcessingAnInstanceThatWasReturned,
            InvalidInputParameter,
            MoreThan5GatewaysSpecified,
            InvalidIPAddress,
            InvalidGatewayIPAddress,
            AnErrorOccurredWhileAccessingTheRegistryForTheRequestedInformation,
            InvalidDomainName,
            InvalidHostName,
            NoPrimarySecondaryWINSServerDefined,
            InvalidFile,
            InvalidSystemPath,
            FileCopyFailed,
            InvalidSecurityParameter,
            UnableToConfigureTCPIPService,
            UnableToConfigureDHCPService,
            UnableToRenewDHCPLease,
            UnableToReleaseDHCPLease,
            IPNotEnabledOnAdapter,
            IPXNotEnabledOnAdapter,
            FrameNetworkNumberBoundsError,
            InvalidFrameType,
            InvalidNetworkNumber,
            DuplicateNetworkNumber,
            ParameterOutOfBounds,
            AccessDenied,
            OutOfMemory,
            AlreadyExists,
            PathFileOrObjectNotFound,
            UnableToNotifyService,
            UnableToNotifyDNSService,
            InterfaceNotConfigurable,
            NotAllDHCPLeasesCouldBeReleasedRenewed,
            /// <summary>
            /// This member is set explicitly to 100, so no member has the value 99.
            /// </summary>
            DHCPNotEnabledOnAdapter                                 = 100,
        }

        /// <summary>
        /// Implicit values run from 0 to 4, Boot to Disabled, in the same order as the numeric
        /// Start value of a Windows service registry key.
        /// </summary>
        public enum ServiceStart {
            Boot,
            System,
            Automatic,
            Manual,
            Disabled
        }

        public const string PostMethod = "POST";
        public const string OptionMethod = "OPTION";
        public const string FormClientId = "client_id";
        /// <summary>
        /// Route paths keep their leading slash, while EndpointToken holds the same word without
        /// it.
        /// </summary>
        public const string PathToken = "/token";
        public const string PathTestsResults = "/tests/result/";
        public const string PathTokenTest = "/tokentest";

        public const string SnsLockFile = "/tmp/HawkSyntheticNodeService.exe.lock";

        // http headers
        public const string HeaderAccessControlAllowOrigin = "Access-Control-Allow-Origin";
        public const string HeaderAccessControlAllowMethods = "Access-Control-Allow-Methods";
        public const string HeaderAccessControlAllowCredentials = "Access-Control-Allow-Credentials";
        public const string HeaderAccessControlAllowHeaders = "Access-Control-Allow-Headers";

        public const string Authorization = "Authorization";
        public const string Bearer = "bearer";

        // http method values
        public const string Origin = "Origin";
        /// <summary>
        /// NancyHeaders sends this list unchanged in Access-Control-Allow-Methods on every
        /// response, whatever the route.
        /// </summary>
        public const string Methods = "GET, POST, PUT, DELETE, OPTIONS";
        public const string True = "true";
        /// <summary>
        /// These are the request headers a browser may send cross-origin; a header not listed here
        /// fails the preflight check.
        /// </summary>
        public const string Allowed = "Content-Type, x-requested-with, Authorization, Accept, Origin";

        public const string EndpointToken = "token";

        // form values
        public const string PingAttempts = "pingAttempts";

        // common proxy values
        public const string CpHostProxy = "cp_host_proxy";

        public const string CurrentUser = null;
        public const string InteractiveUser = "cpuser";

        public const string PasswordReplacement = "******";

        // common proxy values
        // https://msdn.microsoft.com/en-us/library/windows/desktop/aa385145(v=vs.85).aspx
        public const int ConnectionSettingsProxyStateOffset = 8;
        //Default user setting key path
        public const string DefaultUserInternetSettingKeyPath = @"\Default\Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        public const string PoliciesInternetExplorerKeyPath = @"Software\Policies\Microsoft\Internet Explorer\Control Panel";
        public const string PoliciesInternetExplorerProxy = "Proxy";
        public const string PoliciesInternetExplorerAutoConfig = "AutoConfig";
        public const string PoliciesInternetSettingsKeyPath = @"Software\Policies\Microsoft\Windows\CurrentVersion\Internet Settings";
        public const string PoliciesInternetSettingsProxySettingsPerUser = "ProxySettingsPerUser";
        public const string UserProfileListKey = @"Software\Microsoft\Windows NT\CurrentVersion\ProfileList";

        public const string CommonHttpKeyPath = @"Software\meldaLor\Hawk\SyntheticNode\Service";
        public const string CommonTesterSubKey = @"snsvctest";

        // wow64 services will see software key in reg editor
        /*
        this key projects to
        HKLM\Software\Wow6432Node\meldaLor\Hawk\SyntheticNode\Service
        */
        public const string CommonHttpValueCommonHttpProxyServerHost = "szCommonHttpProxyServerHost";
        public const string CommonHttpValueCommonHttpProxyServerHostPort = "dwCommonHttpProxyServerHostPort";
        public const string CommonProxyUseNetworkSettingsFile = "dwCommonProxyUseNetworkSettingsFile";

        // https://stackoverflow.com/questions/60931/destination-path-wow6432node
        public const string CommonHttpWowKeyPath = @"Software\Wow6432Node\meldaLor\Hawk\SyntheticNode\Application";

        public const string SnSecurityKeyPath = @"Software\meldaLor\Security";
        public const string HttpProxyKey = "HttpProxy";

        /// <summary>
        /// Together with ServiceValueStart, these name the service registry value whose number the
        /// ServiceStart enum spells out.
        /// </summary>
        public const string DnsCacheKeyPath = @"SYSTEM\CurrentControlSet\Services\Dnscache";
        public const string DnsCacheServiceName = "Dnscache";
        public const string ServiceValueStart = "Start";
        public const string DnsServerKeyPath = @"SYSTEM\CurrentControlSet\Services\DNS";
        public const string DnsServiceName = "DNS";
        public const string EncryptToolPath = @"meldaLor\EncryptTool\EncryptTool.exe";

        // windows specific
        public const string HawkSyntheticNodeServiceName = "cpsns";
        public const string ApplicationFolder = "ProgramFiles(x86)";

        /// <summary>
        /// 80 is the standard HTTP port.
        /// </summary>
        public const int ProxyServerDefaultPortNumber = 80;
        public const int ServiceStopWaitTime = 180000;

        /// <summary>
        /// This custom response header carries the executing assembly's version, and NancyHeaders
        /// adds it.
        /// </summary>
        public const string HeaderHawkSyntheticNodeVersion = "Cp-Hawk-Synthetic-Node-Version";

        // performance values
        public const int DefaultMaximumConcurrentlyExecutingTests = 2;
        public const int DefaultMaximumTestExecutionQueueWaitTime = 300000;

        /// <summary>
        /// This is the key under which the per-request Autofac lifetime scope sits in
        /// NancyContext.Items. SimpleInternalErrorHandler casts that item to ILifetimeScope, so the
        /// string must match the key the scope is stored under.
        /// </summary>
        public const string RequestContainer = "Autofac.ILifetimeScopeBootstrapperChildContainer";

        public const int MinimumRegKeysToConfirmDnsServer = 2;
    }
}
