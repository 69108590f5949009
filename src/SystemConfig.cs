/*
 * Keeps the server list and the chosen update and login servers in PlayerPrefs and resolves them
 * to root URLs. The list starts empty, so until LoadServerList or SaveServerList runs, both root
 * getters return null. Saved indices are read against whatever list is current, and an index never
 * saved reads as -1, which sends GetRoot to automatic choice.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// 系统配置：服务器列表和两类服务器的选择，保存在 PlayerPrefs 中
/// </summary>
public static class SystemConfig
{
    private const string ServerListKey = "ServerEntryList";
    private const string SelectedUpdateKey = "SelectedUpdateServerIndex";
    private const string SelectedLoginKey = "SelectedLoginServerIndex";
    private const string AutoSpeedTestKey = "AutoSpeedTest";

    /// <summary>
    /// 当前服务器列表；只由 LoadServerList、SaveServerList 替换
    /// </summary>
    public static List<ServerEntry> ServerEntryList = new List<ServerEntry>();

    /// <summary>
    /// 本次运行是否已测速成功（不保存）
    /// </summary>
    public static bool HasSpeedTested;

    /// <summary>
    /// 出厂服务器列表：一个下载服，一个登录服。每次返回新的列表
    /// </summary>
    public static List<ServerEntry> DefaultServerEntryList => new List<ServerEntry>
    {
        new ServerEntry { Protocal = "https://", DomainName = "cdn.statetreasury.example", Port = 443, Priority = 10 },
        new ServerEntry { Protocal = "https://", DomainName = "api.statetreasury.example", Port = 443, IsWebAPI = true, Priority = 10 },
    };

    /// <summary>
    /// 选中的下载服索引，-1 为自动
    /// </summary>
    public static int SelectedUpdateServerIndex
    {
        get => PlayerPrefs.GetInt(SelectedUpdateKey, -1);
        set => PlayerPrefs.SetInt(SelectedUpdateKey, value);
    }

    /// <summary>
    /// 选中的登录服索引，-1 为自动
    /// </summary>
    public static int SelectedLoginServerIndex
    {
        get => PlayerPrefs.GetInt(SelectedLoginKey, -1);
        set => PlayerPrefs.SetInt(SelectedLoginKey, value);
    }

    /// <summary>
    /// 检查更新前是否自动测速
    /// </summary>
    public static bool AutoSpeedTest
    {
        // PlayerPrefs has no bool, so this is stored as 0 or 1; any other stored int reads as
        // false.
        get => PlayerPrefs.GetInt(AutoSpeedTestKey, 0) == 1;
        set => PlayerPrefs.SetInt(AutoSpeedTestKey, value ? 1 : 0);
    }

    /// <summary>
    /// 读取已保存的列表，没有保存过时用出厂列表
    /// </summary>
    public static void LoadServerList()
    {
        // An empty string means nothing was saved; a saved empty JSON array still loads as an
        // empty list rather than the factory list.
        var json = PlayerPrefs.GetString(ServerListKey, "");
        ServerEntryList = string.IsNullOrEmpty(json)
            ? DefaultServerEntryList
            : JsonConvert.DeserializeObject<List<ServerEntry>>(json);
    }

    /// <summary>
    /// 保存列表，并留一份自己的副本，之后对 list 的修改要再次保存才生效
    /// </summary>
    public static void SaveServerList(List<ServerEntry> list)
    {
        var json = JsonConvert.SerializeObject(list);
        PlayerPrefs.SetString(ServerListKey, json);
        // Rebuilding from JSON gives ServerEntryList its own entry objects, so later edits to list
        // or its entries do not reach it; LastValidityPeriodTestTimeMS is JsonIgnore, so the
        // copies start again at -1.
        ServerEntryList = JsonConvert.DeserializeObject<List<ServerEntry>>(json);
    }

    /// <summary>
    /// 登录服写登录服索引，下载服写下载服索引
    /// </summary>
    public static void SetSelectedServer(int index)
    {
        // The entry's own kind decides which key is written; an index outside the list throws
        // ArgumentOutOfRangeException from the list indexer.
        if (ServerEntryList[index].IsWebAPI)
            SelectedLoginServerIndex = index;
        else
            SelectedUpdateServerIndex = index;
    }

    public static string GetServerRoot() => GetRoot(SelectedUpdateServerIndex, false);

    public static string GetWebApiServerRoot() => GetRoot(SelectedLoginServerIndex, true);

    public static string GetPlatformName() => PlatformUtil.GetName();

    /// <summary>
    /// 服务器根地址，如 "https://host:443"，末尾不带斜杠
    /// </summary>
    public static string GetRoot(ServerEntry entry) => entry.Protocal + entry.DomainName + ":" + entry.Port;

    /// <summary>
    /// 选中的索引有效且类别相符就用它，否则自动选择：内网优先，再按优先级从高到低
    /// </summary>
    private static string GetRoot(int selectedIndex, bool isWebApi)
    {
        // A saved index counts only while it is in range and of the asked kind, so an index left
        // from a shorter or reordered list falls back to automatic choice. Example: an intranet
        // CDN with priority 1 beats a public CDN with priority 10, because IsIntranet is sorted
        // first, true before false.
        var entry = selectedIndex >= 0 && selectedIndex < ServerEntryList.Count && ServerEntryList[selectedIndex].IsWebAPI == isWebApi
            ? ServerEntryList[selectedIndex]
            : ServerEntryList.Where(e => e.IsWebAPI == isWebApi)
                .OrderByDescending(e => e.IsIntranet)
                .ThenByDescending(e => e.Priority)
                .FirstOrDefault();
        // Null when the list holds no server of the asked kind.
        return entry == null ? null : GetRoot(entry);
    }
}
