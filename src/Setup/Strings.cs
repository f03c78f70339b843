using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Solbevan.Setup;

/// <summary>
/// The setup's texts in Simplified Chinese (the source language) and English, kept in code so the
/// setup is one file with nothing to look up. No WPF types: the tests load it under Mono.
/// </summary>
internal static class Strings
{
    public sealed record Language(string Code, string NativeName);

    private static readonly Language Chinese = new("zh-CN", "简体中文");

    private static readonly Language English = new("en", "English");

    public static IReadOnlyList<Language> Languages { get; } = new[] { Chinese, English };

    /// <summary>Raised after Code changed, so the window relabels itself.</summary>
    public static event Action? Changed;

    /// <summary>
    /// The Windows display language as a supported code. CurrentUICulture is the user's display
    /// language, which can differ from the one Windows was installed in. Every Chinese variant reads
    /// the Simplified Chinese texts rather than English.
    /// </summary>
    public static string SystemCode =>
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh" ? Chinese.Code : English.Code;

    /// <summary>"system" or a language code.</summary>
    public static string Setting { get; private set; } = "system";

    /// <summary>What was picked in this run, null when nothing was; only a pick is written to the app's settings.</summary>
    public static string? ChosenUiLanguage { get; private set; }

    public static string Code { get; private set; } = SystemCode;

    public static CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo(Code);

    public static bool IsRightToLeft => Culture.TextInfo.IsRightToLeft;

    /// <summary>An unknown code gets English, the language most readers share.</summary>
    public static Language Find(string code) =>
        Languages.FirstOrDefault(language => string.Equals(language.Code, code, StringComparison.OrdinalIgnoreCase)) ?? English;

    /// <summary>
    /// Called on the UI thread only, so no lock. Changed is left out when the code stays, e.g.
    /// "system" while Windows already uses the chosen language.
    /// </summary>
    public static void SetLanguage(string setting)
    {
        Setting = setting == "system" ? setting : Find(setting).Code;
        ChosenUiLanguage = Setting;
        string code = Setting == "system" ? SystemCode : Setting;
        if (code == Code)
            return;
        Culture = CultureInfo.GetCultureInfo(code);
        Code = code;
        Changed?.Invoke();
    }

    /// <summary>The current language's text; an unknown key comes back as it is, so a gap shows rather than breaks.</summary>
    public static string T(string key) =>
        Table.TryGetValue(key, out var text) ? (Code == English.Code ? text.En : text.Zh) : key;

    public static string F(string key, params object[] args) => string.Format(Culture, T(key), args);

    /// <summary>Bytes as KB, MB or GB (of 1024), with one decimal only below 10: "1.5 GB", "820 MB".</summary>
    public static string Size(long bytes)
    {
        const double Kb = 1024, Mb = Kb * 1024, Gb = Mb * 1024;
        double value = bytes >= Gb ? bytes / Gb : bytes >= Mb ? bytes / Mb : bytes / Kb;
        string unit = bytes >= Gb ? "GB" : bytes >= Mb ? "MB" : "KB";
        return value.ToString(value < 10 ? "0.#" : "0", Culture) + " " + unit;
    }

    /// <summary>For the tests: every key of the table.</summary>
    internal static IReadOnlyCollection<string> Keys => Table.Keys;

