namespace Talletix.Semantics.Execution;

/// <summary>The execution families work may run in: plain HTTP ("api") or a headed browser ("browser").</summary>
public static class EnterpriseExecutionFamilies
{
    public const string Api = "api";
    public const string Browser = "browser";

    public static bool IsSupported(string? family) => family is Api or Browser;
}
