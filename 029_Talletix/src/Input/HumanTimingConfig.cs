/*
 * Holds paired minimum and maximum bounds for the timing of simulated input steps, with a default
 * set and two presets: Fast shorter and Natural longer than the defaults in every pair.
 */
namespace Talletix.Input;

public class HumanTimingConfig
{
    /// <summary>
    /// Each Min/Max pair bounds one delay or duration. For example, the defaults allow a pre-click
    /// wait between 50 and 150.
    /// </summary>
    public int PreClickDelayMin { get; set; } = 50;
    public int PreClickDelayMax { get; set; } = 150;
    public int ClickDurationMin { get; set; } = 50;
    public int ClickDurationMax { get; set; } = 120;
    public int DoubleClickGapMin { get; set; } = 80;
    public int DoubleClickGapMax { get; set; } = 150;
    public int MouseMoveStepDelayMin { get; set; } = 5;
    public int MouseMoveStepDelayMax { get; set; } = 15;
    /// <summary>
    /// This is a single value rather than a range. Neither preset sets it, so both keep the default
    /// of 20.
    /// </summary>
    public int MouseMoveThreshold { get; set; } = 20;
    public int KeyPressDurationMin { get; set; } = 30;
    public int KeyPressDurationMax { get; set; } = 80;
    public int FocusToTypeDelayMin { get; set; } = 100;
    public int FocusToTypeDelayMax { get; set; } = 250;

    /// <summary>
    /// Each read builds a new instance, so a caller can change the result without affecting later
    /// reads of the preset.
    /// </summary>
    public static HumanTimingConfig Fast => new()
    {
        PreClickDelayMin = 10, PreClickDelayMax = 30,
        ClickDurationMin = 20, ClickDurationMax = 40,
        DoubleClickGapMin = 40, DoubleClickGapMax = 80,
        MouseMoveStepDelayMin = 2, MouseMoveStepDelayMax = 5,
        KeyPressDurationMin = 10, KeyPressDurationMax = 30,
        FocusToTypeDelayMin = 30, FocusToTypeDelayMax = 60,
    };

    public static HumanTimingConfig Natural => new()
    {
        PreClickDelayMin = 80, PreClickDelayMax = 200,
        ClickDurationMin = 80, ClickDurationMax = 180,
        DoubleClickGapMin = 100, DoubleClickGapMax = 200,
        MouseMoveStepDelayMin = 8, MouseMoveStepDelayMax = 20,
        KeyPressDurationMin = 50, KeyPressDurationMax = 120,
        FocusToTypeDelayMin = 150, FocusToTypeDelayMax = 350,
    };
}
