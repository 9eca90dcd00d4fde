namespace Selvavex.Core.Models;

/// <summary>Device IDs are twelve digits, shown in groups of three ("123 456 789 012").</summary>
public static class DeviceIdFormatter
{
    public static string DigitsOnly(string text) => new(text.Where(char.IsAsciiDigit).ToArray());

    public static bool IsValid(string deviceId) => deviceId.Length == 12 && deviceId.All(char.IsAsciiDigit);

    public static string Format(string deviceId) => string.Join(' ', DigitsOnly(deviceId).Chunk(3).Select(group => new string(group)));
}
