/*
 * Checks the static Strings table. The tests cover switching language and the Changed event,
 * culture-aware formatting, size labels, and that every key, including those the window passes on,
 * has Chinese and English text with the same {n} placeholders. Because the state is shared, each
 * test may leave a language set, and Dispose resets it to "system".
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Solbevan.Setup;
using Xunit;

namespace Solbevan.Tests;

// Strings is static: each test puts it back to following Windows.
public sealed class StringsTests : IDisposable
{
    // Keys the window gets from other classes or passes through variables, so a typo there shows
    // only as a raw key on screen.
    private static readonly string[] PassedOn =
    {
        "loc_empty", "loc_invalid", "loc_too_long", "loc_not_folder", "loc_not_writable",
        "fail_code", "engine_restart", "engine_cancelled", "fail_start", "finish_shortcut", "finish_language", "finish_launch",
        "step_welcome", "step_terms", "step_install", "step_done",
        "stage_start", "stage_start_desc", "stage_select", "stage_select_desc",
        "stage_read", "stage_read_desc", "stage_use", "stage_use_desc",
        "trust_ocr", "trust_user", "trust_uninstall", "opt_shortcut", "opt_launch", "change_location",
        "btn_back", "btn_next", "btn_retry", "btn_close", "btn_done", "最小化", "关闭",
    };

    public void Dispose() => Strings.SetLanguage("system");

    [Fact]
    public void SwitchingTheLanguageRaisesChangedOnlyWhenTheCodeChanges()
    {
        // The target differs from the system language, so the first switch is a real change and
        // raises Changed.
        string other = Strings.SystemCode == "en" ? "zh-CN" : "en";
        int raised = 0;
        Action count = () => raised++;
        Strings.Changed += count;
        try
        {
            Strings.SetLanguage(other);
            Assert.Equal((other, other, 1, other), (Strings.Code, Strings.Culture.Name, raised, Strings.ChosenUiLanguage));

            // Returning to the system code raises Changed a second time. Then "system" resolves to
            // that same code, so the count stays at 2 while Setting and ChosenUiLanguage become
            // "system".
            Strings.SetLanguage(Strings.SystemCode);
            Strings.SetLanguage("system");
            Assert.Equal((Strings.SystemCode, "system", 2, "system"), (Strings.Code, Strings.Setting, raised, Strings.ChosenUiLanguage));
        }
        finally
        {
            Strings.Changed -= count;
        }
    }

    [Theory]
    [InlineData("en", "11/14/2026")]
    [InlineData("zh-CN", "2026/11/14")]
    public void FormatsInTheLanguagesCulture(string code, string date)
    {
        Strings.SetLanguage(code);

        // The same date comes out in each culture's order: month first in English, year first in
        // Chinese.
        Assert.Contains(date, Strings.F("error_unexpected", new DateTime(2026, 11, 14)));
    }

    /// <summary>
    /// 9,750 KB divided by 1,024 is about 9.52, shown as "9.5 MB". 500 KB stays in KB because it is
    /// below 1 MB, and whole values drop the decimal.
    /// </summary>
    [Theory]
    [InlineData(500L * 1024, "500 KB")]
    [InlineData(1024L * 1024, "1 MB")]
    [InlineData(9_750L * 1024, "9.5 MB")]
    [InlineData(820L * 1024 * 1024, "820 MB")]
    [InlineData(1536L * 1024 * 1024, "1.5 GB")]
    public void SizeTakesTheLargestUnitBelowTheValue(long bytes, string shown)
    {
        Assert.Equal(shown, Strings.Size(bytes));
    }

    [Fact]
    public void EveryKeyHasBothTextsWithTheSameArguments()
    {
        // Union adds the passed-on keys that Keys does not list, without checking any key twice.
        foreach (string key in Strings.Keys.Union(PassedOn))
        {
            Strings.SetLanguage("zh-CN");
            string zh = Strings.T(key);
            Strings.SetLanguage("en");
            string en = Strings.T(key);

            // The window buttons are keyed by their Chinese text.
            Assert.True(en != key && (zh != key || key == "最小化" || key == "关闭"), key);
            Assert.Equal(Arguments(zh), Arguments(en));
        }
        // An unknown key comes back unchanged, which is how a typo ends up on screen as the raw
        // key.
        Assert.Equal("no_such_key", Strings.T("no_such_key"));
    }

    /// <summary>
    /// The placeholders are sorted, so a translation may use them in a different order, but each
    /// must appear the same number of times in both texts.
    /// </summary>
    private static string[] Arguments(string text) =>
        Regex.Matches(text, @"\{\d+\}").Cast<Match>().Select(m => m.Value).OrderBy(v => v).ToArray();
}
