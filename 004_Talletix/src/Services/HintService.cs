using System.Globalization;
using Talletix.Data;
using Talletix.Models;

namespace Talletix.Services;

/// <summary>
/// Central service that manages hint rules, shows contextual tips when appropriate,
/// and tracks whether each hint has been dismissed or exhausted.
/// </summary>
public class HintService
{
    private readonly AppSettingsRepository _appSettings;
    private readonly Dictionary<string, HintRule> _rules = new();
    /// <summary>
    /// MinValue makes the first TriggerHint pass the global cooldown check; ResetAll restores it.
    /// </summary>
    private DateTime _lastHintShownUtc = DateTime.MinValue;
    /// <summary>
    /// Spacing applied across all hints, on top of each rule's own Cooldown; only TriggerHint
    /// checks it, so calling CanShow directly bypasses it.
    /// </summary>
    private static readonly TimeSpan GlobalCooldown = TimeSpan.FromSeconds(90);

    public HintService(AppSettingsRepository appSettings)
    {
        _appSettings = appSettings;
    }

    /// <summary>Register a hint rule. Call once at startup for each built-in hint.</summary>
    public void Register(HintRule rule)
    {
        // Registering the same Id again replaces the earlier rule; persisted counts and flags are
        // keyed by Id, so they carry over.
        _rules[rule.Id] = rule;
    }

    /// <summary>Get a hint rule by its ID, or null if not registered.</summary>
    public HintRule? GetRule(string id)
    {
        return _rules.TryGetValue(id, out var rule) ? rule : null;
    }

    /// <summary>Get all registered rules.</summary>
    public List<HintRule> GetAllRules() => _rules.Values.ToList();

    /// <summary>
    /// Returns true when the hint with the given ID is eligible to show:
    /// not dismissed, shown fewer than MaxShows times, and cooldown has elapsed.
    /// </summary>
    public bool CanShow(string hintId)
    {
        if (!_rules.ContainsKey(hintId)) return false;
        var rule = _rules[hintId];

        // Check dismissed flag
        if (_appSettings.Get<bool>($"Hint_{hintId}_Dismissed")) return false;

        // Check show count
        var showCount = _appSettings.Get<int>($"Hint_{hintId}_ShowCount");
        // MaxShows of zero or less means the hint never shows.
        if (showCount >= rule.MaxShows) return false;

        // Check cooldown
        if (rule.Cooldown.HasValue)
        {
            // LastShown is stored as a round-trip ("O") string; ResetAll writes an empty string,
            // which fails TryParse and so imposes no cooldown.
            var lastShown = _appSettings.Get($"Hint_{hintId}_LastShown");
            if (lastShown != null && DateTime.TryParse(lastShown, (IFormatProvider?)null,
                    DateTimeStyles.RoundtripKind, out var lastUtc))
            {
                if (DateTime.UtcNow - lastUtc < rule.Cooldown.Value)
                    return false;
            }
        }

        return true;
    }

    /// <summary>Record that a hint was shown (increments count, records timestamp).</summary>
    public void RecordShown(string hintId)
    {
        // Recorded here rather than in TriggerHint, so the global cooldown starts only once the
        // caller actually displays the hint.
        _lastHintShownUtc = DateTime.UtcNow;
        var count = _appSettings.Get<int>($"Hint_{hintId}_ShowCount");
        _appSettings.Set($"Hint_{hintId}_ShowCount", count + 1);
        _appSettings.Set($"Hint_{hintId}_LastShown", DateTime.UtcNow.ToString("O"));
    }

    /// <summary>Mark a hint as dismissed (never show again).</summary>
    public void Dismiss(string hintId)
    {
        _appSettings.Set($"Hint_{hintId}_Dismissed", true);
    }

    /// <summary>Clear all hint state (dismissed flags, show counts, cooldown timestamps).</summary>
    public void ResetAll()
    {
        foreach (var hintId in _rules.Keys)
        {
            _appSettings.Set($"Hint_{hintId}_Dismissed", false);
            _appSettings.Set($"Hint_{hintId}_ShowCount", 0);
            _appSettings.Set($"Hint_{hintId}_LastShown", string.Empty);
            // Only Fired is deleted; the other three keys are overwritten with default values
            // instead.
            _appSettings.Delete($"Hint_{hintId}_Fired");
        }
        _lastHintShownUtc = DateTime.MinValue;
    }

    /// <summary>
    /// The sole delivery mechanism for every hint. Any feature that wants to show a tip
    /// calls TriggerHint with its string ID; HintService looks up the rule and raises HintRequested.
    /// </summary>
    public event Action<HintRule>? HintRequested;

    /// <summary>Shows the named hint if it is eligible and the global cooldown has elapsed.</summary>
    public void TriggerHint(string hintId)
    {
        // Checked before CanShow so that settings are not read while the global cooldown is
        // active.
        if (DateTime.UtcNow - _lastHintShownUtc < GlobalCooldown)
            return;
        if (!CanShow(hintId))
            return;

        // Safe index: CanShow has already returned false for unregistered IDs.
        var rule = _rules[hintId];
        HintRequested?.Invoke(rule);
    }
}
