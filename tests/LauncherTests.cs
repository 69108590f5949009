/*
 * End-to-end xUnit tests of the launcher: each test seeds a private temp directory with saved
 * server lists or files, boots into the Main scene, types the same commands a player would, and
 * pumps frames until the UI or the log reaches the expected state. Real local Server instances on
 * OS-chosen ports stand in for the update and WebAPI hosts, and ClosedPort supplies a port nobody
 * listens on for the failure paths. Application paths, SystemConfig and the SceneManager builders
 * are static and shared by all tests, which is why parallel runs are switched off and the
 * constructor resets them before each test. The last two tests skip the launcher, build a bare
 * scene by hand and check a single component after one frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// 每个测试一份临时的 persistentDataPath 和 StreamingAssets；场景由播放器替身的构建函数搭建，
/// 经引擎替身的帧循环运行，用和播放器一样的键入命令点击真实视图上的按钮。
/// </summary>
public class LauncherTests : IDisposable
{
    /// <summary>
    /// A fresh, uniquely named directory per test instance; xUnit builds a new instance for every
    /// test, so no two tests share data, StreamingAssets or upload folders.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    readonly List<WebApplication> _servers = new List<WebApplication>();

    public LauncherTests()
    {
        // Both paths are set before any Boot reads them, and HasSpeedTested is reset because it is
        // static and a value set by an earlier test would otherwise carry into this one.
        Application.persistentDataPath = Path.Combine(_dir, "data");
        Application.streamingAssetsPath = Path.Combine(_dir, "StreamingAssets");
        SystemConfig.HasSpeedTested = false;
    }

    /// <summary>
    /// Blocks until every server started by this test has stopped, so its port is released before
    /// the next test runs.
    /// </summary>
    public void Dispose() => _servers.ForEach(s => s.StopAsync().Wait());

    string Data(string name) => Path.Combine(Application.persistentDataPath, name);

    int StartServer()
    {
        var server = Server.Start(new[] { "--urls", "http://127.0.0.1:0", "--uploads", Path.Combine(_dir, "uploads"), "--Logging:LogLevel:Default=Warning" });
        _servers.Add(server);
        return new Uri(server.Urls.First()).Port;
    }

    /// <summary>
    /// Binding to port 0 reserves a free port and stopping the listener right away frees it again,
    /// so connections to the returned port are refused.
    /// </summary>
    static int ClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Defaults describe an update (non-WebAPI) server with priority 0 outside the intranet.
    /// </summary>
    static ServerEntry Entry(int port, bool webApi = false, int priority = 0, bool intranet = false) =>
        new ServerEntry { Protocal = "http://", DomainName = "127.0.0.1", Port = port, IsWebAPI = webApi, Priority = priority, IsIntranet = intranet };

    /// <summary>
    /// 从另一个场景启动，和引擎一样经入口方法进入 "Main"
    /// </summary>
    static void Boot()
    {
        // The empty builder lets "Other" load as a blank scene, so Player.Boot starts from a scene
        // other than Main; the tests expect Main to be active and its view built after this one
        // frame.
        SceneManager.Builders["Other"] = () => { };
        SceneManager.LoadScene("Other");
        Player.Boot();
        PlayerLoop.RunFrame();
    }

    /// <summary>
    /// Frames are run while waiting, so work that resumes on the frame thread keeps moving; the
    /// condition is evaluated once more at the end, so one that became true on the last frame still
    /// passes.
    /// </summary>
    static bool Until(Func<bool> condition, int seconds = 20)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!condition() && DateTime.Now < end)
        {
            PlayerLoop.RunFrame();
            Thread.Sleep(5);
        }
        return condition();
    }

    static void Do(params string[] commands)
    {
        // Commands run synchronously and in order, so a later command can rely on what an earlier
        // one opened.
        foreach (var command in commands)
            Player.Execute(command);
    }

    /// <summary>
    /// nth counts from 1, as in the typed commands; an element that is neither a TextElement nor a
    /// TextField, or one that is not found, gives null.
    /// </summary>
    static string Text(string name, int nth = 1) => Player.Find(name, nth) switch
    {
        TextElement t => t.text,
        TextField f => f.value,
        _ => null
    };

    /// <summary>
    /// enabledInHierarchy is false while the element or any ancestor is disabled, which is how the
    /// tests notice that a button has come back after an operation.
    /// </summary>
    static bool Enabled(string name) => Player.Find(name).enabledInHierarchy;

    string Log(string name = "Player.log")
    {
        // FileShare.ReadWrite allows reading while the player still has the log open for writing;
        // a plain read-only share could be refused in that case.
        using var reader = new StreamReader(new FileStream(Data(name), FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd();
    }

    [Fact]
    public void EntryPoint_LoadsMainAndKeepsPreviousLog()
    {
        Directory.CreateDirectory(Application.persistentDataPath);
        // A log from an earlier run is planted first; booting must keep its text as
        // Player.prev.log and start a new Player.log.
        File.WriteAllText(Data("Player.log"), "上次运行");
        Boot();
        Assert.Equal("Main", SceneManager.GetActiveScene().name);
        Assert.Equal("上次运行", Log("Player.prev.log"));
        Assert.Contains("正在强制跳转至 Main", Log());
        Assert.NotNull(Player.Find("btnUpdate"));
    }

    [Fact]
    public void StartUp_LoadsServerListAndEveryAotMetaFile()
    {
        var meta = Path.Combine(Application.streamingAssetsPath, "AOTMeta", "StandaloneLinux64");
        Directory.CreateDirectory(meta);
        // The runtime's real core library is copied in so that one file loads as OK, while
        // System.bytes is plain text and must report BAD_IMAGE; System.Core.bytes is never
        // created, yet the log must still name it.
        File.Copy(typeof(object).Assembly.Location, Path.Combine(meta, "mscorlib.bytes"));
        File.WriteAllText(Path.Combine(meta, "System.bytes"), "不是程序集");
        Boot();
        // The test waits until the log mentions LiteNetLib before checking what start-up wrote.
        Assert.True(Until(() => Log().Contains("LiteNetLib")));
        Assert.Equal(new[] { "https://cdn.statetreasury.example/", "https://api.statetreasury.example/" }, UnityEngine.Object.FindObjectOfType<Main>().ServerBaseUrlList);
        Assert.Contains("加载 mscorlib 结果: OK", Log());
        Assert.Contains("加载 System 结果: BAD_IMAGE", Log());
        Assert.Contains("System.Core.bytes", Log());
    }

    [Fact]
    public void CheckForUpdate_DownloadsBundlesThenStartGameLoadsHotUpdate()
    {
        SystemConfig.SaveServerList(new List<ServerEntry> { Entry(StartServer()) });
        Boot();
        Do("click btnUpdate");
        Assert.True(Until(() => Text("lblStatus") == "检查更新全部完成！"));
        // After a full download the progress bar reads 100, and each cached file has the size the
        // sample content gives it.
        Assert.Equal(100, ((ProgressBar)Player.Find("pbDownload")).value);
        Assert.Equal(23, new FileInfo(Data("CacheFiles/ui.bundle")).Length);
        Assert.Equal(31, new FileInfo(Data("CacheFiles/scene.bundle")).Length);
        Assert.True(Enabled("btnStart"));

        // Starting the game after a successful update must load the game and register both
        // bootstraps, with btnStart disabled while that is in progress.
        Do("click btnStart");
        Assert.True(Until(() => Log().Contains("LoadGame")));
        Assert.Contains("[OptiWaterUnderwaterBootstrap] Register", Log());
        Assert.Contains("[PerObjectShadowBootstrap] Register", Log());
        Assert.False(Enabled("btnStart"));
    }

    [Fact]
    public void CheckForUpdate_FetchesOnlyMissingOrWrongSizedBundles()
    {
        SystemConfig.SaveServerList(new List<ServerEntry> { Entry(StartServer()) });
        var cache = Directory.CreateDirectory(Data("CacheFiles")).FullName;
        // "旧" is 3 bytes in UTF-8, not the 23 the manifest lists, so ui.bundle must be fetched
        // again; scene.bundle has the right length of 31 even though its content differs, so it
        // must be left untouched.
        File.WriteAllText(Path.Combine(cache, "ui.bundle"), "旧");
        File.WriteAllText(Path.Combine(cache, "scene.bundle"), new string('x', 31));
        Boot();
        Do("click btnUpdate");
        Assert.True(Until(() => Text("lblStatus") == "检查更新全部完成！"));
        Assert.Equal(23, new FileInfo(Path.Combine(cache, "ui.bundle")).Length);
        Assert.Equal(new string('x', 31), File.ReadAllText(Path.Combine(cache, "scene.bundle")));

        // A second boot reruns the check against a cache that is now complete; nothing is
        // downloaded, so the progress bar stays at 0.
        Boot();
        Do("click btnUpdate");
        Assert.True(Until(() => Text("lblStatus") == "检查更新全部完成！"));
        Assert.Equal(0, ((ProgressBar)Player.Find("pbDownload")).value);
    }

    [Fact]
    public void CheckForUpdate_FailsAgainstStoppedServer()
    {
        SystemConfig.SaveServerList(new List<ServerEntry> { Entry(ClosedPort()) });
        Boot();
        Do("click btnUpdate");
        // Waiting for btnUpdate to be enabled again marks the end of the failed attempt.
        Assert.True(Until(() => Enabled("btnUpdate")));
        Assert.Equal("获取版本 失败", Text("lblStatus"));
    }

    [Fact]
    public void AutoSpeedTest_IsSavedAndPicksTheAnsweringServerBeforeUpdate()
    {
        // The closed entry is intranet with priority 9, so the automatic choice alone would pick
        // it; only the speed test, switched on through the config panel, can select the live
        // server at index 1.
        SystemConfig.SaveServerList(new List<ServerEntry> { Entry(ClosedPort(), priority: 9, intranet: true), Entry(StartServer()) });
        Boot();
        Do("click btnConfig", "set tglAutoSpeedTest true", "click btnConfigClose");
        Assert.True(SystemConfig.AutoSpeedTest);
        Do("click btnUpdate");
        Assert.True(Until(() => Text("lblStatus") == "检查更新全部完成！"));
        Assert.Equal(1, SystemConfig.SelectedUpdateServerIndex);
        Assert.True(SystemConfig.HasSpeedTested);
    }

    [Fact]
    public void StartGame_BeforeUpdate_ReportsFailedDownloadAndRestoresButtons()
    {
        // No update has run and the factory list is used, so starting the game cannot obtain the
        // hot-update assembly and both buttons must be enabled again.
        Boot();
        Do("click btnStart");
        Assert.True(Until(() => Enabled("btnStart")));
        Assert.Equal("热更组件下载失败：StateTreasuryPacket.dll", Text("lblStatus"));
        Assert.True(Enabled("btnUpdate"));
    }

    [Fact]
    public void Exit_QuitsTheApplication()
    {
        var quit = false;
        // Application.quitting is raised by the quit call, so the flag shows that btnExit really
        // asked to quit.
        Application.quitting += () => quit = true;
        Boot();
        Do("click btnExit");
        Assert.True(quit);
    }

    [Fact]
    public void Config_OpensAndCloses()
    {
        Boot();
        // The config panel is absent until opened and is removed again on close, so Find returns
        // null on either side.
        Assert.Null(Player.Find("veConfig"));
        Do("click btnConfig");
        Assert.NotNull(Player.Find("veConfig"));
        Do("click btnConfigClose");
        Assert.Null(Player.Find("veConfig"));
    }

    [Fact]
    public void EditServerList_KeepsEditsOnlyAfterSave()
    {
        // Trace: row 1 gets domain cdn.test and port 8080; port 70000 lies above the TCP range of
        // 0 to 65535 and "x" is no number, so neither may stick; Add makes a third row and
        // deleting row 2 removes the factory API row, leaving cdn.test followed by the new row on
        // 127.0.0.1.
        var edits = new[] { "set tfDomain 1 cdn.test", "set tfPort 1 8080", "set tfPort 1 70000", "set tfPriority 1 x", "click btnAddServer", "click btnRowDelete 2" };
        Boot();
        Do("click btnConfig");
        Do(edits);
        // Rebooting without Save must bring back the factory domain, which shows that unsaved
        // edits are dropped.
        Boot();
        Do("click btnConfig");
        Assert.Equal("cdn.statetreasury.example", Text("tfDomain"));

        Do(edits);
        Do("click btnSave");
        Boot();
        Do("click btnConfig");
        Assert.Equal(new[] { "cdn.test", "127.0.0.1" }, new[] { Text("tfDomain"), Text("tfDomain", 2) });
        Assert.Equal(new[] { "8080", "10" }, new[] { Text("tfPort"), Text("tfPriority") });
        // With row 2 deleted, only two rows may remain.
        Assert.Null(Player.Find("veRow", 3));
    }

    [Fact]
    public void RestoreDefaults_SavesFactoryListResetsSelectionAndRetests()
    {
        SystemConfig.SaveServerList(new List<ServerEntry> { Entry(1), Entry(2, webApi: true) });
        // Entry 0 is an update server and entry 1 a WebAPI server, so these two calls set the
        // update and the login selection respectively.
        SystemConfig.SetSelectedServer(0);
        SystemConfig.SetSelectedServer(1);
        Boot();
        Do("click btnConfig", "click btnRestore");
        Assert.Equal("cdn.statetreasury.example", SystemConfig.ServerEntryList[0].DomainName);
        Assert.Equal((-1, -1), (SystemConfig.SelectedUpdateServerIndex, SystemConfig.SelectedLoginServerIndex));
        // Restore also reruns the reachability test against the factory hosts on port 443; names
        // under .example do not resolve, so both are reported unreachable.
        Assert.True(Until(() => Enabled("btnRestore")));
        Assert.Contains("cdn.statetreasury.example:443 不可达", Text("lblProgress"));
        Assert.Contains("api.statetreasury.example:443 不可达", Text("lblProgress"));
    }

    [Fact]
    public void SelectServer_WritesTheIndexOfThatKindAndHighlightsTheRow()
    {
        Boot();
        // Rows count from 1 in commands but indexes from 0 in SystemConfig: clicking row 2, the
        // API server, sets the login index to 1 and leaves the update index at -1.
        Do("click btnConfig", "click btnSelectCurrent 2");
        Assert.Equal((-1, 1), (SystemConfig.SelectedUpdateServerIndex, SystemConfig.SelectedLoginServerIndex));
        Do("click btnSelectCurrent 1");
        Assert.Equal((0, 1), (SystemConfig.SelectedUpdateServerIndex, SystemConfig.SelectedLoginServerIndex));
        Assert.Equal("下载服务器: cdn.statetreasury.example\n登录服务器: api.statetreasury.example", Text("lblSelected"));
        Assert.True(Player.Find("veRow", 2).ClassListContains("row-selected"));
    }

    [Fact]
    public void SpeedTests_SelectTheAnsweringServerOrReportNone()
    {
        var port = StartServer();
        // Only the middle entry answers; the WebAPI entry is closed, so the login test finds
        // nothing.
        SystemConfig.SaveServerList(new List<ServerEntry> { Entry(ClosedPort()), Entry(port), Entry(ClosedPort(), webApi: true) });
        Boot();
        Do("click btnConfig", "click btnTestUpdate");
        Assert.True(Until(() => Enabled("btnTestUpdate")));
        Assert.Equal(1, SystemConfig.SelectedUpdateServerIndex);
        // The local server answers the probe with 404, which still counts as a reply and selects
        // that server.
        Assert.Contains($"127.0.0.1:{port} 应答 404", Text("lblProgress"));

        Do("click btnTestLogin");
        Assert.True(Until(() => Enabled("btnTestLogin")));
        Assert.Contains("没有可用的登录服务器", Text("lblProgress"));
        Assert.Equal(-1, SystemConfig.SelectedLoginServerIndex);
    }

    [Fact]
    public void ClearCache_DeletesCacheFolderOrSaysItIsMissing()
    {
        // A subfolder is created so that clearing must delete the cache folder recursively.
        Directory.CreateDirectory(Data("CacheFiles/sub"));
        Boot();
        Do("click btnConfig", "click btnClear");
        Assert.False(Directory.Exists(Data("CacheFiles")));
        Assert.Equal("本地物理缓存已清空", Text("lblHint"));
        // A second click finds the folder gone and must say so instead of failing.
        Do("click btnClear");
        Assert.Equal("本地缓存目录不存在", Text("lblHint"));
    }

    [Fact]
    public void UploadLog_PostsPreviousLogToWebApiServer()
    {
        // The first boot finds no earlier Player.log, so there is no Player.prev.log to upload.
        Boot();
        Do("click btnConfig", "click btnUploadLog");
        Assert.Contains("Player.prev.log 不存在", Text("lblProgress"));

        SystemConfig.SaveServerList(new List<ServerEntry> { Entry(StartServer(), webApi: true) });
        // This second boot turns the first boot's Player.log into Player.prev.log, which must then
        // reach the server byte for byte as the single file in the upload folder.
        Boot();
        Do("click btnConfig", "click btnUploadLog");
        Assert.True(Until(() => Text("lblProgress").Contains("日志上传成功")));
        var uploaded = Directory.GetFiles(Path.Combine(_dir, "uploads")).Single();
        Assert.Equal(Log("Player.prev.log"), File.ReadAllText(uploaded));
    }

    [Fact]
    public void SystemConfig_AutoChoicePrefersIntranetThenPriorityAndIgnoresStaleOrWrongKindIndex()
    {
        // Trace: index 3 points at the WebAPI entry and index 9 is past the end, so both are
        // ignored and the automatic choice runs; intranet beats the non-intranet entry even at
        // priority 50, and among the intranet entries priority 5 beats 0, giving port 3.
        SystemConfig.SaveServerList(new List<ServerEntry> { Entry(1, priority: 50), Entry(2, intranet: true), Entry(3, intranet: true, priority: 5), Entry(4, webApi: true) });
        SystemConfig.SelectedUpdateServerIndex = 3;
        Assert.Equal("http://127.0.0.1:3", SystemConfig.GetServerRoot());
        SystemConfig.SelectedUpdateServerIndex = 9;
        Assert.Equal("http://127.0.0.1:3", SystemConfig.GetServerRoot());
        // An explicit, valid selection wins over the automatic choice, even for a non-intranet
        // entry.
        SystemConfig.SetSelectedServer(0);
        Assert.Equal("http://127.0.0.1:1", SystemConfig.GetServerRoot());
        Assert.Equal("http://127.0.0.1:4", SystemConfig.GetWebApiServerRoot());
    }

    [Fact]
    public void SystemConfig_SavedListIsACopyAndSurvivesReload()
    {
        var list = new List<ServerEntry> { Entry(1, webApi: true, priority: 3, intranet: true) };
        SystemConfig.SaveServerList(list);
        // Changing the caller's list after saving must not reach the saved copy, so port 1 must
        // come back after the reload.
        list[0].Port = 2;
        SystemConfig.ServerEntryList = null;
        SystemConfig.LoadServerList();
        var entry = SystemConfig.ServerEntryList.Single();
        Assert.Equal((1, true, 3, true), (entry.Port, entry.IsWebAPI, entry.Priority, entry.IsIntranet));
    }

    [Fact]
    public void SunColour_FollowsTheSunsHeight()
    {
        SceneManager.Builders["Sky"] = () => { };
        SceneManager.LoadScene("Sky");
        var sun = new GameObject("Sun");
        var light = sun.AddComponent<Light>();
        var sky = sun.AddComponent<FastSky_Sun_Color>();
        Color day = new Color(1, 1, 1), evening = new Color(1, 0.5f, 0);
        // The two colours are non-public instance fields, so reflection sets them before the first
        // frame.
        typeof(FastSky_Sun_Color).GetField("dayColour", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(sky, day);
        typeof(FastSky_Sun_Color).GetField("eveningColour", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(sky, evening);

        // A light pointing straight down, which the test treats as the sun overhead, must give
        // full intensity 5, ambient intensity 1 and the day colour.
        sun.transform.forward = new Vector3(0, -1, 0);
        PlayerLoop.RunFrame();
        Assert.Equal(5f, light.intensity, 4);
        Assert.Equal((1f, day), (RenderSettings.ambientIntensity, light.color));

        sun.transform.forward = new Vector3(1, 0, 0);
        PlayerLoop.RunFrame();
        Assert.Equal(evening, light.color);
        // A horizontal sun must switch to the evening colour with intensity 0.1 + 4.9 × 0.9⁵ ≈
        // 2.993.
        Assert.Equal(0.1f + 4.9f * MathF.Pow(0.9f, 5), light.intensity, 4);

        // A light pointing straight up must fall to the minimum intensity 0.1 and raise ambient
        // intensity to 2.5.
        sun.transform.forward = new Vector3(0, 1, 0);
        PlayerLoop.RunFrame();
        Assert.Equal((0.1f, 2.5f), (light.intensity, RenderSettings.ambientIntensity));
    }

    [Fact]
    public void TextureTiles_DrawTwoTilesAtTheRightEdge()
    {
        SceneManager.Builders["Tiles"] = () => { };
        SceneManager.LoadScene("Tiles");
        var drawing = new GameObject("Tiles").AddComponent<SimpleTextureDrawing>();
        // Two textures must be drawn in array order, which Graphics.Drawn records.
        drawing.aTextures = new[] { new RenderTexture(), new RenderTexture() };
        PlayerLoop.RunFrame();
        Assert.Equal(drawing.aTextures, Graphics.Drawn.Select(d => (RenderTexture)d.texture));
        // Each tile is 300 by 300 against the right screen edge; the second starts at y 302,
        // leaving a 2-pixel gap below the first.
        Assert.Equal(new[] { new Rect(Screen.width - 300, 0, 300, 300), new Rect(Screen.width - 300, 302, 300, 300) }, Graphics.Drawn.Select(d => d.rect));
    }
}
