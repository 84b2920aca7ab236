/*
 * Adds the storage, queue, secrets, settings and layout services of a script's context, set only
 * while it is being initialized.
 */
using Talletix.Data;

namespace Talletix.Scripting;

public sealed partial class ScriptContext
{
    public IScriptStoreRepository? Store { get; init; }
    public IScriptQueueRepository? Queue { get; init; }
    public ISecretsService? Secrets { get; init; }
    public IAppSettingsRepository? AppSettings { get; init; }
    public IDocumentLayoutService? Layout { get; init; }
}
