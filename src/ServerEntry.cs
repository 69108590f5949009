using Newtonsoft.Json;

/// <summary>
/// 服务器列表中的一项：下载服（CDN）或登录服（WebAPI）
/// </summary>
public class ServerEntry
{
    /// <summary>
    /// 协议前缀，如 "https://"
    /// </summary>
    public string Protocal;
    public string DomainName;
    public int Port;
    /// <summary>
    /// 内网服务器，自动选择时优先
    /// </summary>
    public bool IsIntranet;
    public bool IsDebugServer;
    /// <summary>
    /// true 为登录服（WebAPI），false 为下载服（CDN）
    /// </summary>
    public bool IsWebAPI;
    /// <summary>
    /// 自动选择时数值大的优先
    /// </summary>
    public int Priority;
    public bool IsFallbackServer;
    /// <summary>
    /// 上次测速的耗时（毫秒），-1 为不可达；不保存
    /// </summary>
    [JsonIgnore]
    public long LastValidityPeriodTestTimeMS = -1;
}
