using ThymeApp;
using Xunit;

namespace Thyme.Tests;

public class ConverterTests
{
    [Fact]
    public void NumericBaseConvertConvertsBetweenBasesAndRejectsInvalidDigits()
    {
        Assert.Equal("FF", NumericBaseConvert.Convert("255", 10, 16));
        Assert.Equal("-101", NumericBaseConvert.Convert("-5", 10, 2));
        Assert.False(NumericBaseConvert.CanConvert("G", 16, 10));
        Assert.False(NumericBaseConvert.IsValidBase(37));
    }
}
