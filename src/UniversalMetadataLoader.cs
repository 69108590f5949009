/*
 * Loads HybridCLR supplementary metadata for a fixed list of AOT assemblies from
 * StreamingAssets/AOTMeta/<platform>/<name>.bytes, and is called from Main.Start. A missing file
 * is logged and skipped, and the result code of each load is logged but never acted on.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using HybridCLR;
using UnityEngine.Networking; // 必须引用

public class UniversalMetadataLoader : MonoBehaviour
{
    // AOT 元数据列表
    private static List<string> AOTMetaDlls = new List<string> {
        "mscorlib", "System", "System.Core", "UnityEngine.CoreModule","LiteNetLib"
    };
    
    private static string GetStripPlatformDir() => PlatformUtil.GetName();

    /// <summary>
    /// Contains no await, so despite being async it runs to completion synchronously inside
    /// Main.Start, reading each file with a blocking call.
    /// </summary>
    public async System.Threading.Tasks.Task StartLoadProcess()
    {
        string platform = GetStripPlatformDir();
        
        foreach (var dllName in AOTMetaDlls)
        {
            string fileName = dllName + ".bytes";
            byte[] processedData = null;

            // 加载资源
            string localPath = Path.Combine(Application.streamingAssetsPath, "AOTMeta", platform, fileName);
            if (File.Exists(localPath))
            {
                processedData = File.ReadAllBytes(localPath);
            }
            else
            {
                Debug.LogError($"[Metadata] AOTMeta 文件缺失 ({Application.platform}): {localPath}");
            }

            if (processedData != null)
            {
                // SuperSet mode accepts metadata that is a superset of the stripped AOT assembly.
                LoadImageErrorCode err = RuntimeApi.LoadMetadataForAOTAssembly(
                    processedData,
                    HomologousImageMode.SuperSet
                );
                Debug.Log($"[Metadata] 加载 {dllName} 结果: {err}");
            }
        }
    }
}
