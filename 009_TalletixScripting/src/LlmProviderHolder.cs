using Talletix.Data;
using Talletix.Scripting;
using Talletix.Scripting.Ollama;

namespace Talletix.Services;

/// <summary>The app's current LLM provider, which settings changes replace.</summary>
public interface ILlmProviderHolder
{
    /// <summary>Null while AI features are turned off in the settings.</summary>
    ILlmProvider? Current { get; }
    void Reload();
}

/// <summary>
/// Holds an OllamaClientWrapper for the endpoint in the AI settings, made on first use and again on
/// Reload; forwards the provider's RequestCompleted so listeners survive a reload.
/// </summary>
public sealed class LlmProviderHolder(IAiSettingsRepository settings) : ILlmProviderHolder
{
    private readonly object _gate = new();
    private ILlmProvider? _current;
    private bool _loaded;

    public event EventHandler<LlmRequestInfo>? RequestCompleted;
    public event Action? LoadingStarted;
    public event Action? LoadingCompleted;
    public event Action<string>? LoadingFailed;

    public ILlmProvider? Current
    {
        get
        {
            lock (_gate)
                if (!_loaded) Reload();
            return _current;
        }
    }

    public void Reload()
    {
        lock (_gate)
        {
            LoadingStarted?.Invoke();
            try
            {
                if (_current != null) _current.RequestCompleted -= OnRequestCompleted;
                (_current as IDisposable)?.Dispose();
                var ai = settings.Load();
                _current = ai.Enabled ? new OllamaClientWrapper(ai.OllamaEndpoint) : null;
                if (_current != null) _current.RequestCompleted += OnRequestCompleted;
                _loaded = true;
                LoadingCompleted?.Invoke();
            }
            catch (Exception ex)
            {
                _current = null;
                _loaded = true;
                LoadingFailed?.Invoke(ex.Message);
            }
        }
    }

    private void OnRequestCompleted(object? sender, LlmRequestInfo info) => RequestCompleted?.Invoke(this, info);
}
