/*
 * Checks that Format splits twelve digits into space-separated groups of three and that DigitsOnly
 * strips spaces and hyphens back out. It also checks that IsValid accepts exactly twelve digits,
 * rejecting eleven and thirteen.
 */
using Selvavex.Core.Models;

namespace Selvavex.Tests;

public sealed class DeviceIdFormatterTests
{
    [Fact]
    public void Formatted_ids_strip_back_to_twelve_valid_digits()
    {
        var formatted = DeviceIdFormatter.Format("123456789012");
        Assert.Equal("123 456 789 012", formatted);
        Assert.Equal("123456789012", DeviceIdFormatter.DigitsOnly(formatted));
        Assert.Equal("123456789012", DeviceIdFormatter.DigitsOnly(" 123-456-789-012 "));
        Assert.True(DeviceIdFormatter.IsValid(DeviceIdFormatter.DigitsOnly(formatted)));

        Assert.False(DeviceIdFormatter.IsValid("12345678901"));
        Assert.False(DeviceIdFormatter.IsValid("1234567890123"));
    }
}
