// Unity 播放器替身：做宿主的那部分事——设定目录、登记 "Main" 场景的构建函数、调用 BeforeSceneLoad 方法、
// 每秒约 60 帧地跑帧，并把标准输入里逐行键入的命令当作鼠标和键盘：
//   show | click 名字 [第N个] | set 名字 [第N个] 值 | wait 秒数 | quit
// 参数：[persistentDataPath]，默认为 本地应用数据目录/StateTreasuryLauncher。
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

public static class Player
{
    static readonly string UiDir = Path.Combine(AppContext.BaseDirectory, "UI");

    public static void Main(string[] args)
    {
        Application.persistentDataPath = Path.GetFullPath(args.Length > 0 ? args[0]
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StateTreasuryLauncher"));
        Application.streamingAssetsPath = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        var quit = false;
        Application.quitting += () => quit = true;

        var input = new BlockingCollection<string>();
        new Thread(() =>
        {
            for (string line; (line = Console.ReadLine()) != null;)
                input.Add(line);
            input.CompleteAdding();
        }) { IsBackground = true }.Start();

        // Unlike Unity's player, nothing here loads a first scene; the Main scene is built only
        // once some code calls SceneManager.LoadScene("Main").
        Boot();
        var resume = DateTime.MinValue;
        while (!quit)
        {
            PlayerLoop.RunFrame();
            Thread.Sleep(16);
            if (DateTime.Now < resume)
                continue;
            if (input.TryTake(out var command))
                resume = DateTime.Now.AddSeconds(Execute(command));
            else if (input.IsCompleted)
                break;
        }
    }

    /// <summary>
    /// 登记场景构建函数，再像引擎那样按特性找到并调用 BeforeSceneLoad 方法
    /// </summary>
    public static void Boot()
    {
        SceneManager.Builders["Main"] = BuildMainScene;
        // Only types in Main's assembly are searched, while Unity runs such methods from every
        // loaded script assembly.
        var methods = typeof(Main).Assembly.GetTypes()
            .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic));
        foreach (var method in methods)
        {
            if (method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()?.loadType == RuntimeInitializeLoadType.BeforeSceneLoad)
                method.Invoke(null, null);
        }
    }

    static void BuildMainScene()
    {
        var launcher = new GameObject("Main");
        launcher.AddComponent<UIDocument>().visualTreeAsset = new VisualTreeAsset(Path.Combine(UiDir, "Main.uxml"));
        launcher.AddComponent<Main>();
        launcher.AddComponent<UniversalMetadataLoader>();

        var config = new GameObject("ConfigUI");
        config.AddComponent<UIDocument>().visualTreeAsset = new VisualTreeAsset(Path.Combine(UiDir, "Config.uxml"));
        // Only RowTemplate is filled here, while Unity's serializer restores every serialized
        // field of every component from the scene.
        var configUI = config.AddComponent<ConfigUI>();
        // 像引擎的序列化器那样填入 [SerializeField] 字段
        typeof(ConfigUI).GetField("RowTemplate", BindingFlags.Instance | BindingFlags.NonPublic)
            .SetValue(configUI, new VisualTreeAsset(Path.Combine(UiDir, "ServerRow.uxml")));
    }

    /// <summary>
    /// 执行一条键入的命令，返回之后要等待的秒数
    /// </summary>
    public static double Execute(string command)
    {
        var words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
            return 0;
        var nth = words.Length > 3 || (words.Length == 3 && words[0] == "click") ? int.Parse(words[2]) : 1;
        switch (words[0])
        {
            case "show":
                Console.Write(Show());
                break;
            case "click":
                (Find(words[1], nth) as Button)?.Click();
                break;
            case "set":
                var field = Find(words[1], nth);
                if (field is TextField text)
                    text.value = words[^1];
                else if (field is Toggle toggle)
                    toggle.value = bool.Parse(words[^1]);
                break;
            case "wait":
                return double.Parse(words[1], CultureInfo.InvariantCulture);
            case "quit":
                Application.Quit();
                break;
            default:
                Console.WriteLine($"未知命令: {command}");
                break;
        }
        return 0;
    }

    /// <summary>
    /// 用户看到的内容：每个显示中的有名元素及其文字或值，禁用的按钮和选中的行另有标记
    /// </summary>
    static string Show()
    {
        var text = new StringBuilder();
        foreach (var e in Displayed().Where(e => e.name != null))
        {
            var value = e switch
            {
                TextElement t => t.text,
                TextField f => f.value,
                Toggle g => g.value.ToString(),
                ProgressBar p => p.value.ToString("F0"),
                _ => null
            };
            text.Append(e.name);
            if (value != null)
                text.Append(": ").Append(value.TrimEnd('\n').Replace("\n", " | "));
            if (e is Button && !e.enabledInHierarchy)
                text.Append(" [禁用]");
            if (e.ClassListContains("row-selected"))
                text.Append(" [选中]");
            text.AppendLine();
        }
        return text.ToString();
    }

    public static VisualElement Find(string name, int nth = 1) => Displayed().Where(e => e.name == name).ElementAtOrDefault(nth - 1);

    static IEnumerable<VisualElement> Displayed() =>
        Object.FindObjectsOfType<UIDocument>().SelectMany(d => Displayed(d.rootVisualElement));

    static IEnumerable<VisualElement> Displayed(VisualElement e) => e.style.display == DisplayStyle.None
        ? Enumerable.Empty<VisualElement>()
        : e.Children().SelectMany(Displayed).Prepend(e);
}
