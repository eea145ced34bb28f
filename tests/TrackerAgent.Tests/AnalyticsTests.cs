using TrackerAgent.Core;

namespace TrackerAgent.Tests;

public class AnalyticsTests
{
    [Fact]
    public void FriendlyApp_NamesCommonAppsAndKeepsOthersAsWritten()
    {
        Assert.Equal("Google Chrome", Analytics.FriendlyApp("chrome.exe"));
        Assert.Equal("Microsoft Word", Analytics.FriendlyApp("WINWORD"));
        Assert.Equal("MyTool", Analytics.FriendlyApp("MyTool.EXE"));
        Assert.Equal("", Analytics.FriendlyApp(null));
    }

    [Fact]
    public void CleanTitle_DropsBrowserSuffixAndUnreadCount()
    {
        Assert.Equal("Inbox", Analytics.CleanTitle("(3) Inbox - Google Chrome"));
        Assert.Equal("Plan - Work", Analytics.CleanTitle(" Plan - Work - Microsoft\u200B Edge "));
        Assert.Equal("Report.docx - Word", Analytics.CleanTitle("Report.docx - Word"));
        Assert.Equal("", Analytics.CleanTitle(null));
    }

    [Fact]
    public void FormatDuration_ShowsSecondsMinutesOrHours()
    {
        Assert.Equal("45s", Analytics.FormatDuration(45));
        Assert.Equal("12m", Analytics.FormatDuration(12 * 60 + 30));
        Assert.Equal("1h 05m", Analytics.FormatDuration(3600 + 5 * 60));
    }
}
