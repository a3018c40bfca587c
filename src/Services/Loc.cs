/*
 * Holds the shell's active string table in static state. SetLanguage builds a new table from the
 * first embedded resource whose name ends in ".loc.<code>.json". It then overlays entries from
 * Assets/loc/<code>.json under the base directory. The new table is swapped in and LanguageChanged
 * is raised only if at least one of those sources deserialized. Get and Action read whichever
 * table is current.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Ro3.Launcher.Services;

/// <summary>
/// Static localization table for the WPF shell: loaded from an embedded
/// <c>.loc.&lt;code&gt;.json</c> resource, overlaid by an optional Assets/loc/&lt;code&gt;.json
/// file. Unknown keys fall back to the key itself.
/// </summary>
public static class Loc
{
    private static Dictionary<string, string> _table = new();
    private static string _language = "en";
    /// <summary>
    /// This flag keeps the initial "en" default from counting as loaded, so the first
    /// SetLanguage("en") still reads its table.
    /// </summary>
    private static bool _tableLoaded;

    public static event Action? LanguageChanged;

    public static string Language => _language;

    public static void SetLanguage(string code)
    {
        // Asking again for the loaded language does nothing and raises no event. The comparison is
        // ordinal, so "EN" after "en" reloads.
        if (_tableLoaded && string.Equals(code, _language, StringComparison.Ordinal))
            return;

        var newTable = new Dictionary<string, string>();
        bool loadedAny = false;

        try
        {
            var assembly = typeof(Loc).Assembly;
            string suffix = ".loc." + code + ".json";
            string? resourceName = null;
            // The first resource name with the suffix wins, and the suffix match ignores case.
            foreach (var name in assembly.GetManifestResourceNames())
            {
                if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    resourceName = name;
                    break;
                }
            }

            if (resourceName != null)
            {
                using var stream = assembly.GetManifestResourceStream(resourceName)!;
                using var reader = new StreamReader(stream);
                var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(reader.ReadToEnd());
                if (dict != null)
                {
                    foreach (var kv in dict)
                        newTable[kv.Key] = kv.Value;
                    loadedAny = true;
                }
            }
        }
        catch
        {
        }

        // Each source has its own try, so a broken embedded resource doesn't stop the override
        // file from loading, and the reverse.
        try
        {
            string overridePath = Path.Combine(Platform.LauncherEnvironment.BaseDirectory, "Assets", "loc", code + ".json");
            if (File.Exists(overridePath))
            {
                string json = File.ReadAllText(overridePath);
                var overrideDict = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                if (overrideDict != null)
                {
                    // Override entries replace embedded entries that have the same key.
                    foreach (var kv in overrideDict)
                        newTable[kv.Key] = kv.Value;
                    loadedAny = true;
                }
            }
        }
        catch
        {
        }

        // If neither source loaded, the previous table and language stay in place silently. An
        // empty JSON object still counts as loaded.
        if (!loadedAny)
            return;

        // The fields are updated before the event fires, so handlers that call Get see the new
        // table.
        _table = newTable;
        _language = code;
        _tableLoaded = true;
        LanguageChanged?.Invoke();
    }

    public static string Get(string key)
    {
        // A missing key returns the key itself.
        return _table.TryGetValue(key, out var value) ? value : key;
    }

    public static string Action(string name)
    {
        if (_table.TryGetValue("Action_" + name, out var value))
            return value;

        // Built-in fallbacks apply only when the table has no "Action_" entry. They match the
        // exact codes "pt" and "zh", and every other language gets English. For example,
        // Action("play") under "pt" returns "Jogar", and an unknown name is returned unchanged.
        bool pt = _language == "pt";
        bool zh = _language == "zh";
        return name switch
        {
            "retry" => zh ? "重试" : (pt ? "Tentar novamente" : "Retry"),
            "repair" => zh ? "修复" : (pt ? "Reparar" : "Repair"),
            "play" => zh ? "开始游戏" : (pt ? "Jogar" : "Play"),
            "install" => zh ? "下载完整客户端" : (pt ? "Baixar cliente completo" : "Download Full Client"),
            "verifyexisting" => zh ? "验证已安装游戏" : (pt ? "Verificar jogo instalado" : "Verify Existing Game"),
            "update" => zh ? "更新游戏" : (pt ? "Atualizar jogo" : "Update Game"),
            "selfupdate" => zh ? "更新启动器" : (pt ? "Atualizar launcher" : "Update Launcher"),
            "working" => zh ? "处理中..." : (pt ? "Trabalhando..." : "Working..."),
            "maintenance" => zh ? "维护" : (pt ? "Manutenção" : "Maintenance"),
            _ => name
        };
    }
}
