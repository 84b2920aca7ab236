/*
 * Checks RemoteOpsPolicyService.Evaluate against three method descriptors, changing the policy
 * through the settings repository between calls. Each test starts from an empty settings database,
 * so the first assertions show the default mode. Later Set calls take effect on the next Evaluate
 * without rebuilding the service.
 */
using System.IO;
using Talletix.Data;
using Talletix.RemoteOps;
using Xunit;

namespace Talletix.Tests.RemoteOps;

/// <summary>
/// The local Remote Ops policy the dispatcher evaluates before every method, read from the app
/// settings the Node's settings window writes.
/// </summary>
public sealed class RemoteOpsPolicyTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "talletix-remoteops-policy-" + Guid.NewGuid().ToString("N"));
    private readonly SettingsDatabase _settingsDb;
    private readonly AppSettingsRepository _settings;
    private readonly RemoteOpsPolicyService _policy;

    /// <summary>
    /// A low-risk read, a high-risk write and a medium-risk mutation: enough to tell the standard,
    /// read-only and full modes apart.
    /// </summary>
    private static readonly RemoteOpsMethodDescriptor FileRead = Descriptor("workspace.files.read", "read", "low", "readsWorkspaceFile");
    private static readonly RemoteOpsMethodDescriptor FileWrite = Descriptor("workspace.files.write", "mutation", "high", "writesWorkspaceFile");
    private static readonly RemoteOpsMethodDescriptor Reload = Descriptor("workspace.runtime.reload", "mutation", "medium", "reloadsWorkspaceRuntime");

    public RemoteOpsPolicyTests()
    {
        Directory.CreateDirectory(_dir);
        _settingsDb = new SettingsDatabase(Path.Combine(_dir, "settings.db"));
        _settings = new AppSettingsRepository(_settingsDb);
        _policy = new RemoteOpsPolicyService(_settings);
    }

    public void Dispose()
    {
        (_settingsDb as IDisposable)?.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// Only name, kind, risk and effect vary. Every descriptor lists both Desktop and Node, so no
    /// outcome here depends on host mode.
    /// </summary>
    private static RemoteOpsMethodDescriptor Descriptor(string name, string kind, string risk, string effect) =>
        new(name, "workspace", name, kind, risk, [effect], true, false, [], ["Desktop", "Node"], null, null, []);

    [Fact]
    public void Standard_mode_denies_high_risk_methods_until_allowlisted()
    {
        // Under the default standard mode, the medium-risk reload passes while the high-risk write
        // is refused.
        Assert.True(_policy.Evaluate(Reload).Allowed);
        var denied = _policy.Evaluate(FileWrite);
        Assert.False(denied.Allowed);
        Assert.Equal(RemoteOpsPolicyService.ModeStandard, denied.Mode);

        // The allowlist holds method names. Once the write is listed, standard mode allows it.
        _settings.Set(RemoteOpsPolicyService.AllowedHighRiskMethodsSettingKey, "workspace.files.write");
        Assert.True(_policy.Evaluate(FileWrite).Allowed);
    }

    [Fact]
    public void Read_only_mode_denied_methods_and_denied_effects_refuse_calls()
    {
        _settings.Set(RemoteOpsPolicyService.ModeSettingKey, RemoteOpsPolicyService.ModeReadOnly);
        Assert.True(_policy.Evaluate(FileRead).Allowed);
        // Read-only mode refuses the reload by its mutation kind, even though its risk is only
        // medium.
        Assert.False(_policy.Evaluate(Reload).Allowed);

        _settings.Set(RemoteOpsPolicyService.ModeSettingKey, RemoteOpsPolicyService.ModeFull);
        Assert.True(_policy.Evaluate(FileWrite).Allowed);
        // Full mode allows the high-risk write, but a method denial and an effect denial still
        // refuse calls. The refusal reason names the denied effect.
        _settings.Set(RemoteOpsPolicyService.DeniedMethodsSettingKey, "workspace.files.read");
        _settings.Set(RemoteOpsPolicyService.DeniedEffectsSettingKey, "writesWorkspaceFile");
        Assert.False(_policy.Evaluate(FileRead).Allowed);
        Assert.Contains("writesWorkspaceFile", _policy.Evaluate(FileWrite).Reason);
    }
}
