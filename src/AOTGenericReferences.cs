using System.Collections.Generic;
using UnityEngine;

// 该类用于提供AOT反射的元数据，该类内容不会被执行
// 1. 为了解决使用C#泛型+HybridCLR的AOT泛型的场景
// 2. 为了解决C#高级语法功能（LINQ、foreach等）+HybridCLR的AOT泛型的场景

// 使用AOT泛型的场景：
// 1. 值类型泛型，如EventHandler<int>、Action<int>。
// 2. 泛型传的第1个模板参数是值类型，如Dictionary<Int, string>
// 3. 泛型传的最后1个模板参数是值类型，如Dictionary<string, int>
public class AOTGenericReferences : MonoBehaviour
{
    // {{ AOT assemblies
    public static readonly IReadOnlyList<string> PatchedAOTAssemblyList = new List<string>
    {
        "Newtonsoft.Json.dll",
        "System.Core.dll",
        "Unity.RenderPipelines.Core.Runtime.dll",
        "Unity.RenderPipelines.Universal.Runtime.dll",
        "UnityEngine.CoreModule.dll",
        "UnityEngine.JSONSerializeModule.dll",
        "UnityEngine.UIElementsModule.dll",
        "YooAsset.dll",
        "mscorlib.dll",
    };
    // }}

    public void RefMethods()
    {
    }
}
