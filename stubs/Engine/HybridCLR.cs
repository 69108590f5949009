// HybridCLR 替身：补充 AOT 元数据是 Unity IL2CPP 运行时的功能，在 .NET 上没有意义。
// 这里只检查字节是否为 .NET 程序集映像：是则答 OK，否则答 BAD_IMAGE。
using System;
using System.IO;
using System.Reflection.PortableExecutable;

namespace HybridCLR
{
    public enum HomologousImageMode { SuperSet }

    public enum LoadImageErrorCode { OK, BAD_IMAGE }

    public static class RuntimeApi
    {
        /// <summary>
        /// mode is ignored here; HybridCLR uses it to choose how the image is matched.
        /// </summary>
        public static LoadImageErrorCode LoadMetadataForAOTAssembly(byte[] dllBytes, HomologousImageMode mode)
        {
            try
            {
                using var reader = new PEReader(new MemoryStream(dllBytes));
                return reader.HasMetadata ? LoadImageErrorCode.OK : LoadImageErrorCode.BAD_IMAGE;
            }
            catch (BadImageFormatException)
            {
                return LoadImageErrorCode.BAD_IMAGE;
            }
        }
    }
}
