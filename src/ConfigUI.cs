/*
 * Runs an in-game server settings panel. It edits a working copy of the saved server list in a UI
 * Toolkit view, saves it through SystemConfig, and lets the user pick or speed-test download
 * servers (IsWebAPI false) and login servers (IsWebAPI true) separately. Setup looks up the named
 * elements once, clones the stored list into _entries and wires the buttons. RebuildList then
 * builds one row per entry from the UXML template, and each row's callbacks write edits straight
 * back into _entries. Row indices are positions in _entries, so adding or deleting an entry shifts
 * them, and selection and speed-test actions save the list before they write any selected index.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;

public class ConfigUI : LocalUIBase
{
    private ScrollView _svServers;
    private VisualElement _veServerList;
    private Label _lblPlatform;
    private Label _lblSelected;
    private Label _lblHint;
    private Label _lblProgress;

    private Button _btnClose;
    private Button _btnAdd;
    private Button _btnSave;
    private Button _btnRestore;
    private Button _btnTestUpdate;
    private Button _btnTestLogin;
    private Button _btnClear;
    private Button _btnUploadLog;

    private Toggle _tglAutoSpeedTest;
    /// <summary>
    /// The editable copy of the server list. Nothing reaches SystemConfig until Save, Restore, a
    /// row selection or a speed test saves it.
    /// </summary>
    private List<ServerEntry> _entries;
    private VisualTreeAsset _rowTemplate;
    /// <summary>
    /// Keeps Setup from running twice, which would register every click handler again and make each
    /// click act more than once.
    /// </summary>
    private bool _setup;

    /// <summary>
    /// 服务器列表的 UXML 行模板。Hierarchy 中选中 ConfigUI 对象，把 UXML 资源拖到这里。
    /// </summary>
    [SerializeField]
    private VisualTreeAsset RowTemplate;

    private VisualElement VeConfig => Root?.Q<VisualElement>("veConfig");

    public override void OnEnable()
    {
        base.OnEnable();
        // Setup is deferred to a scheduled UI callback instead of running inline. Show calls it
        // directly if the panel opens before that callback runs.
        Root?.schedule.Execute(Setup);
    }

    private void Setup()
    {
        if (_setup || Root == null) return;
        _setup = true;
        // RebuildList checks this copy. If no template was assigned in the Inspector, no rows are
        // built.
        _rowTemplate = RowTemplate;

        _svServers = Root.Q<ScrollView>("svServers");
        _veServerList = Root.Q<VisualElement>("veServerList");
        _lblPlatform = Root.Q<Label>("lblPlatform");
        _lblSelected = Root.Q<Label>("lblSelected");
        _btnClose = Root.Q<Button>("btnConfigClose");
        _btnAdd = Root.Q<Button>("btnAddServer");
        _btnSave = Root.Q<Button>("btnSave");
        _btnRestore = Root.Q<Button>("btnRestore");
        _btnTestUpdate = Root.Q<Button>("btnTestUpdate");
        _btnTestLogin = Root.Q<Button>("btnTestLogin");
        _btnClear = Root.Q<Button>("btnClear");
        _btnUploadLog = Root.Q<Button>("btnUploadLog");
        _lblHint = Root.Q<Label>("lblHint");
        _lblProgress = Root.Q<Label>("lblProgress");

        _tglAutoSpeedTest = Root.Q<Toggle>("tglAutoSpeedTest");
        if (_tglAutoSpeedTest != null)
        {
            // SetValueWithoutNotify shows the stored value without raising ChangeEvent, so loading
            // the toggle does not write the setting back.
            _tglAutoSpeedTest.SetValueWithoutNotify(SystemConfig.AutoSpeedTest);
            _tglAutoSpeedTest.RegisterCallback<ChangeEvent<bool>>(ev =>
            {
                SystemConfig.AutoSpeedTest = ev.newValue;
            });
        }

        // 加载已保存的服务器列表并复制一份给 UI 编辑
        SystemConfig.LoadServerList();
        // ServerEntry is a reference type, since its fields are assigned through the list indexer.
        // Without this copy, row edits would change SystemConfig's own objects before any save.
        _entries = Clone(SystemConfig.ServerEntryList);

        if (_lblPlatform != null)
            _lblPlatform.text = $"当前平台目录名: {PlatformUtil.GetName()}";

        if (_veServerList != null && _rowTemplate != null)
            RebuildList();

        if (_btnClose != null) _btnClose.clicked += Hide;
        if (_btnAdd != null)
        {
            _btnAdd.clicked += () =>
            {
                // A new entry holds placeholder values and stays unsaved until Save or another
                // action that saves the list.
                _entries.Add(new ServerEntry
                {
                    Protocal = "https://",
                    DomainName = "127.0.0.1",
                    Port = 80,
                    IsWebAPI = true,
                    Priority = 0
                });
                RebuildList();
            };
        }
        if (_btnSave != null)
        {
            _btnSave.clicked += () =>
            {
                SystemConfig.SaveServerList(_entries);
                Debug.Log("[ConfigUI] 服务器列表已保存到 PlayerPrefs");
            };
        }
        if (_btnRestore != null)
        {
            _btnRestore.clicked += () =>
            {
                // 恢复出厂配置 = URL 列表恢复 + 两类服务器的当前选择重置
                // 手动选择的索引都失效了
                _entries = Clone(SystemConfig.DefaultServerEntryList);
                // Saved at once so the stored list holds the restored defaults, which
                // RetestAfterRestore reads back from SystemConfig.
                SystemConfig.SaveServerList(_entries);
                SystemConfig.SelectedUpdateServerIndex = -1;
                SystemConfig.SelectedLoginServerIndex = -1;
                SystemConfig.HasSpeedTested = false;
                RebuildList();
                RefreshSelected();
                // 重新测速让玩家立刻得到可用的自动选择结果
                RetestAfterRestore();
            };
        }
        if (_btnTestUpdate != null)
        {
            _btnTestUpdate.clicked += RunUpdateSpeedTest;
        }
        if (_btnTestLogin != null)
        {
            _btnTestLogin.clicked += RunLoginSpeedTest;
        }
        if (_btnClear != null)
        {
            _btnClear.clicked += ClearCache;
        }
        if (_btnUploadLog != null)
        {
            _btnUploadLog.clicked += UploadLog;
        }

        RefreshSelected();
    }

    private void RebuildList()
    {
        if (_veServerList == null || _rowTemplate == null) return;
        _veServerList.Clear();

        for (var i = 0; i < _entries.Count; i++)
        {
            // A C# for loop shares one variable across all iterations. Lambdas that captured i
            // would all see its final value, _entries.Count, so each row gets its own copy.
            var idx = i;
            var row = _rowTemplate.CloneTree();
            var entry = _entries[idx];

            // 初始化字段值
            row.Q<TextField>("tfProtocal").SetValueWithoutNotify(entry.Protocal);
            row.Q<TextField>("tfDomain").SetValueWithoutNotify(entry.DomainName);
            row.Q<TextField>("tfPort").SetValueWithoutNotify(entry.Port.ToString());
            row.Q<Toggle>("tglIntranet").SetValueWithoutNotify(entry.IsIntranet);
            row.Q<Toggle>("tglDebug").SetValueWithoutNotify(entry.IsDebugServer);
            row.Q<Toggle>("tglWebApi").SetValueWithoutNotify(entry.IsWebAPI);
            row.Q<TextField>("tfPriority").SetValueWithoutNotify(entry.Priority.ToString());

            // 绑定变化回写
            row.Q<TextField>("tfProtocal").RegisterCallback<ChangeEvent<string>>(ev =>
            {
                // The bounds check stops a callback from a stale row from writing past the end of
                // the list after it has shrunk.
                if (idx < _entries.Count) _entries[idx].Protocal = ev.newValue;
            });
            row.Q<TextField>("tfDomain").RegisterCallback<ChangeEvent<string>>(ev =>
            {
                if (idx < _entries.Count) _entries[idx].DomainName = ev.newValue;
            });
            row.Q<TextField>("tfPort").RegisterCallback<ChangeEvent<string>>(ev =>
            {
                // Only text that parses as a ushort (0 to 65535) is stored. Typing "70000" or
                // "abc" keeps the previous port in _entries, while the field still shows the typed
                // text.
                if (idx < _entries.Count && ushort.TryParse(ev.newValue, out var p))
                    _entries[idx].Port = p;
            });
            row.Q<Toggle>("tglIntranet").RegisterCallback<ChangeEvent<bool>>(ev =>
            {
                if (idx < _entries.Count) _entries[idx].IsIntranet = ev.newValue;
            });
            row.Q<Toggle>("tglDebug").RegisterCallback<ChangeEvent<bool>>(ev =>
            {
                if (idx < _entries.Count) _entries[idx].IsDebugServer = ev.newValue;
            });
            row.Q<Toggle>("tglWebApi").RegisterCallback<ChangeEvent<bool>>(ev =>
            {
                if (idx < _entries.Count) _entries[idx].IsWebAPI = ev.newValue;
            });
            row.Q<TextField>("tfPriority").RegisterCallback<ChangeEvent<string>>(ev =>
            {
                // Priority works the same way: non-numeric text is ignored and the last valid
                // number stays.
                if (idx < _entries.Count && int.TryParse(ev.newValue, out var p))
                    _entries[idx].Priority = p;
            });

            // 行级按钮
            row.Q<Button>("btnRowDelete").clicked += () =>
            {
                if (idx < _entries.Count)
                {
                    // Every later entry moves down by one, so the list is rebuilt to give each row
                    // its new idx. The stored selection indices are not adjusted here.
                    _entries.RemoveAt(idx);
                    RebuildList();
                }
            };

            row.Q<Button>("btnSelectCurrent").clicked += () => SelectCurrent(idx);

            // ===== 按行 IsWebAPI 独立判断"本行是否当前选中" =====
            //   - 登录服行：只看登录服选中索引（SelectedLoginServerIndex）
            //   - 下载服行：只看下载服选中索引（SelectedUpdateServerIndex）
            //   两个概念完全独立，可以同时高亮两行
            bool rowSelected = entry.IsWebAPI
                ? (idx == SystemConfig.SelectedLoginServerIndex)
                : (idx == SystemConfig.SelectedUpdateServerIndex);
            // The highlight is a USS class toggled on the row's veRow element. Because of the
            // null-conditional, a template without veRow gets no highlight.
            row.Q<VisualElement>("veRow")?.EnableInClassList("row-selected", rowSelected);

            _veServerList.Add(row);
        }
    }

    private void SelectCurrent(int index)
    {
        if (index < 0 || index >= _entries.Count) return;
        // Saving before selecting makes the index taken from _entries point to the same entry in
        // the stored list.
        SystemConfig.SaveServerList(_entries);
        // SetSelectedServer 会根据 IsWebAPI 标记自动写对应的索引字段，无需手动区分
        SystemConfig.SetSelectedServer(index);
        RebuildList();
        RefreshSelected();
    }

    // ===== 两个顶级按钮：分别测速并选中 =====

    /// <summary>
    /// 点"下载服测速"：并发探测所有 IsWebAPI==false 的下载服，
    /// 选出 LastValidityPeriodTestTimeMS 最快的写回下载服索引（登录服索引不变）。
    /// </summary>
    private async void RunUpdateSpeedTest()
    {
        if (_entries == null || _entries.Count == 0) return;
        // Saved first for the same reason: bestIdx is a position in _entries and is written as a
        // selected index.
        SystemConfig.SaveServerList(_entries);
        // The buttons and the scroll view stay disabled while the test awaits. This stops rows
        // from being added or deleted mid-test, which would make bestIdx point at a different
        // entry.
        SetButtonsEnabled(false);

        if (_lblProgress != null)
            _lblProgress.text = "下载服测速开始...\n";

        try
        {
            var bestIdx = await ServerSpeedTester.TestCategoryAsync(
                _entries,
                e => !e.IsWebAPI,          // 只测下载服
                testTimeoutSec: 5,
                onProgress: OnSpeedProgress);

            // A negative result means no entry matched the filter, and the else branch reports
            // that.
            if (bestIdx >= 0)
            {
                SystemConfig.SetSelectedServer(bestIdx);    // 自动写下载服索引
                SystemConfig.HasSpeedTested = true;
                RebuildList();
                RefreshSelected();
            }
            else
            {
                if (_lblProgress != null)
                    _lblProgress.text += "没有可用的下载服务器（IsWebAPI==false），无法测速。\n";
            }
        }
        catch (Exception ex)
        {
            if (_lblProgress != null)
                _lblProgress.text += "下载服测速异常: " + ex.Message + "\n";
        }
        finally
        {
            // The controls are re-enabled after success, after no match and after an exception.
            // Because the method is async void, this catch is the only place its exceptions are
            // handled.
            SetButtonsEnabled(true);
        }
    }

    /// <summary>
    /// 点"登录服测速"：并发探测所有 IsWebAPI==true 的登录服，
    /// 选出 LastValidityPeriodTestTimeMS 最快的写回登录服索引（下载服索引不变）。
    /// 上次恢复默认后过期的登录服索引也会在这里自动重算覆盖。
    /// </summary>
    private async void RunLoginSpeedTest()
    {
        if (_entries == null || _entries.Count == 0) return;
        SystemConfig.SaveServerList(_entries);
        SetButtonsEnabled(false);

        if (_lblProgress != null)
            _lblProgress.text = "登录服测速开始...\n";

        try
        {
            var bestIdx = await ServerSpeedTester.TestCategoryAsync(
                _entries,
                e => e.IsWebAPI,           // 只测登录服
                testTimeoutSec: 5,
                onProgress: OnSpeedProgress);

            if (bestIdx >= 0)
            {
                SystemConfig.SetSelectedServer(bestIdx);    // 自动写登录服索引
                SystemConfig.HasSpeedTested = true;
                RebuildList();
                RefreshSelected();
            }
            else
            {
                if (_lblProgress != null)
                    _lblProgress.text += "没有可用的登录服务器（IsWebAPI==true），无法测速。\n";
            }
        }
        catch (Exception ex)
        {
            if (_lblProgress != null)
                _lblProgress.text += "登录服测速异常: " + ex.Message + "\n";
        }
        finally
        {
            SetButtonsEnabled(true);
        }
    }

    /// <summary>
    /// Appends to the label so progress lines from the tester build up under the heading set when
    /// the test started.
    /// </summary>
    private void OnSpeedProgress(string msg)
    {
        if (_lblProgress != null)
            _lblProgress.text += msg + "\n";
    }

    // ===== 恢复默认后立刻重测（保证玩家看到的是可用结果） =====
    private async void RetestAfterRestore()
    {
        if (_entries == null || _entries.Count == 0) return;
        SetButtonsEnabled(false);
        if (_lblProgress != null)
            _lblProgress.text = "恢复默认后重新测速...\n";

        try
        {
            // The restore handler saved this list from the same defaults as _entries, in the same
            // order, so the returned indices line up with the rows shown.
            var entries = SystemConfig.ServerEntryList;     // 已被 Restore 唤回默认
            // 依次测两类；任一类无节点都会返回 -1，不报错
            var updateIdx = await ServerSpeedTester.TestCategoryAsync(
                entries, e => !e.IsWebAPI, 5, OnSpeedProgress);
            var loginIdx = await ServerSpeedTester.TestCategoryAsync(
                entries, e => e.IsWebAPI, 5, OnSpeedProgress);
            if (updateIdx >= 0) SystemConfig.SetSelectedServer(updateIdx);
            if (loginIdx >= 0) SystemConfig.SetSelectedServer(loginIdx);
            SystemConfig.HasSpeedTested = (updateIdx >= 0);

            RebuildList();
            RefreshSelected();
        }
        catch (Exception ex)
        {
            if (_lblProgress != null) _lblProgress.text += "恢复默认后测速异常: " + ex.Message + "\n";
        }
        finally
        {
            SetButtonsEnabled(true);
        }
    }

    private void SetButtonsEnabled(bool enabled)
    {
        if (_btnClose != null) _btnClose.SetEnabled(enabled);
        if (_btnAdd != null) _btnAdd.SetEnabled(enabled);
        if (_btnSave != null) _btnSave.SetEnabled(enabled);
        if (_btnRestore != null) _btnRestore.SetEnabled(enabled);
        if (_btnTestUpdate != null) _btnTestUpdate.SetEnabled(enabled);
        if (_btnTestLogin != null) _btnTestLogin.SetEnabled(enabled);
        if (_btnClear != null) _btnClear.SetEnabled(enabled);
        if (_btnUploadLog != null) _btnUploadLog.SetEnabled(enabled);
        // The scroll view is disabled too, which makes every row's fields and buttons inactive
        // along with the top-level buttons.
        if (_svServers != null) _svServers.SetEnabled(enabled);
    }

    /// <summary>
    /// 底部 lblSelected 同时展示两类服务器的当前选中项（都取值时分两行显示）。
    /// </summary>
    private void RefreshSelected()
    {
        if (_lblSelected == null) return;
        // The download and login selections are shown on separate lines, each resolved against its
        // own kind of entry.
        _lblSelected.text = $"下载服务器: {GetSelectionLabel(SystemConfig.SelectedUpdateServerIndex, false)}\n" +
                            $"登录服务器: {GetSelectionLabel(SystemConfig.SelectedLoginServerIndex, true)}";
    }

    /// <summary>
    /// 取当前类别下某个选中索引对应的显示文本；索引无效或类别不匹配就显示"自动"。
    /// </summary>
    private string GetSelectionLabel(int idx, bool wantWebApi)
    {
        // After Restore both indices are -1, so both lines show the automatic label. An index that
        // points at an entry of the other kind also falls back, for example when a row's IsWebAPI
        // toggle was changed after it was selected.
        if (idx >= 0 && idx < _entries.Count)
        {
            var e = _entries[idx];
            if (e.IsWebAPI == wantWebApi)
            {
                // An entry that is both intranet and debug gets both tags after its domain, with
                // the intranet tag first. An entry with neither flag shows only its domain.
                var tags = (e.IsIntranet ? " 内网" : "") + (e.IsDebugServer ? " Debug" : "");
                return e.DomainName + tags;
            }
        }

        return "自动（内网优先 + 优先级）";
    }

    private void ClearCache()
    {
        // 清理 persistentDataPath 下的 CacheFiles 目录
        var path = Path.Combine(Application.persistentDataPath, "CacheFiles");
        if (Directory.Exists(path))
        {
            // The recursive flag deletes the folder's contents as well; without it, deleting a
            // non-empty folder throws.
            Directory.Delete(path, true);
            if (_lblHint != null)
                _lblHint.text = "本地物理缓存已清空";
            Debug.Log("[ConfigUI] 本地物理缓存已清空");
            return;
        }

        if (_lblHint != null)
            _lblHint.text = "本地缓存目录不存在";
    }

    private void UploadLog()
    {
        // Only the previous session's log file is uploaded, not the one being written now.
        var prev = Path.Combine(Application.persistentDataPath, "Player.prev.log");
        if (!File.Exists(prev))
        {
            if (_lblProgress != null)
                _lblProgress.text += "没有可上传的历史日志（Player.prev.log 不存在）。\n";
            return;
        }

        var url = SystemConfig.GetWebApiServerRoot() + "/api/Log/Upload";
        if (_lblProgress != null)
            _lblProgress.text += "正在上传日志...\n";

        // The upload runs as a coroutine, so the request is awaited across frames without blocking
        // the UI.
        StartCoroutine(UploadLogCoroutine(url, prev));
    }

    private IEnumerator UploadLogCoroutine(string url, string prev)
    {
        byte[] bytes;
        // The read has its own try because C# does not allow yield return inside a try block that
        // has a catch clause. A read failure ends the coroutine before any request is made.
        try
        {
            bytes = File.ReadAllBytes(prev);
        }
        catch (Exception ex)
        {
            if (_lblProgress != null)
                _lblProgress.text += "读取日志失败: " + ex.Message + "\n";
            yield break;
        }

        var form = new List<IMultipartFormSection>();
        // The log goes as one multipart field named "file", with a fixed file name and a
        // text/plain content type.
        form.Add(new MultipartFormFileSection("file", bytes, "Player.prev.log", "text/plain"));

        // using var disposes the request when the coroutine's iterator finishes.
        using var req = UnityWebRequest.Post(url, form);
        yield return req.SendWebRequest();

        if (req.result == UnityWebRequest.Result.Success)
        {
            if (_lblProgress != null)
                _lblProgress.text += "日志上传成功。\n";
        }
        else
        {
            if (_lblProgress != null)
                _lblProgress.text += "日志上传失败: " + req.error + "\n";
        }
    }

    public void Show()
    {
        // Show may run before the deferred Setup has fired, so Setup is called here in that case.
        if (!_setup) Setup();
        RefreshSelected();
        // VeConfig runs a new name query on every access, so it is null whenever Root or the
        // element is missing.
        if (VeConfig != null)
            SetFlexVisiable(true, VeConfig);
    }

    public void Hide()
    {
        if (VeConfig != null)
            SetFlexVisiable(false, VeConfig);
    }

    /// <summary>
    /// Every field is copied, including IsFallbackServer, which the rows never show, so that flag
    /// survives editing and saving.
    /// </summary>
    private static List<ServerEntry> Clone(List<ServerEntry> src)
    {
        var dst = new List<ServerEntry>();
        foreach (var e in src)
        {
            dst.Add(new ServerEntry
            {
                Protocal = e.Protocal,
                DomainName = e.DomainName,
                Port = e.Port,
                IsIntranet = e.IsIntranet,
                IsDebugServer = e.IsDebugServer,
                IsWebAPI = e.IsWebAPI,
                Priority = e.Priority,
                IsFallbackServer = e.IsFallbackServer
            });
        }
        return dst;
    }
}
