/*
 * Exposes the synthetic node service's configuration: server URLs, gateway and DNS values, and
 * common and WinHTTP proxy host, port and credentials, all as read-only strings, ports included.
 * Only the shutdown flag and the host name can be set. The Dynamic variants take an
 * IErrorAccumulator, the same per-request error list that an error response serializes.
 */
namespace MivoRia.Hawk.Agent.Service.Api.Interfaces {
    public interface IHawkSyntheticNodeServiceConfig {
        bool WeShutdownHawkSyntheticNodeService { get; set; }
        string HostName { get; set; }
        string AutoInstallPublishingServerUrl { get; }
        string CaptureServerInstantTestUrl {  get; }
        string CaptureServerUploadUrl { get; }
        string LogServerUrl { get; }
        string ScheduleServerUrl { get; }

        string DefaultGateway { get; }
        string PrimaryDnsServer { get; }
        string CommonProxyUseNetworkSettingsFile { get; }
        string CommonHttpProxyServerHost { get; }
        string CommonHttpProxyServerHostPort { get; }
        string CommonHttpProxyServerAuthUserName { get; }
        string CommonHttpProxyServerAuthPassword { get; }
        string WinHttpProxyServerHost { get; }
        string WinHttpProxyServerHostPort { get; }
        string WinHttpProxyServerAuthUserName { get; }
        string WinHttpProxyServerAuthPassword { get; }

        string CaptureServerUploadUrlDynamic(IErrorAccumulator errorAccumulator);
        string LogServerUrlDynamic(IErrorAccumulator errorAccumulator);
        string ScheduleServerUrlDynamic(IErrorAccumulator errorAccumulator);
    }
}
