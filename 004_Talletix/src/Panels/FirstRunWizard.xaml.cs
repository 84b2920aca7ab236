/*
 * Runs a four-step modal onboarding dialog that collects goal checkboxes and turns them into lists
 * of pane ids to show and hide. ShowStep is the one place that switches the visible step panel,
 * the progress dots and the button states, and it refills the safety text on step 3 and the
 * summary on step 4. Next_Click reads the checkboxes only when leaving step 2, so until then
 * _goals keeps its default value. Finishing sets Result and a true DialogResult. Skipping sets
 * UserSkipped and a false DialogResult and leaves Result null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Talletix.Data;
using Talletix.Models;

namespace Talletix.Panels;

/// <summary>
/// First-run onboarding wizard. Four steps: Welcome, Goals, Safety Nets, Done.
/// </summary>
public partial class FirstRunWizard : Window
{
    private readonly AppSettingsRepository _appSettings;
    /// <summary>
    /// One-based step number, kept within 1..TotalSteps and assigned only at the end of ShowStep.
    /// </summary>
    private int _currentStep = 1;
    private const int TotalSteps = 4;
    private UserGoals _goals;
    private readonly Ellipse[] _dots;

    /// <summary>The result after the wizard completes. Null if the user skipped.</summary>
    public WizardResult? Result { get; private set; }

    /// <summary>True if the user clicked "Skip for now".</summary>
    public bool UserSkipped { get; private set; }

    public FirstRunWizard(AppSettingsRepository appSettings)
    {
        _appSettings = appSettings;
        InitializeComponent();
        // Built after InitializeComponent because the dot elements exist only after that call.
        // Index i stands for step i + 1.
        _dots = new[] { Dot1, Dot2, Dot3, Dot4 };
        ShowStep(1);
    }

    private void ShowStep(int step)
    {
        StepWelcome.Visibility = Visibility.Collapsed;
        StepGoals.Visibility = Visibility.Collapsed;
        StepSafetyNets.Visibility = Visibility.Collapsed;
        StepDone.Visibility = Visibility.Collapsed;

        var current = GetStepPanel(step);
        current.Visibility = Visibility.Visible;

        // Dots fill up to and including the current step. At step 3, indices 0–2 get AccentBlue
        // and index 3 gets Border.
        for (var i = 0; i < _dots.Length; i++)
        {
            _dots[i].Fill = i < step
                ? (System.Windows.Media.Brush)FindResource("AccentBlue")
                : (System.Windows.Media.Brush)FindResource("Border");
        }

        BackButton.Visibility = step > 1 ? Visibility.Visible : Visibility.Collapsed;
        // On the last step Skip is hidden and Next becomes the finishing button, so the next click
        // goes to Finish.
        SkipButton.Visibility = step < TotalSteps ? Visibility.Visible : Visibility.Collapsed;
        NextButton.Content = step == TotalSteps ? "Start Using Talletix" : "Next";

        // These run on every visit, so going back to step 2, changing goals and coming forward
        // again rebuilds the summary from the newly read goals.
        if (step == 3)
            PopulateSafetyNets();
        if (step == 4)
            PopulateDoneSummary();

        _currentStep = step;
    }

    private UIElement GetStepPanel(int step) => step switch
    {
        1 => StepWelcome,
        2 => StepGoals,
        3 => StepSafetyNets,
        4 => StepDone,
        _ => StepWelcome
    };

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        // Goals are captured before leaving step 2 so the step 4 summary and Finish see the
        // current checkboxes. Back_Click does not read them.
        if (_currentStep == 2) ReadGoals();
        if (_currentStep < TotalSteps)
            ShowStep(_currentStep + 1);
        else
            Finish();
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        if (_currentStep > 1)
            ShowStep(_currentStep - 1);
    }

    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        UserSkipped = true;
        DialogResult = false;
        Close();
    }

    private void ReadGoals()
    {
        // Rebuilt from None each time so unchecked boxes drop their flags. An indeterminate (null)
        // checkbox counts as unchecked.
        _goals = UserGoals.None;
        if (GoalWebAutomation.IsChecked == true) _goals |= UserGoals.WebAutomation;
        if (GoalDataCollection.IsChecked == true) _goals |= UserGoals.DataCollection;
        if (GoalAiBrowsing.IsChecked == true) _goals |= UserGoals.AiAssistedBrowsing;
        if (GoalResearch.IsChecked == true) _goals |= UserGoals.ResearchMonitoring;
        if (GoalExploring.IsChecked == true) _goals |= UserGoals.Exploring;
    }

    private void PopulateSafetyNets()
    {
        SafetyIntro.Text = "Talletix gives external AI tools powerful control over the browser. Here's how you stay in charge:";
        SafetyToolApproval.Text = "28 sensitive tools (click, type, navigate, etc.) require your explicit approval before executing. You see the exact parameters. Session trust resets on every restart.";
        SafetyDomainWhitelist.Text = "AI can only navigate to domains you've approved. New domains trigger an approval dialog.";
        SafetyAuditLog.Text = "Every MCP tool call is recorded with parameters, results, timing, and errors. The AI cannot read or clear its own audit trail.";
        SafetySecrets.Text = "Secrets are DPAPI-encrypted at rest. MCP-executed scripts cannot read decrypted values.";
        SafetyRobots.Text = "Scripted navigation respects robots.txt by default.";
        SafetyLoopback.Text = "The MCP server binds to 127.0.0.1 exclusively. No remote connections accepted.";
    }

    private void PopulateDoneSummary()
    {
        var goalDescriptions = new List<string>();
        if ((_goals & UserGoals.WebAutomation) != 0) goalDescriptions.Add("Web Automation");
        if ((_goals & UserGoals.DataCollection) != 0) goalDescriptions.Add("Data Collection");
        if ((_goals & UserGoals.AiAssistedBrowsing) != 0) goalDescriptions.Add("AI-Assisted Browsing");
        if ((_goals & UserGoals.ResearchMonitoring) != 0) goalDescriptions.Add("Research & Monitoring");
        if ((_goals & UserGoals.Exploring) != 0) goalDescriptions.Add("Exploring");

        // With no flags set the text falls back to a generic label, which matches the layout
        // preset treating None like Exploring.
        var summary = goalDescriptions.Count > 0
            ? string.Join(", ", goalDescriptions)
            : "General exploration";

        DoneSummary.Text = $"Goals: {summary}\n\nPanels arranged for your goals. Change anytime from the View menu or Ctrl+K.";
    }

    private void Finish()
    {
        var (panesToShow, panesToHide) = GetLayoutPresetForGoals(_goals);
        Result = new WizardResult
        {
            WasCompleted = true,
            Goals = _goals,
            PanesToShow = panesToShow,
            PanesToHide = panesToHide
        };
        DialogResult = true;
        Close();
    }

    /// <summary>Map goal flags to the pane layout hide/show lists.</summary>
    private static (List<string> panesToShow, List<string> panesToHide) GetLayoutPresetForGoals(UserGoals goals)
    {
        // A set removes duplicates, since several goals add the same pane (for example, four
        // branches add "workspace"). For WebAutomation plus AiAssistedBrowsing, the shown list is
        // console, history, llminsight, mcphistory, taskmanager, workspace. The hidden list is
        // queueprocessor, queues, searchIndex, secrets, store, terminal.
        var shown = new HashSet<string>();

        shown.Add("console");

        if (goals.HasFlag(UserGoals.WebAutomation))
        {
            shown.Add("workspace");
            shown.Add("taskmanager");
        }

        if (goals.HasFlag(UserGoals.DataCollection))
        {
            shown.Add("workspace");
            shown.Add("store");
            shown.Add("queues");
            shown.Add("searchIndex");
        }

        if (goals.HasFlag(UserGoals.AiAssistedBrowsing))
        {
            shown.Add("llminsight");
            shown.Add("history");
            shown.Add("mcphistory");
        }

        if (goals.HasFlag(UserGoals.ResearchMonitoring))
        {
            shown.Add("workspace");
            shown.Add("history");
            shown.Add("searchIndex");
            shown.Add("store");
        }

        // No goals at all gives the same layout as Exploring: console, workspace and history.
        if (goals.HasFlag(UserGoals.Exploring) || goals == UserGoals.None)
        {
            shown.Add("workspace");
            shown.Add("history");
        }

        var show = shown.OrderBy(p => p).ToList();
        // The hide list is every known id not shown. No branch adds "secrets", "queueprocessor" or
        // "terminal", so those three are always hidden.
        var hide = AllPaneIds.Except(shown).OrderBy(p => p).ToList();

        return (show, hide);
    }

    private static readonly HashSet<string> AllPaneIds = new()
    {
        "console", "workspace", "history", "secrets", "llminsight",
        "taskmanager", "searchIndex", "store", "queues", "queueprocessor",
        "mcphistory", "terminal"
    };
}
