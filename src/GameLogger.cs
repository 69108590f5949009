/*
 * Copies Unity log messages raised after Init into a file, one timestamped line each with its log
 * type; the stack trace argument is not written.
 */
using System;
using System.IO;
using UnityEngine;

/// <summary>
/// 日志：本次运行写 persistentDataPath/Player.log，上次运行的日志留作 Player.prev.log
/// </summary>
public static class GameLogger
{
    private static TextWriter _writer;

    public static void Init()
    {
        // Detaching and disposing first means a second Init no longer holds the current file open
        // when it moves it aside, and does not write each message twice.
        Application.logMessageReceived -= OnLogMessage;
        _writer?.Dispose();

        Directory.CreateDirectory(Application.persistentDataPath);
        var logPath = Path.Combine(Application.persistentDataPath, "Player.log");
        if (File.Exists(logPath))
            File.Move(logPath, Path.Combine(Application.persistentDataPath, "Player.prev.log"), true);

        _writer = TextWriter.Synchronized(new StreamWriter(logPath) { AutoFlush = true });
        Application.logMessageReceived += OnLogMessage;
    }

    private static void OnLogMessage(string condition, string stackTrace, LogType type)
    {
        _writer.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{type}] {condition}");
    }
}
