using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Talletix.Actions;

/// <summary>
/// Metadata for action step types, defining behavior and properties.
/// </summary>
[AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
public class StepTypeMetadataAttribute : Attribute
{
    /// <summary>
    /// Whether this step type requires a CSS/XPath selector.
    /// </summary>
    public bool RequiresSelector { get; set; } = true;

    /// <summary>
    /// Whether this step type has a configurable timeout.
    /// </summary>
    public bool HasTimeout { get; set; }

    /// <summary>
    /// Whether an empty selector should be treated as success (selector is optional).
    /// </summary>
    public bool TreatEmptyAsSuccess { get; set; }

    /// <summary>
    /// Category for grouping in UI (Action, Wait, Control, etc.).
    /// </summary>
    public string Category { get; set; } = "Action";

    /// <summary>
    /// Human-readable description for UI display.
    /// </summary>
    public string Description { get; set; } = "";
}

/// <summary>
/// Extension methods for getting step type metadata.
/// </summary>
public static class StepTypeExtensions
{
    private static readonly Dictionary<ActionStepType, StepTypeMetadataAttribute> _metadataCache = new();

    /// <summary>
    /// The cache is filled once in the static constructor and only read afterwards.
    /// </summary>
    static StepTypeExtensions()
    {
        // Pre-cache all metadata at startup
        foreach (ActionStepType type in Enum.GetValues(typeof(ActionStepType)))
        {
            var fieldInfo = typeof(ActionStepType).GetField(type.ToString());
            var attr = fieldInfo?.GetCustomAttributes(typeof(StepTypeMetadataAttribute), false)
                .FirstOrDefault() as StepTypeMetadataAttribute;
            // Members without the attribute get defaults: RequiresSelector true, no timeout, not
            // empty-as-success, category "Action".
            _metadataCache[type] = attr ?? new StepTypeMetadataAttribute();
        }
    }

    /// <summary>
    /// Gets metadata for a step type.
    /// </summary>
    public static StepTypeMetadataAttribute GetMetadata(this ActionStepType stepType)
    {
        // The fallback covers integer values cast to ActionStepType that are not declared members.
        return _metadataCache.TryGetValue(stepType, out var metadata)
            ? metadata
            : new StepTypeMetadataAttribute();
    }

    /// <summary>
    /// Determines if this step type requires a selector.
    /// </summary>
    public static bool RequiresSelector(this ActionStepType stepType)
    {
        return stepType.GetMetadata().RequiresSelector;
    }

    /// <summary>
    /// Determines if this step type has a timeout property.
    /// </summary>
    public static bool HasTimeout(this ActionStepType stepType)
    {
        return stepType.GetMetadata().HasTimeout;
    }

    /// <summary>
    /// Determines if empty selector should be treated as success.
    /// </summary>
    public static bool TreatEmptyAsSuccess(this ActionStepType stepType)
    {
        return stepType.GetMetadata().TreatEmptyAsSuccess;
    }

    /// <summary>
    /// Gets the UI category for this step type.
    /// </summary>
    public static string GetCategory(this ActionStepType stepType)
    {
        return stepType.GetMetadata().Category;
    }

    /// <summary>
    /// Gets the description for this step type.
    /// </summary>
    public static string GetDescription(this ActionStepType stepType)
    {
        return stepType.GetMetadata().Description;
    }
}
