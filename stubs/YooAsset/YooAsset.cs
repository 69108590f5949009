// YooAsset 替代品：只有 Main 调用的成员，经 HTTP 和文件系统真正取版本、清单，下载资源包到缓存目录。
// 格式是本替代品自有的：<包名>.version 的内容是版本号；<包名>_<版本>.json 列出每个资源包，
// 如 [{"Name":"ui.bundle","Size":128}]。校验级别 Low：缓存文件缺失或大小不符就重新下载。
// 操作在调用线程（帧线程）上开始，await 之后经 SynchronizationContext 回到帧线程；失败不抛异常，只置 Status 和 Error。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace YooAsset
{
    public enum EOperationStatus { None, Processing, Succeed, Failed }

    public enum EFileSystemParameter { FILE_VERIFY_LEVEL }

    public enum EFileVerifyLevel { Low }

    public interface IRemoteService
    {
        /// <summary>
        /// 按尝试顺序给出文件的下载地址：主地址在前，备用地址在后
        /// </summary>
        IReadOnlyList<string> GetRemoteUrls(string fileName);
    }

    public static class YooAssets
    {
        static readonly Dictionary<string, ResourcePackage> Packages = new Dictionary<string, ResourcePackage>();
        static bool _initialized;

        public static void Initialize() => _initialized = true;

        public static ResourcePackage CreatePackage(string packageName)
        {
            if (!_initialized)
                throw new InvalidOperationException("YooAssets 尚未初始化");
            // A name that is already in use silently replaces the earlier package in this stub,
            // whereas YooAsset throws when a package with that name already exists.
            return Packages[packageName] = new ResourcePackage(packageName);
        }

        public static bool TryGetPackage(string packageName, out ResourcePackage package) => Packages.TryGetValue(packageName, out package);
    }

    public class FileSystemParameters
    {
        internal IRemoteService Remote;
        internal string Root;
        internal readonly Dictionary<EFileSystemParameter, object> Parameters = new Dictionary<EFileSystemParameter, object>();

        public static FileSystemParameters CreateDefaultSandboxFileSystemParameters(IRemoteService remoteService, string packageRoot) =>
            new FileSystemParameters { Remote = remoteService, Root = packageRoot };

        public void AddParameter(EFileSystemParameter name, object value) => Parameters[name] = value;
    }

    public class HostPlayModeOptions
    {
        public FileSystemParameters BuiltinFileSystemParameters { get; set; }
        public FileSystemParameters CacheFileSystemParameters { get; set; }
    }

    public class LoadPackageManifestOptions
    {
        internal readonly string PackageVersion;
        internal readonly int TimeoutSeconds;

        public LoadPackageManifestOptions(string packageVersion, int timeout)
        {
            PackageVersion = packageVersion;
            TimeoutSeconds = timeout;
        }
    }

    public class ResourceDownloaderOptions
    {
        internal readonly int DownloadingMaxNumber;
        internal readonly int FailedTryAgain;

        public ResourceDownloaderOptions(int downloadingMaxNumber, int failedTryAgain)
        {
            DownloadingMaxNumber = downloadingMaxNumber;
            FailedTryAgain = failedTryAgain;
        }
    }

    internal class BundleInfo
    {
        public string Name { get; set; }
        public long Size { get; set; }
    }

    public abstract class AsyncOperationBase
    {
        readonly TaskCompletionSource _done = new TaskCompletionSource();
        public EOperationStatus Status { get; private set; }
        public string Error { get; private set; }
        public bool IsDone => _done.Task.IsCompleted;

        public TaskAwaiter GetAwaiter() => _done.Task.GetAwaiter();

        internal async void Run(Func<Task> work)
        {
            Status = EOperationStatus.Processing;
            try
            {
                await work();
                Status = EOperationStatus.Succeed;
            }
            catch (Exception ex)
            {
                Status = EOperationStatus.Failed;
                Error = ex.Message;
            }
            _done.SetResult();
        }
    }

    public class InitializePackageOperation : AsyncOperationBase { }

    public class RequestPackageVersionOperation : AsyncOperationBase
    {
        public string PackageVersion { get; internal set; }
    }

    public class LoadPackageManifestOperation : AsyncOperationBase { }

    public class ResourcePackage
    {
        static readonly HttpClient Http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        readonly string _packageName;
        FileSystemParameters _cache;
        List<BundleInfo> _bundles;

        internal ResourcePackage(string packageName) => _packageName = packageName;

        public InitializePackageOperation InitializePackageAsync(HostPlayModeOptions options)
        {
            // Only the cache parameters are kept in this stub; BuiltinFileSystemParameters and
            // every value added with AddParameter are never read, whereas YooAsset's host play
            // mode also sets up a built-in file system from BuiltinFileSystemParameters.
            _cache = options.CacheFileSystemParameters;
            var op = new InitializePackageOperation();
            op.Run(() => Task.FromResult(Directory.CreateDirectory(_cache.Root)));
            return op;
        }

        public RequestPackageVersionOperation RequestPackageVersionAsync()
        {
            var op = new RequestPackageVersionOperation();
            op.Run(async () => op.PackageVersion = Encoding.UTF8.GetString(await Fetch(_packageName + ".version", 60)).Trim());
            return op;
        }

        public LoadPackageManifestOperation LoadPackageManifestAsync(LoadPackageManifestOptions options)
        {
            var op = new LoadPackageManifestOperation();
            op.Run(async () =>
            {
                var json = await Fetch($"{_packageName}_{options.PackageVersion}.json", options.TimeoutSeconds);
                _bundles = JsonSerializer.Deserialize<List<BundleInfo>>(json) ?? throw new InvalidDataException("清单为空");
            });
            return op;
        }

        public ResourceDownloaderOperation CreateResourceDownloader(ResourceDownloaderOptions options) =>
            new ResourceDownloaderOperation(this, _bundles.Where(b => !IsCached(b)).ToList(), options);

        bool IsCached(BundleInfo bundle)
        {
            var file = new FileInfo(CachePath(bundle));
            return file.Exists && file.Length == bundle.Size;
        }

        internal string CachePath(BundleInfo bundle) => Path.Combine(_cache.Root, bundle.Name);

        /// <summary>
        /// 依次尝试 IRemoteService 给出的地址，全部失败时抛出汇总的错误
        /// </summary>
        internal async Task<byte[]> Fetch(string fileName, int timeoutSeconds)
        {
            var errors = new List<string>();
            foreach (var url in _cache.Remote.GetRemoteUrls(fileName))
            {
                try
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
                    return await Http.GetByteArrayAsync(url, cts.Token);
                }
                catch (Exception ex)
                {
                    errors.Add($"{url}: {ex.Message}");
                }
            }
            throw new IOException(string.Join("; ", errors));
        }
    }

    public class DownloadFileStartedEventArgs { }

    public class DownloadErrorEventArgs { }

    public class DownloadProgressChangedEventArgs
    {
        public long TotalDownloadBytes { get; init; }
        public long CurrentDownloadBytes { get; init; }
        public float Progress { get; init; }
    }

    public class DownloadCompletedEventArgs
    {
        public bool Succeeded { get; init; }
    }

    public class ResourceDownloaderOperation : AsyncOperationBase
    {
        readonly ResourcePackage _package;
        readonly List<BundleInfo> _bundles;
        readonly ResourceDownloaderOptions _options;
        readonly long _totalBytes;
        long _currentBytes;

        public event Action<DownloadFileStartedEventArgs> DownloadFileStarted;
        public event Action<DownloadProgressChangedEventArgs> DownloadProgressChanged;
        public event Action<DownloadErrorEventArgs> DownloadError;
        public event Action<DownloadCompletedEventArgs> DownloadCompleted;

        internal ResourceDownloaderOperation(ResourcePackage package, List<BundleInfo> bundles, ResourceDownloaderOptions options)
        {
            _package = package;
            _bundles = bundles;
            _options = options;
            _totalBytes = bundles.Sum(b => b.Size);
        }

        public int TotalDownloadCount => _bundles.Count;

        /// <summary>
        /// 最多同时下载 DownloadingMaxNumber 个，单个失败后最多重试 FailedTryAgain 次
        /// </summary>
        public void StartDownload() => Run(async () =>
        {
            using var slots = new SemaphoreSlim(_options.DownloadingMaxNumber);
            try
            {
                await Task.WhenAll(_bundles.Select(b => Download(b, slots)));
            }
            catch
            {
                DownloadCompleted?.Invoke(new DownloadCompletedEventArgs { Succeeded = false });
                throw;
            }
            DownloadCompleted?.Invoke(new DownloadCompletedEventArgs { Succeeded = true });
        });

        async Task Download(BundleInfo bundle, SemaphoreSlim slots)
        {
            await slots.WaitAsync();
            try
            {
                DownloadFileStarted?.Invoke(new DownloadFileStartedEventArgs());
                for (var attempt = 0; ; attempt++)
                {
                    try
                    {
                        var data = await _package.Fetch(bundle.Name, 60);
                        if (data.Length != bundle.Size)
                            throw new InvalidDataException($"{bundle.Name} 大小 {data.Length}，清单为 {bundle.Size}");
                        await File.WriteAllBytesAsync(_package.CachePath(bundle), data);
                        break;
                    }
                    catch when (attempt < _options.FailedTryAgain)
                    {
                    }
                    catch
                    {
                        DownloadError?.Invoke(new DownloadErrorEventArgs());
                        throw;
                    }
                }
                _currentBytes += bundle.Size;
                DownloadProgressChanged?.Invoke(new DownloadProgressChangedEventArgs
                {
                    TotalDownloadBytes = _totalBytes,
                    CurrentDownloadBytes = _currentBytes,
                    Progress = _totalBytes == 0 ? 1 : (float)_currentBytes / _totalBytes
                });
            }
            finally
            {
                slots.Release();
            }
        }
    }
}
