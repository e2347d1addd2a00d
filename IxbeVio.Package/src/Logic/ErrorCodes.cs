using IxbeVio.Core;

namespace IxbeVio.Package.Logic;

/// <summary>Stable codes shown to people and tickets. Never rename an existing one.</summary>
public static class ErrorCodes
{
    public static string Display(ClientError error) => $"TD-{(int)error}";
    public static string Display(IxbeVioError error) => $"TD-{(int)error}";
}
