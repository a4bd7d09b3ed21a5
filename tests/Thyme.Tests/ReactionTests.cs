using ThymeApp;
using Xunit;

namespace Thyme.Tests;

public class ReactionTests
{
    [Fact]
    public void CalculatorEvaluatesWithItsDecimalMarkAndAnswersNothingForNumbersOrFailures()
    {
        var dot = new ExpressionEvaluator { useCommaAsDecimalMark = false };
        Assert.Equal("2.5", ReactionCalculator.Calculate(dot, "1.5+1", null));
        Assert.Equal("14", ReactionCalculator.Calculate(dot, "2+3*4", null));
        Assert.Equal("12.25", ReactionCalculator.Calculate(dot, "(1.5+2)^2", null));
        Assert.Equal("4", ReactionCalculator.Calculate(dot, "sqrt(16)", null));
        Assert.Equal("3628800", ReactionCalculator.Calculate(dot, "10!", null));
        Assert.Equal("2", ReactionCalculator.Calculate(dot, "5 mod 3", null));
        Assert.Equal("2", ReactionCalculator.Calculate(dot, "7 mod 3 + 1", null));
        Assert.Null(ReactionCalculator.Calculate(dot, "42", null));
        Assert.Null(ReactionCalculator.Calculate(dot, "2+*", null));
        Assert.Null(ReactionCalculator.Calculate(dot, "firefox", null));

        var comma = new ExpressionEvaluator { useCommaAsDecimalMark = true };
        Assert.Equal("2,5", ReactionCalculator.Calculate(comma, "1,5+1", null));
        Assert.Null(ReactionCalculator.Calculate(comma, "1.5+1", null));
    }

    [Fact]
    public void CalculatorConvertsUnitsAndCurrenciesWithGivenRates()
    {
        var dot = new ExpressionEvaluator { useCommaAsDecimalMark = false };
        var rates = new Dictionary<string, double> { ["EUR"] = 1, ["USD"] = 1.1 };
        Assert.Equal("3.106855961 mi", ReactionCalculator.Calculate(dot, "5 km to mi", null));
        Assert.Equal("37.77777778 °C", ReactionCalculator.Calculate(dot, "100 f in c", null));
        Assert.Equal("22 USD", ReactionCalculator.Calculate(dot, "20 eur to usd", rates));
        Assert.Null(ReactionCalculator.Calculate(dot, "20 eur to usd", null));
        Assert.Equal("3,106855961 mi", ReactionCalculator.Calculate(new ExpressionEvaluator { useCommaAsDecimalMark = true }, "5 km to mi", null));
    }

    [Fact]
    public void BookmarksAreReadFromEveryRootAndFolderOfEachProfile()
    {
        const string json = """
            {"roots": {
              "bookmark_bar": {"type": "folder", "children": [
                {"type": "url", "name": "Docs", "url": "https://docs.example/"},
                {"type": "folder", "name": "Work", "children": [{"type": "url", "name": "Deep", "url": "https://deep.example/"}]}]},
              "other": {"type": "folder", "children": [{"type": "url", "name": "Other", "url": "https://other.example/"}]}},
             "version": 1}
            """;
        var bookmarks = ReactionBookmarks.ParseBookmarks(json, "Chrome");
        Assert.Equal(new[] { "Docs", "Deep", "Other" }, bookmarks.Select(b => b.Title));
        Assert.Equal("https://deep.example/", bookmarks[1].Url);

        var root = Directory.CreateTempSubdirectory("thyme-bookmarks").FullName;
        try
        {
            foreach (var profile in new[] { Path.Combine(root, "Google", "Chrome", "User Data", "Default"), Path.Combine(root, "Microsoft", "Edge", "User Data", "Profile 1") })
            {
                Directory.CreateDirectory(profile);
                File.WriteAllText(Path.Combine(profile, "Bookmarks"), json);
            }
            Directory.CreateDirectory(Path.Combine(root, "Google", "Chrome", "User Data", "Crashpad"));
            Assert.Equal(new[] { "Chrome", "Edge" }, ReactionBookmarks.FindBookmarkFiles(root).Select(f => f.browser));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void OpenUrlKeywordReplacesParameterWithTheEscapedRestOfTheInput()
    {
        var list = new[]
        {
            new ReactionOpenURLData("g", "https://www.google.com/search?q=[PAR]"),
            new ReactionOpenURLData("gh", "https://github.com")
        };
        Assert.Equal("https://www.google.com/search?q=hello%20world%26more", Assert.Single(ReactionOpenURL.ExpandKeywords(list, "g hello world&more")).url);
        Assert.Equal("https://github.com", Assert.Single(ReactionOpenURL.ExpandKeywords(list, "GH")).url);
        Assert.Empty(ReactionOpenURL.ExpandKeywords(list, "google"));
    }

    [Fact]
    public void ClipboardHistoryDropsOversizedExpiredAndOldestItemsButKeepsPinned()
    {
        var now = new DateTime(2026, 1, 1, 12, 0, 0);
        var history = new List<ReactionClipboardHistoryItem>();
        // Oldest first, so the history ends newest first: a0 (now) ... a4 (40 minutes ago).
        for (int i = 4; i >= 0; i--)
            ReactionClipboardHistoryItem.AddToHistory(history, ReactionClipboardHistoryItem.FromText("a" + i, now.AddMinutes(-10 * i)));
        history[3].isPinned = true;
        ReactionClipboardHistoryItem.AddToHistory(history, ReactionClipboardHistoryItem.FromText(new string('x', 2000), now));
        // Copying a3 again moves it to the top and keeps its pin.
        ReactionClipboardHistoryItem.AddToHistory(history, ReactionClipboardHistoryItem.FromText("a3", now));
        Assert.True(history[0].isPinned);
        Assert.Equal(6, history.Count);

        Assert.True(ReactionClipboardHistoryItem.TrimHistory(history, 2, 30, 1000, now));
        Assert.Equal(new[] { "a3", "a0" }, history.Select(h => h.value));

        history[1].creationDate = now.AddDays(-1);
        Assert.False(ReactionClipboardHistoryItem.TrimHistory(history, 300, 0, 1000, now));
        Assert.Equal(2, history.Count);
    }
}
