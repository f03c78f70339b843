/*
 * Describes each settings page as an ordered list of groups, each holding item keys, and holds the
 * spacing values used to lay them out. Arrange checks a page's item dictionary against its groups
 * and returns the items grouped in page order. The other helpers compute page height, heading
 * offsets, whether a card's description fits, and navigation numbering and cycling over Pages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Solbevan;

/// <summary>
/// The pages of the settings window, the groups on each page and the spacing they are laid out with.
/// </summary>
internal static class SettingsStructure
{
    /// <summary>
    /// Layout distances shared by the settings pages. The footer status area, for instance, spans
    /// FooterStatusLines × FooterStatusLineHeight = 2 × 22 = 44.
    /// </summary>
    public const double HeadingSize = 13d;
    public const double HeadingLineHeight = 18d;
    public const double NoteSize = 13d;
    public const double NoteLineHeight = 20d;
    public const double NoteTop = 4d;
    public const double GroupGap = 40d;
    public const double HeadingToRule = 12d;
    public const double PageEndSpace = 40d;
    public const double FooterRestoreGap = 48d;
    public const double FooterActionGap = 15d;
    public const int FooterStatusLines = 2;
    public const double FooterStatusLineHeight = 22d;

    /// <summary>
    /// A page that scrolls gets extra space after its last group; one that fits stays as it is.
    /// </summary>
    public static double PageHeight(double content, double visible) =>
        content <= visible ? content : content + PageEndSpace;

    /// <summary>
    /// Uses the same overflow test as PageHeight, so the last rule appears exactly when the end
    /// space is added.
    /// </summary>
    public static bool LastRuleShown(double content, double visible) => content > visible;

    /// <summary>
    /// The space above each group heading: none for the first shown group, a group gap for the rest.
    /// </summary>
    public static double[] HeadingTops(IReadOnlyList<bool> shown)
    {
        var tops = new double[shown.Count];
        var first = true;
        for (var i = 0; i < shown.Count; i++)
        {
            // Trace for shown = [false, true, true]: tops = [40, 0, 40]. Hidden groups before the
            // first shown one also get GroupGap.
            tops[i] = first && shown[i] ? 0d : GroupGap;
            if (shown[i])
                first = false;
        }
        return tops;
    }

    /// <summary>
    /// Sorts the page's items into its groups, refusing an item that is repeated, missing or
    /// not placed in any group.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<T>> Arrange<T>(Page page, IReadOnlyDictionary<string, T> items)
        where T : class
    {
        // One set spans every group on the page, so a key listed in two different groups is
        // rejected as a repeat.
        var placed = new HashSet<string>();
        var groups = new List<IReadOnlyList<T>>();
        foreach (var group in page.Groups)
        {
            var row = new List<T>();
            foreach (var key in group.Items)
            {
                if (!placed.Add(key))
                    throw new InvalidOperationException("Settings item repeated: " + key);
                // A key whose value is null counts as missing.
                if (!items.TryGetValue(key, out var item) || item is null)
                    throw new InvalidOperationException("Settings item missing: " + key);
                row.Add(item);
            }
            groups.Add(row);
        }
        // Any dictionary entry that no group references is also an error, and all such keys are
        // reported together.
        var outside = items.Keys.Where(id => !placed.Contains(id)).ToList();
        if (outside.Count > 0)
            throw new InvalidOperationException(
                "Settings items outside the page structure: " + string.Join(", ", outside));
        return groups;
    }

    /// <summary>
    /// The 0.01 tolerance lets widths that only overshoot through rounding still fit. For example,
    /// 200 + 100 against 299.995 shows the description.
    /// </summary>
    public static bool CardShowsDescription(double descriptionWidth, double aboutWidth, double available) =>
        descriptionWidth + aboutWidth <= available + 0.01;

    /// <summary>
    /// The next or previous index, wrapping around; -1 when there is nothing to cycle through.
    /// </summary>
    public static int Cycle(int current, int count, bool back) =>
        count > 0 ? ((current % count + count) % count + (back ? count - 1 : 1)) % count : -1;

    /// <summary>
    /// Numbers are 1-based and zero-padded: index 0 gives "01", index 4 gives "05". An index
    /// outside Pages gives null.
    /// </summary>
    public static string? NavNumber(int index) =>
        index < 0 || index >= Pages.Count
            ? null
            : (index + 1).ToString("00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Each Group takes a heading key, an optional note key, a flag for drawing a rule, and its
    /// item keys in display order.
    /// </summary>
    public static readonly Page General = new("常规",
    [
        new Group("启动与语言", null, true, ["startup", "language"]),
        new Group("外观", null, true, ["accent", "theme"]),
        new Group("诊断", null, true, ["log"]),
    ]);

    /// <summary>
    /// This page replaces the default header-to-first-group distance of 31.7 with 23.4, and its
    /// first group is the only one without a rule.
    /// </summary>
    public static readonly Page Translation = new("翻译服务",
    [
        new Group("翻译方式", null, false, ["mode", "method"]),
        new Group("语言", null, true, ["target", "source"]),
        new Group("截图识别", null, true, ["vietnamese", "regions"]),
        new Group("本地模型", "按需下载到本机，翻译时无需联网；需要支持 CUDA 的 NVIDIA 显卡。", true,
            ["models", "endpoint", "endpoint-info"]),
    ])
    {
        HeaderToFirstGroup = 23.4,
    };

    public static readonly Page Shortcuts = new("快捷键",
    [
        new Group("全局快捷键",
            "截屏快捷键在任何程序中都可用；贴图快捷键只在有置顶贴图时生效，游戏、全屏程序和专业软件（CAD、Photoshop 等）在前台时自动让出。",
            true, ["shortcuts-off", "global-keys"]),
        new Group("截图", "截图遮罩上生效。单独的 Ctrl、Alt、Shift 在单独按下并松开时触发。", true, ["capture-keys"]),
        new Group("截图工具栏", "选好截图区域后生效，作用与工具栏上对应的按钮相同。默认未设置，需要时点击右侧方框并按下组合键。",
            true, ["toolbar-keys"]),
        new Group("置顶贴图", "当前置顶贴图获得焦点时生效，与右键菜单一致。", true, ["pin-keys"]),
        new Group("图像调整", "仅作用于当前置顶贴图，可按撤回逐步恢复（包括缩放）。", true, ["image-keys"]),
    ]);

    public static readonly Page Save = new("保存",
    [
        new Group("保存与复制", null, true, ["folder", "copy-file"]),
        new Group("标注", null, true, ["pen"]),
        new Group("截图历史", null, true, ["history", "history-days", "history-usage", "history-gallery"]),
    ]);

    public static readonly Page Guide = new("使用教程",
    [
        new Group("上手清单", "在任何地方做过一次，就会自动打勾。", true, ["checklist"]),
        new Group("功能说明", null, true, ["features"]),
        new Group("快捷键", null, true, ["keys"]),
    ]);

    /// <summary>
    /// The order here sets the page numbers that NavNumber produces and the order that Cycle steps
    /// through.
    /// </summary>
    public static readonly IReadOnlyList<Page> Pages = [General, Translation, Shortcuts, Save, Guide];

    internal sealed record Group(string HeadingKey, string? NoteKey, bool Rule, IReadOnlyList<string> Items);

    internal sealed record Page(string TitleKey, IReadOnlyList<Group> Groups)
    {
        /// <summary>
        /// Flattens the item keys in group order, then item order within each group.
        /// </summary>
        public IEnumerable<string> Items => Groups.SelectMany(g => g.Items);

        public double HeaderToFirstGroup { get; init; } = 31.7;
    }
}