    // One entry holds both texts, so no key can lack one of them. {0}, {1} ... are the arguments
    // the caller passes to F, the same in both texts.
    private static readonly Dictionary<string, (string Zh, string En)> Table = new()
    {
        // Window and sidebar. The window buttons are keyed by their Chinese text.
        ["window_title"] = ("Solbevan 安装程序", "Solbevan Setup"),
        ["window_title_update"] = ("Solbevan 更新程序", "Solbevan Update"),
        ["最小化"] = ("最小化", "Minimize"),
        ["关闭"] = ("关闭", "Close"),
        ["step_welcome"] = ("欢迎", "Welcome"),
        ["step_terms"] = ("条款", "Terms"),
        ["step_install"] = ("安装", "Install"),
        ["step_done"] = ("完成", "Done"),
        // {0} step number, {1} step count, {2} step title
        ["step_of"] = ("第 {0} 步，共 {1} 步：{2}", "Step {0} of {1}: {2}"),
        ["btn_back"] = ("上一步", "Back"),
        ["btn_next"] = ("下一步", "Next"),
        ["btn_retry"] = ("重试", "Retry"),
        ["btn_close"] = ("关闭", "Close"),
        ["btn_done"] = ("完成", "Finish"),
        // {0} the message of the unhandled error
        ["error_unexpected"] = ("出现意外错误：{0}", "Something went wrong: {0}"),

        // Welcome
        ["welcome_title"] = ("欢迎使用 Solbevan", "Welcome to Solbevan"),
        ["welcome_title_update"] = ("更新 Solbevan", "Update Solbevan"),
        ["welcome_line"] = ("框选屏幕上的任意区域，识别其中的文字并翻译。", "Select any part of the screen to read its text and translate it."),
        // {0} installed version
        ["welcome_same_line"] = ("已安装 Solbevan {0}，将重新安装此版本。", "Solbevan {0} is already installed and will be reinstalled."),
        // {0} installed version, {1} new version
        ["welcome_update_line"] = ("已安装 Solbevan {0}，将更新到 {1}。", "Solbevan {0} is installed and will be updated to {1}."),
        // {0} the all-users install's folder
        ["welcome_machine"] = ("此电脑已在 {0} 为所有用户安装了 Solbevan。本次将另外为你单独安装一份。",
            "Solbevan is already installed for all users in {0}. This setup adds a separate copy just for you."),
        ["incomplete"] = ("安装程序的文件不完整，请重新下载。", "Some setup files are missing. Please download setup again."),
        ["unsupported"] = ("Solbevan 需要 Windows 10 或更高版本。", "Solbevan needs Windows 10 or later."),
        // {0} language name
        ["lang_line"] = ("界面语言：{0}", "Language: {0}"),
        // {0} language name, when it follows Windows
        ["lang_system"] = ("{0}（跟随系统）", "{0} (follows Windows)"),
        // {0} the Windows language's name
        ["lang_follow"] = ("跟随系统（{0}）", "Same as Windows ({0})"),
        ["lang_change"] = ("更改", "Change"),
        ["lang_label"] = ("界面语言", "Language"),
        ["stage_start"] = ("启动", "Start"),
        ["stage_start_desc"] = ("按快捷键或点击托盘图标", "Press the hotkey or click the tray icon"),
        ["stage_select"] = ("框选", "Select"),
        ["stage_select_desc"] = ("拖动选出屏幕上的区域", "Drag over an area of the screen"),
        ["stage_read"] = ("识别", "Read"),
        ["stage_read_desc"] = ("自动识别其中的文字", "The text in it is recognised"),
        ["stage_use"] = ("使用", "Use"),
        ["stage_use_desc"] = ("翻译、复制，或钉在屏幕上", "Translate, copy or pin it"),
        ["trust_ocr"] = ("文字识别在本机完成", "Text is recognised on this PC"),
        ["trust_user"] = ("仅为你安装，无需管理员权限", "Just for you, no admin rights"),
        ["trust_uninstall"] = ("可随时在系统设置中卸载", "Uninstall any time in Settings"),

        // Terms and location
        ["terms_title"] = ("许可条款与安装位置", "Terms and location"),
        ["terms_intro"] = ("请阅读许可条款，并确认安装位置。", "Read the license terms and check where Solbevan goes."),
        ["terms_group"] = ("许可条款", "License terms"),
        // {0} the terms' date
        ["terms_version"] = ("更新于 {0}", "Updated {0}"),
        ["terms_agree"] = ("我已阅读并同意许可条款", "I have read and accept the license terms"),
        ["terms_status"] = ("点击“下一步”即开始安装。", "Installing starts when you click Next."),
        ["location"] = ("安装位置", "Install location"),
        ["location_hint"] = ("仅限当前用户", "For your account only"),
        // {0} space required, {1} free space
        ["location_space"] = ("需要 {0}，可用 {1}", "{0} needed, {1} free"),
        // {0} free space
        ["location_free"] = ("可用 {0}", "{0} free"),
        ["change_location"] = ("更改", "Change"),
        ["browse_title"] = ("选择安装位置", "Choose an install location"),
        ["loc_empty"] = ("请选择安装位置。", "Choose a folder to install to."),
        ["loc_invalid"] = ("这不是有效的文件夹路径。", "This is not a valid folder path."),
        // {0} the longest path allowed, in characters
        ["loc_too_long"] = ("路径太长，最多 {0} 个字符。", "The path is too long (at most {0} characters)."),
        ["loc_not_folder"] = ("这是一个文件，不是文件夹。", "This is a file, not a folder."),
        ["loc_not_writable"] = ("无法写入此文件夹，请选择其他位置。", "Setup can't write to this folder. Choose another one."),
        // {0} space needed, {1} free space
        ["space_low"] = ("磁盘空间不足：需要 {0}，可用 {1}。", "Not enough disk space: {0} needed, {1} free."),
        // {0} the old install folder
        ["moved_note"] = ("Solbevan 将从原来的 {0} 移到这里。", "Solbevan will move here from {0}."),
        ["running"] = ("Solbevan 正在运行。请先退出，再点击“重试”。", "Solbevan is running. Quit it, then click Retry."),

        // Installing and failure
        ["installing_title"] = ("正在安装 Solbevan", "Installing Solbevan"),
        ["updating_title"] = ("正在更新 Solbevan", "Updating Solbevan"),
        ["install_hint"] = ("请稍候，这只需要一会儿。", "This takes only a moment."),
        ["fail_title"] = ("安装未能完成", "Setup couldn't finish"),
        ["fail_title_cancelled"] = ("安装已取消", "Setup was cancelled"),
        ["fail_title_restart"] = ("需要重启电脑", "Restart needed"),
        // {0} the engine's exit code
        ["fail_code"] = ("安装程序出错，退出代码 {0}。", "The installer stopped with code {0}."),
        ["engine_restart"] = ("Solbevan 已安装，重启电脑后即可使用。", "Solbevan is installed. Restart your PC to start using it."),
        ["engine_cancelled"] = ("安装在完成前被取消。", "The install was cancelled before it finished."),
        ["fail_start"] = ("无法启动安装组件。", "Setup couldn't start its installer."),
        // {0} exit code
        ["error_code"] = ("错误代码：{0}", "Error code: {0}"),
        ["fail_advice"] = ("请再试一次。如果仍然失败，日志里有详细信息。", "Try again. If it keeps failing, the log has the details."),
        ["open_log"] = ("打开日志", "Open log"),

        // Done
        ["done_title"] = ("Solbevan 已安装", "Solbevan is installed"),
        ["done_title_update"] = ("Solbevan 已更新", "Solbevan is updated"),
        ["done_tray"] = ("Solbevan 在任务栏通知区域运行，按快捷键即可开始。", "Solbevan runs in the notification area. Press its hotkey to start."),
        ["opt_shortcut"] = ("桌面快捷方式", "Desktop shortcut"),
        ["opt_launch"] = ("完成后启动 Solbevan", "Start Solbevan after setup"),
        ["finish_shortcut"] = ("无法更改桌面快捷方式。", "The desktop shortcut couldn't be changed."),
        ["finish_language"] = ("无法保存语言设置。", "The language choice couldn't be saved."),
        ["finish_launch"] = ("无法启动 Solbevan。", "Solbevan couldn't be started."),
    };
}
