using ThymeApp;
using Xunit;

namespace Thyme.Tests;

public class ReactionSupportTests
{
    [Fact]
    public void GeneratePasswordHasTheLengthAndOnlyTheChosenClasses()
    {
        string all = Utils.GeneratePassword(true, true, true, 12);
        Assert.Equal(12, all.Length);
        Assert.True(all.Any(char.IsLower) && all.Any(char.IsUpper) && all.Any(char.IsDigit) && all.Any(c => !char.IsLetterOrDigit(c)));

        Assert.All(Utils.GeneratePassword(false, false, false, 64), c => Assert.True(char.IsLower(c)));
        Assert.All(Utils.GeneratePassword(true, true, false, 64), c => Assert.True(char.IsLetterOrDigit(c)));
        Assert.Equal(2, Utils.GeneratePassword(true, true, true, 2).Length);
    }

    [Fact]
    public void TimerParsesColonAndLetterFormsCarriesOverflowAndCapsAt99Hours()
    {
        TimeSpan Parse(string text) => ReactionTimer.ParseTimeString(text)?.ToTimeSpan() ?? TimeSpan.MinValue;
        Assert.Equal(new TimeSpan(1, 30, 0), Parse("1:30:00"));
        Assert.Equal(new TimeSpan(1, 30, 0), Parse("1h30m"));
        Assert.Equal(new TimeSpan(1, 31, 15), Parse("0h90m75s"));
        Assert.Equal(new TimeSpan(99, 59, 59), Parse("200h"));
        Assert.Equal(TimeSpan.MinValue, Parse("soon"));
    }
}
