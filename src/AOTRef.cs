using System;
using System.Collections.Generic;
using LiteNetLib;
using UnityEngine;

/// <summary>
/// ios的ref类型
/// </summary>
public class AOTRef : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {
    }

    /// <summary>
    /// Never called. The references keep these generic instantiations and the network type in the
    /// ahead-of-time build so that hot-update code can use them.
    /// </summary>
    private void iOSRef()
    {
        GC.KeepAlive(new List<int>());
        GC.KeepAlive(new Dictionary<int, object>());
        GC.KeepAlive(typeof(NetManager));
    }
}
