/*
 * Drives the launcher screen. Before any scene loads it forces the Main scene. On Start it builds
 * server URL prefixes from SystemConfig and loads AOT metadata through the UniversalMetadataLoader
 * on the same object. The update button runs the YooAsset pipeline: an optional speed test, then
 * deriving CdnRoot, initializing the package, requesting the version, loading the manifest and
 * downloading files, with each operation polled by WaitOperationAsync. The start button reuses
 * CdnRoot to fetch, load and enter the hot-update assemblies by reflection, so it depends on an
 * update having run first. Buttons are disabled during each path and re-enabled according to its
 * outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using HybridCLR;
using UnityEngine;
using UnityEngine.Networking;
using YooAsset;
using UnityEngine.UIElements;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;

public class Main:LocalUIBase
{
    /// <summary>
    /// Runs before any scene is loaded, so starting play from another scene is redirected to the
    /// scene named exactly "Main".
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void InitializeGameEntryPoint()
    {
        GameLogger.Init();
        string targetScene = "Main";
        if (SceneManager.GetActiveScene().name != targetScene)
        {
            Debug.Log($"[EntryPoint] 检测到非初始场景，正在强制跳转至 {targetScene}...");
            SceneManager.LoadScene(targetScene);
        }
    }

    /// <summary>
    ///  默认的资源包名
    /// </summary>
    [SerializeField] private string _currentPackageName = "DefaultPackage";

    /// <summary>
    /// 服务器域名前缀列表
    /// </summary>
    public List<string> ServerBaseUrlList = new List<string>();
    /// <summary>
    /// YooAsset 热更资源在服务器上的目录名
    /// </summary>
    string YooAssetPrefix ="YooAsset";
    
    /// <summary>
    /// Set only in UpdateClicked, as server root + "/YooAsset/" + platform name. InitPackageAsync
    /// and LaunchGameLogic both build URLs from it, so it stays null until an update has been
    /// attempted.
    /// </summary>
    string CdnRoot;
    /// <summary>
    /// 热更列表
    /// </summary>
    private static readonly List<string> HotUpdateDllList = new List<string> {
        "StateTreasuryPacket.dll",
        "StateTreasuryModel.dll",
        "HotUpdate.dll", 
    };

    /// <summary>
    /// As async void, any exception from LoadServerList or the metadata load reaches no caller.
    /// Each server entry becomes a prefix made of protocol and domain with a trailing slash.
    /// </summary>
    private async void Start()
    {
        // 初始化系统配置
        SystemConfig.LoadServerList();
        ServerBaseUrlList.Clear();
        foreach (var item in SystemConfig.ServerEntryList)
        {
            ServerBaseUrlList.Add(item.Protocal + item.DomainName+"/");
        }
        // The metadata loader is optional; without the component, AOT metadata loading is skipped
        // without any log.
        MetaLoader = GetComponent<UniversalMetadataLoader>();
        if (MetaLoader != null)
        {
            await MetaLoader.StartLoadProcess();
        }
    }

    UniversalMetadataLoader MetaLoader;

    /// <summary>
    /// Holds the YooAsset operation currently awaited by WaitOperationAsync. While it is set,
    /// Update copies its status into lblStatus every frame.
    /// </summary>
    AsyncOperationBase Op;
    void Update()
    {
        if (Op!=null)
        {
            lblStatus.text = Op.Status.ToString();
        }
    }

    private Button btnUpdate;
    private Button btnExit;
    private Button btnStart;
    private Button btnConfig;
    private ConfigUI _configUI;
    private Label lblStatus;
    private ProgressBar pbDownload;
    private VisualElement controlPanel;
    
    ResourcePackage _package;

    /// <summary>
    /// Elements are found by name under Root. btnUpdate, btnExit and btnStart are used without null
    /// checks, so the layout must contain them, while btnConfig is optional.
    /// </summary>
    public override void OnEnable()
    {
        base.OnEnable();
        btnUpdate = Root.Q<Button>("btnUpdate");
        btnExit = Root.Q<Button>("btnExit");
        btnStart = Root.Q<Button>("btnStart");
        btnStart.clicked += StartGame;
        btnConfig = Root.Q<Button>("btnConfig");
        // Searched in the scene once and cached; if no ConfigUI exists, the config button does
        // nothing.
        if (_configUI == null)
            _configUI = FindObjectOfType<ConfigUI>();
        if (btnConfig != null)
        {
            btnConfig.clicked += () => { _configUI?.Show(); };
        }
        lblStatus = Root.Q<Label>("lblStatus");
        pbDownload = Root.Q<ProgressBar>("pbDownload");
        controlPanel = Root.Q<VisualElement>("controlPanel");
        btnUpdate.clicked += UpdateClicked;
        btnExit.clicked += () => { Application.Quit(); };
    }

    //更新按钮事件
    private async void UpdateClicked()
    {
        // Ignores clicks that arrive while an update is already running, because the button is
        // disabled for the whole run.
        if (!btnUpdate.enabledSelf)
            return;
        
        //更新流程中禁用资源更新按钮
        btnUpdate.SetEnabled(false);
        if (btnConfig != null) btnConfig.SetEnabled(false);
        // The finally block uses this to choose which buttons come back. On success Start is
        // enabled and Update stays disabled. Any early return or exception re-enables Update so
        // the user can retry.
        bool updateCompleted = false;
        try
        {
            // ==========检查更新之前先执行测速（用户勾选了自动测速）==========
            if (SystemConfig.AutoSpeedTest)
            {
                lblStatus.text = "正在测速服务器...";
                // Runs before CdnRoot is built, so a server chosen by the test is what
                // GetServerRoot returns. Failures inside the test are caught there and do not stop
                // the update.
                await RunSpeedTestOnCheckUpdate();
            }

            //初始化YooAsset资源系统
            CdnRoot = SystemConfig.GetServerRoot() + "/" + YooAssetPrefix + "/" + SystemConfig.GetPlatformName();
            lblStatus.text = "正在初始化资源系统...";
            // 1. 初始化YooAssets
            YooAssets.Initialize();
            
            // 2. 创建/获取资源包
            if (!YooAssets.TryGetPackage(_currentPackageName, out _package))
            {
                _package = YooAssets.CreatePackage(_currentPackageName);
            }

            // 初始化资源包
            var initOperation = InitPackageAsync();
            // Each stage returns early on timeout, failure or exception, leaving updateCompleted
            // false. WaitOperationAsync has already written the timeout or failure reason to
            // lblStatus.
            if (!await WaitOperationAsync(initOperation, "资源初始化"))
                return;
            // 获取服务器远端资源文件版本信息清单
            var versionOperation = _package.RequestPackageVersionAsync();
            if (!await WaitOperationAsync(versionOperation, "获取版本"))
                return;
            // 更新资源清单
            var packageVersion = versionOperation.PackageVersion;
            var manifestOptions = new LoadPackageManifestOptions(packageVersion, 60);
            var manifestOperation = _package.LoadPackageManifestAsync(manifestOptions);
            if (!await WaitOperationAsync(manifestOperation, "更新清单"))
                return;
            // 开始文件更新，将远端资源文件下载到本地
            if (!await Download()) 
                return;

            lblStatus.text = "检查更新全部完成！";
            updateCompleted = true;
        }
        finally
        {
            // 恢复UI状态
            if (updateCompleted)
            {
                btnStart.SetEnabled(true);
                if (btnConfig != null) btnConfig.SetEnabled(true);
            }
            else
            {
                btnUpdate.SetEnabled(true);
                if (btnConfig != null) btnConfig.SetEnabled(true);
            }
        }
    }


    /// <summary>
    /// Polls op every 50 ms until it is done or timeoutMs is reached. Only the requested delays are
    /// counted, so the real elapsed time can be longer. With the default 15000 it gives up after
    /// 300 polls. Returns false on timeout, on a status other than Succeed, or on an exception. In
    /// finally, Op is cleared only if no later call has replaced it.
    /// </summary>
    private async Task<bool> WaitOperationAsync(AsyncOperationBase op, string actionName, int timeoutMs = 15000)
    {
        Op = op;
        Debug.Log($"[Process] 开始执行: {actionName}...");

        try
        {
            int waited = 0;

            while (!op.IsDone)
            {
                if (waited >= timeoutMs)
                {
                    Debug.LogError($"[Timeout] {actionName} 超时！");
                    lblStatus.text = $"{actionName} 超时";
                    return false;
                }

                await Task.Delay(50);
                waited += 50;
            }

            if (op.Status != EOperationStatus.Succeed)
            {
                Debug.LogError($"[Failed] {actionName} 失败: {op.Error}");
                lblStatus.text = $"{actionName} 失败";
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            Debug.LogError($"[Exception] {actionName} 异常: {ex.Message}");
            return false;
        }
        finally
        {
            // 统一清理，防止状态残留
            if (Op == op)
                Op = null;
        }
    }

    /// <summary>
    /// Sets up host play mode with only a sandbox cache file system under
    /// persistentDataPath/CacheFiles. The remote service lists CdnRoot first and a fixed fallback
    /// host second. Requires CdnRoot and _package to be set, which UpdateClicked does beforehand.
    /// </summary>
    private InitializePackageOperation InitPackageAsync()
    {
        string domesticCdnUrl = "https://cdn.statetreasury.example/YooAsset/" + SystemConfig.GetPlatformName();

        var remoteService = new RemoteService(CdnRoot, domesticCdnUrl);
        var cacheFileSystemParams = FileSystemParameters.CreateDefaultSandboxFileSystemParameters(
            remoteService,
            Path.Combine(Application.persistentDataPath, "CacheFiles"));

        cacheFileSystemParams.AddParameter(EFileSystemParameter.FILE_VERIFY_LEVEL, EFileVerifyLevel.Low);

        var createParameters = new HostPlayModeOptions
        {
            BuiltinFileSystemParameters = null,
            CacheFileSystemParameters = cacheFileSystemParams,
        };

        return _package.InitializePackageAsync(createParameters);
    }

    /// <summary>
    /// Downloads whatever the loaded manifest still needs, with up to 10 files at once and 3
    /// retries per failure. Returns true at once when nothing is missing; in that case no handlers
    /// run and pbDownload is not touched.
    /// </summary>
    private async Task<bool> Download()
    {
        int downloadingMaxNum = 10;
        int failedTryAgain = 3;
        var downloaderOptions = new ResourceDownloaderOptions(downloadingMaxNum, failedTryAgain);
        var downloader = _package.CreateResourceDownloader(downloaderOptions);

        if (downloader.TotalDownloadCount == 0)
        {
            return true;
        }

        // Handlers are attached before StartDownload so that the first events are received.
        downloader.DownloadCompleted += OnDownloadFinishFunction;
        downloader.DownloadError += OnDownloadErrorFunction;
        downloader.DownloadProgressChanged += OnDownloadUpdateFunction;
        downloader.DownloadFileStarted += OnDownloadFileBeginFunction;
        downloader.StartDownload();
        await downloader;

        if (downloader.Status == EOperationStatus.Succeed)
        {
            return true;
        }
        else
        {
            lblStatus.text = $"资源下载失败：{downloader.Error}";
            Debug.LogError($"[Download] 资源下载失败: {downloader.Error}");
            return false;
        }
    }

    void OnDownloadFinishFunction(DownloadCompletedEventArgs data)
    {
        if (data.Succeeded)
            lblStatus.text = "下载完成";
    }

    void OnDownloadErrorFunction(DownloadErrorEventArgs data)
    {
    }

    void OnDownloadFileBeginFunction(DownloadFileStartedEventArgs data)
    {
    }

    /// <summary>
    /// Converts byte counts to MB text and turns the 0–1 Progress into the bar's percentage, e.g.
    /// 0.25 becomes 25.
    /// </summary>
    void OnDownloadUpdateFunction(DownloadProgressChangedEventArgs data)
    {
        lblStatus.text = "更新下载中，一共" + FormatBytes(data.TotalDownloadBytes) + "，已下载" + FormatBytes(data.CurrentDownloadBytes);
        pbDownload.value = data.Progress * 100;
    }
    /// <summary>
    /// All buttons are disabled synchronously, before the async launch begins, so a second click
    /// cannot start another load. LaunchGameLogic re-enables them only if entering the game fails.
    /// </summary>
    private void StartGame()
    {
        // 禁用启动按钮，防止重复点击
        btnStart.SetEnabled(false);
        // 禁用更新按钮，防止重复点击
        btnUpdate.SetEnabled(false);
        if (btnConfig != null) btnConfig.SetEnabled(false);
        LaunchGameLogic();
    }

    /// <summary>
    /// loaded becomes true only after GameEntry.LoadGame has been invoked. Every other path,
    /// including an early return, lets finally restore the buttons.
    /// </summary>
    private async void LaunchGameLogic()
    {
        lblStatus.text = "正在加载热更新逻辑，请稍候";
        string dllRoot = CdnRoot + "/";
        Assembly hotUpdateAssembly = null;
        bool loaded = false;

        try
        {
            foreach (var dllName in HotUpdateDllList)
            {
                byte[] dllBytes = await DownloadDllBytes(dllRoot + dllName);
                // A missing DLL aborts the whole launch. Assemblies loaded earlier in the loop
                // stay loaded, and a retry loads them again.
                if (dllBytes == null)
                {
                    lblStatus.text = $"热更组件下载失败：{dllName}";
                    return;
                }

                string pdbName = Path.ChangeExtension(dllName, ".pdb");
                // The PDB is optional. A null result still logs a download error, but only means
                // stack traces lose line numbers.
                byte[] pdbBytes = await DownloadDllBytes(dllRoot + pdbName);

                Assembly assembly;
                if (pdbBytes != null)
                {
                    assembly = Assembly.Load(dllBytes, pdbBytes);
                    Debug.Log($"[HotUpdate] 已加载 {dllName}（含 pdb 符号）");
                }
                else
                {
                    assembly = Assembly.Load(dllBytes);
                    Debug.LogWarning($"[HotUpdate] {dllName} 未找到 {pdbName}，堆栈将无行号");
                }

                if (dllName == "HotUpdate.dll")
                    hotUpdateAssembly = assembly;
            }

            if (hotUpdateAssembly != null)
            {
                var bootstrapType = hotUpdateAssembly.GetType("Evridex.OptiWater.Underwater.OptiWaterUnderwaterBootstrap");
                if (bootstrapType != null)
                {
                    var registerMethod = bootstrapType.GetMethod("Register");
                    // Register is looked up by name and invoked with a null target and no
                    // arguments, so it must be static and parameterless. If the method is missing,
                    // the step is skipped silently.
                    registerMethod?.Invoke(null, null);
                }
                else
                {
                    Debug.LogError("[HotUpdate] 找不到 OptiWaterUnderwaterBootstrap 类型，水下后处理未挂载");
                }

                var shadowBootstrapType = hotUpdateAssembly.GetType("PerObjectShadow.PerObjectShadowBootstrap");
                if (shadowBootstrapType != null)
                {
                    var shadowRegisterMethod = shadowBootstrapType.GetMethod("Register");
                    shadowRegisterMethod?.Invoke(null, null);
                }
                else
                {
                    Debug.LogError("[HotUpdate] 找不到 PerObjectShadowBootstrap 类型，单物体阴影未挂载");
                }
            }

            // Resolved through an assembly-qualified name rather than from hotUpdateAssembly, so
            // it runs even when HotUpdate.dll was not matched above.
            var gameEntryType = Type.GetType("GameEntry, HotUpdate");
            if (gameEntryType != null)
            {
                var loadGameMethod = gameEntryType.GetMethod("LoadGame");
                loadGameMethod?.Invoke(null, null);
                // Set only after Invoke returns. An exception thrown inside LoadGame goes to the
                // catch and leaves loaded false.
                loaded = true;
            }
            else
            {
                Debug.LogError("[HotUpdate] 加载完 DLL 后仍找不到 GameEntry 类型");
            }
        }
        catch (Exception ex)
        {
            Debug.LogError($"[HotUpdate] 进入游戏失败: {ex.Message}");
            lblStatus.text = $"进入游戏失败：{ex.Message}";
        }
        finally
        {
            if (!loaded)
            {
                btnStart.SetEnabled(true);
                btnUpdate.SetEnabled(true);
                if (btnConfig != null) btnConfig.SetEnabled(true);
            }
        }
    }
    /// <summary>
    /// Sends a GET with a 10 second timeout and yields until the request is done. Returns the body
    /// bytes, or null on any non-success result, such as an HTTP error or a timeout.
    /// </summary>
    private async Task<byte[]> DownloadDllBytes(string file)
    {
        Debug.Log($"[HotUpdate] 正在下载 DLL: {file}");
        using (UnityWebRequest request = UnityWebRequest.Get(file))
        {
            request.timeout = 10;
            var operation = request.SendWebRequest();

            while (!operation.isDone)
            {
                await Task.Yield();
            }

            if (request.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError($"[HotUpdate] DLL 下载失败: {request.error}");
                return null;
            }

            return request.downloadHandler.data;
        }
    }

    string FormatBytes(long bytes)
    {
        // Uses binary megabytes with two decimals, e.g. 1572864 bytes gives "1.50 MB".
        double megaBytes = bytes / 1024d / 1024d;
        return $"{megaBytes:F2} MB";
    }
    
        // ========== 检查更新前的服务器测速 ==========
    private async Task RunSpeedTestOnCheckUpdate()
    {
        try
        {
            var allServers = SystemConfig.ServerEntryList;

            // 服务器测速
            var updateTask = ServerSpeedTester.TestCategoryAsync(allServers, (ServerEntry e) =>
            {
                return !e.IsWebAPI;
            }, 5, (string msg) => { Debug.Log($"[SpeedTest][下载服] {msg}"); });

            var loginTask = ServerSpeedTester.TestCategoryAsync(allServers, (ServerEntry e) =>
            {
                return e.IsWebAPI;
            }, 5, (string msg) => { Debug.Log($"[SpeedTest][登录服] {msg}"); });

            await Task.WhenAll(updateTask, loginTask);

            int bestUpdate = updateTask.Result;
            int bestLogin = loginTask.Result;

            // 写入内存
            if (bestUpdate >= 0)
            {
                SystemConfig.SetSelectedServer(bestUpdate);
            }

            if (bestLogin >= 0)
            {
                SystemConfig.SetSelectedServer(bestLogin);
            }

            // 标记已完成测速（只有下载服测速成功才算完成）
            SystemConfig.HasSpeedTested = bestUpdate >= 0;
            Debug.Log($"[SpeedTest] 检查更新前强制测速完成：下载服={bestUpdate}，登录服={bestLogin}，HasSpeedTested={SystemConfig.HasSpeedTested}");
        }
        catch (Exception ex)
        {
            Debug.LogError($"[SpeedTest] 检查更新前强制测速异常: {ex.Message}");
            // 测速失败不阻塞资源初始化，使用已有默认服务器继续
        }
    }
}

/// <summary>
/// Supplies YooAsset with two URLs per file, the default host first and the fallback second, each
/// joined with a slash. For example, hosts A and B with file f give A/f, then B/f.
/// </summary>
public class RemoteService : IRemoteService
{
    private readonly string _defaultHostServer;
    private readonly string _fallbackHostServer;

    public RemoteService(string defaultHostServer, string fallbackHostServer)
    {
        _defaultHostServer = defaultHostServer;
        _fallbackHostServer = fallbackHostServer;
    }

    IReadOnlyList<string> IRemoteService.GetRemoteUrls(string fileName)
    {
        List<string> urls = new List<string>();
        urls.Add(_defaultHostServer + "/" + fileName);
        urls.Add(_fallbackHostServer + "/" + fileName);
        return urls;
    }
}
