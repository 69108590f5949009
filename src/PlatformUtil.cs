/*
 * Turns Application.platform into a fixed directory-name string; a platform without its own case
 * gets the enum member's name as given by ToString.
 */
using UnityEngine;

public static class PlatformUtil
{
    /// <summary>
    /// CDN 和 StreamingAssets/AOTMeta 下的平台目录名；编辑器按对应的独立平台处理
    /// </summary>
    public static string GetName()
    {
        return Application.platform switch
        {
            RuntimePlatform.WindowsPlayer or RuntimePlatform.WindowsEditor => "StandaloneWindows64",
            RuntimePlatform.OSXPlayer or RuntimePlatform.OSXEditor => "StandaloneOSX",
            RuntimePlatform.LinuxPlayer or RuntimePlatform.LinuxEditor => "StandaloneLinux64",
            RuntimePlatform.Android => "Android",
            RuntimePlatform.IPhonePlayer => "iOS",
            RuntimePlatform.WebGLPlayer => "WebGL",
            _ => Application.platform.ToString()
        };
    }
}
