// 游戏热更代码的替身：不是游戏本身，只让玩家从日志看到两个 Register 和 LoadGame 已被调用。
using UnityEngine;

public static class GameEntry
{
    public static void LoadGame() => Debug.Log("[GameEntry] LoadGame：已进入游戏");
}

namespace Evridex.OptiWater.Underwater
{
    public static class OptiWaterUnderwaterBootstrap
    {
        public static void Register() => Debug.Log("[OptiWaterUnderwaterBootstrap] Register：水下后处理已挂载");
    }
}

namespace PerObjectShadow
{
    public static class PerObjectShadowBootstrap
    {
        public static void Register() => Debug.Log("[PerObjectShadowBootstrap] Register：单物体阴影已挂载");
    }
}
