/*
 * Builds a help side panel in code. Its home view shows checklists, goal-based recommendations,
 * concept and how-to articles, tours and grouped script examples. Article, example-detail and
 * search-result views replace home by toggling the visibility of four panels. Content comes from a
 * HelpService created in the constructor, and checklist progress comes from an optional
 * ChecklistService; both checklists and recommendations depend on the UserGoals flags set through
 * Goals. Opening an article or example records the item being left on a back stack, and the back
 * button replays that stack. Tours and "open in editor" are not handled here but leave through
 * events for the host to act on.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using Talletix.Models;
using Talletix.Services;

namespace Talletix.Panels;

public partial class HelpPane : UserControl
{
    /// <summary>
    /// The single source for articles, examples and their text, created once in the constructor and
    /// never replaced.
    /// </summary>
    readonly HelpService _helpService;
    /// <summary>
    /// Backing field for ChecklistService; it is assigned only through the property so the
    /// FlagChanged subscription follows it.
    /// </summary>
    ChecklistService? _checklistService;
    /// <summary>
    /// Backing field for Goals; null or UserGoals.None hides both the checklist section and the
    /// recommended section.
    /// </summary>
    UserGoals? _goals;
    /// <summary>
    /// Id of the article now shown. The view methods keep at most one of this and _currentExampleId
    /// non-null, and both are null on home and on the filtered list. Search does not touch either,
    /// so after searching from an article the article id is still set and gets pushed when a result
    /// is opened.
    /// </summary>
    string? _currentArticleId;
    /// <summary>
    /// Id of the example now shown; the language combo, open and copy handlers do nothing while it
    /// is null.
    /// </summary>
    string? _currentExampleId;
    /// <summary>
    /// Back history. Each entry is the id of the article or example that was showing before a
    /// forward step, or null when the previous view was home or a list. For example, home, then
    /// article A, then related article B pushes null and then A; Back pops A and restores it, and
    /// Back again pops null and goes home. ShowHome clears it.
    /// </summary>
    readonly Stack<string?> _navigationStack = new();

    /// <summary>
    /// Maps example category keys to section titles; an unknown key is shown as-is. Ordering is
    /// kept separately in GetCategoryOrder, so a new category needs an entry in both places.
    /// </summary>
    static readonly Dictionary<string, string> _categoryDisplayNames = new()
    {
        ["getting-started"] = "Getting Started", ["browser"] = "Browser",
        ["data"] = "Data", ["queues"] = "Queues",
        ["ai"] = "AI", ["network"] = "Network", ["advanced"] = "Advanced",
    };

    /// <summary>
    /// Optional; when it is null, a missing article in ShowArticle is ignored without any log line.
    /// </summary>
    public IConsoleLogger? Logger { get; set; }

    /// <summary>Fires when the user clicks a tour item, e.g. "app-overview"</summary>
    public event Action<string>? TourRequested;

    /// <summary>Fires when the user clicks "Open in editor" on an example</summary>
    public event Action<string, string>? OpenExampleRequested;

    /// <summary>
    /// The setter detaches the handler from the old service before attaching it to the new one, so
    /// a replaced service no longer triggers rebuilds here. Assigning the same instance again
    /// removes and re-adds the handler rather than stacking a second one. Every assignment, null
    /// included, rebuilds the checklist section at once.
    /// </summary>
    public ChecklistService? ChecklistService
    {
        get => _checklistService;
        set
        {
            if (_checklistService != null)
                _checklistService.FlagChanged -= OnChecklistFlagChanged;
            _checklistService = value;
            if (_checklistService != null)
                _checklistService.FlagChanged += OnChecklistFlagChanged;
            PopulateChecklists();
        }
    }

    private void OnChecklistFlagChanged(string flag)
    {
        // Queues the rebuild on the control's dispatcher instead of running it inside the event,
        // so the UI work runs through the dispatcher after the service's handler has returned.
        Dispatcher.BeginInvoke(new Action(PopulateChecklists));
    }

    public UserGoals? Goals
    {
        get => _goals;
        // Changing goals rebuilds only the checklists; the recommended section picks up new goals
        // the next time ShowHome runs.
        set { _goals = value; PopulateChecklists(); }
    }

    public HelpPane()
    {
        _helpService = new HelpService();
        // InitializeComponent must run before ShowHome, because ShowHome fills and toggles named
        // XAML elements that exist only once it has run.
        InitializeComponent();
        ShowHome();
    }

    // ─── Home Panel ──────────────────────────────────

    public void ShowHome()
    {
        // Resets to the root by dropping both current ids and the whole back history, so Back has
        // nothing to return to from home.
        _currentArticleId = null;
        _currentExampleId = null;
        _navigationStack.Clear();
        ConceptsList.Children.Clear();
        HowToList.Children.Clear();

        // Checklists and recommendations are rebuilt on each visit to home, so they reflect the
        // current Goals and service state.
        PopulateChecklists();
        PopulateRecommendations();

        // Concepts
        foreach (var article in _helpService.GetArticlesByCategory("concepts"))
        {
            ConceptsList.Children.Add(CreateArticleCard(article));
        }

        // How-To
        foreach (var article in _helpService.GetArticlesByCategory("how-to"))
        {
            HowToList.Children.Add(CreateArticleCard(article));
        }

        // Tours (static)
        TourList.Children.Clear();
        // These tour titles and descriptions are repeated in the switch in
        // PopulateRecommendations, so the two lists must be edited together to match. Each id is
        // passed unchanged to TourRequested when its card is clicked.
        TourList.Children.Add(CreateTourCard("app-overview", "App Overview", "A quick tour of the main areas of Talletix."));
        TourList.Children.Add(CreateTourCard("your-first-script", "Your First Script", "Learn to write and run your first automation script."));
        TourList.Children.Add(CreateTourCard("your-first-workspace", "Your First Workspace", "Set up a workspace to organize scripts and data."));
        TourList.Children.Add(CreateTourCard("security-safety", "Security & Safety", "See the safeguards that protect your data and browsing."));
        TourList.Children.Add(CreateTourCard("setting-up-ai", "Setting Up AI", "Choose between CLI AI tools and local LLMs."));
        TourList.Children.Add(CreateTourCard("mcp-for-claude-code", "MCP for Claude Code", "Connect Claude Code to control the browser."));
        TourList.Children.Add(CreateTourCard("data-pipeline", "Data Pipeline", "Collect, process, and query data with store, queue, and search."));
        TourList.Children.Add(CreateTourCard("queue-workers", "Queue Workers", "Process queue items in parallel with worker pools."));

        // Examples
        PopulateExamplesList();

        // The four view panels are shown one at a time; every view method sets all four, plus the
        // back button.
        HomePanel.Visibility = Visibility.Visible;
        ArticlePanel.Visibility = Visibility.Collapsed;
        ExampleDetailPanel.Visibility = Visibility.Collapsed;
        SearchResultsPanel.Visibility = Visibility.Collapsed;
        BackButton.Visibility = Visibility.Collapsed;
        // Clearing the box raises SearchBox_TextChanged. Because the results panel was collapsed
        // just above, that handler sees it hidden and does not call ShowHome a second time.
        SearchBox.Text = "";
    }

    private void PopulateExamplesList()
    {
        ExamplesList.Children.Clear();
        // Groups examples by category and sorts the groups by GetCategoryOrder. Unknown categories
        // rank 99, and because OrderBy is stable they keep the order in which GroupBy first met
        // them. Examples inside a group stay in the order the service returned them.
        var grouped = _helpService.GetAllExamples().GroupBy(e => e.Category)
            .OrderBy(g => GetCategoryOrder(g.Key));

        foreach (var group in grouped)
        {
            // A category without a display name is shown by its raw key, upper-cased like the
            // others.
            var displayName = _categoryDisplayNames.TryGetValue(group.Key, out var name) ? name : group.Key;

            // The header's top gap is 0 only for the getting-started group, which sorts first; if
            // that group is absent, the first header still gets a 12-unit gap.
            ExamplesList.Children.Add(new TextBlock
            {
                Text = displayName.ToUpperInvariant(),
                FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("TextSecondary"),
                Margin = new Thickness(4, group.Key == "getting-started" ? 0 : 12, 0, 6),
                Opacity = 0.7
            });

            foreach (var example in group)
            {
                ExamplesList.Children.Add(CreateExampleCard(example));
            }
        }
    }

    private void PopulateRecommendations()
    {
        RecommendedList.Children.Clear();

        // Without goals, or with UserGoals.None, the section is emptied above and hidden here.
        if (Goals == null || Goals.Value == UserGoals.None)
        {
            RecommendedSection.Visibility = Visibility.Collapsed;
            return;
        }

        var goals = Goals.Value;
        // Sets are used because several goals share ids. DataCollection plus ResearchMonitoring
        // yields the articles create-workspace and workspaces and the tours your-first-workspace,
        // data-pipeline and queue-workers, each once rather than twice.
        var articleIds = new HashSet<string>();
        var tourIds = new HashSet<string>();

        if (goals.HasFlag(UserGoals.WebAutomation))
        {
            articleIds.Add("write-first-script");
            articleIds.Add("scripting");
            tourIds.Add("your-first-script");
        }

        if (goals.HasFlag(UserGoals.DataCollection))
        {
            articleIds.Add("create-workspace");
            articleIds.Add("workspaces");
            tourIds.Add("your-first-workspace");
            tourIds.Add("data-pipeline");
            tourIds.Add("queue-workers");
        }

        if (goals.HasFlag(UserGoals.AiAssistedBrowsing))
        {
            articleIds.Add("ai-setup-guide");
            articleIds.Add("mcp-overview");
            tourIds.Add("setting-up-ai");
            tourIds.Add("mcp-for-claude-code");
            tourIds.Add("security-safety");
        }

        if (goals.HasFlag(UserGoals.ResearchMonitoring))
        {
            articleIds.Add("create-workspace");
            articleIds.Add("workspaces");
            tourIds.Add("your-first-workspace");
            tourIds.Add("data-pipeline");
        }

        if (goals.HasFlag(UserGoals.Exploring))
        {
            tourIds.Add("app-overview");
            tourIds.Add("security-safety");
        }

        // Tours are added before articles, so recommended tours always appear above recommended
        // articles.
        foreach (var tourId in tourIds)
        {
            // A tour id with no case here is shown with the id itself as the title and an empty
            // description.
            var (title, desc) = tourId switch
            {
                "app-overview" => ("App Overview", "A quick tour of the main areas of Talletix."),
                "your-first-script" => ("Your First Script", "Learn to write and run your first automation script."),
                "your-first-workspace" => ("Your First Workspace", "Set up a workspace to organize scripts and data."),
                "security-safety" => ("Security & Safety", "See the safeguards that protect your data and browsing."),
                "setting-up-ai" => ("Setting Up AI", "Choose between CLI AI tools and local LLMs."),
                "mcp-for-claude-code" => ("MCP for Claude Code", "Connect Claude Code to control the browser."),
                "data-pipeline" => ("Data Pipeline", "Collect, process, and query data with store, queue, and search."),
                "queue-workers" => ("Queue Workers", "Process queue items in parallel with worker pools."),
                _ => (tourId, "")
            };
            RecommendedList.Children.Add(CreateTourCard(tourId, title, desc));
        }

        // Article ids the service cannot resolve are skipped without notice, so an unknown id
        // simply drops out of the recommendations.
        foreach (var articleId in articleIds)
        {
            var article = _helpService.GetArticle(articleId);
            if (article != null)
                RecommendedList.Children.Add(CreateArticleCard(article));
        }

        // The section is shown only when at least one card was added.
        RecommendedSection.Visibility = RecommendedList.Children.Count > 0
            ? Visibility.Visible : Visibility.Collapsed;

        if (RecommendedSection.Visibility == Visibility.Visible)
            RecommendedSection.Margin = new Thickness(0, 0, 0, 16);
    }

    // ─── Article Viewer ──────────────────────────────

    public void ShowArticle(string articleId)
    {
        // A missing id logs a warning and returns before touching the stack or the panels, so the
        // current view and history stay as they were.
        var article = _helpService.GetArticle(articleId);
        if (article == null)
        {
            Logger?.Log("warn", $"Help article '{articleId}' not found");
            return;
        }

        // Pushes only _currentArticleId. Coming from home, a list or an example view pushes null,
        // so Back from this article goes home rather than to the example.
        _navigationStack.Push(_currentArticleId);
        _currentArticleId = articleId;
        _currentExampleId = null;

        string content = _helpService.LoadArticleContent(articleId);
        ArticleViewer.Markdown = content;

        // Any category other than "how-to" is labelled Concepts in the breadcrumb.
        var categoryLabel = article.Category == "how-to" ? "How-To" : "Concepts";
        BreadcrumbText.Text = $"Help > {categoryLabel} > {article.Title}";
        PopulateRelatedArticles(article);

        HomePanel.Visibility = Visibility.Collapsed;
        ArticlePanel.Visibility = Visibility.Visible;
        ExampleDetailPanel.Visibility = Visibility.Collapsed;
        SearchResultsPanel.Visibility = Visibility.Collapsed;
        BackButton.Visibility = Visibility.Visible;
    }

    // ─── Contextual Help (filtered list) ─────────────

    public void ShowContextualHelp(string paneContentId)
    {
        // One match opens that article directly, several matches show them as a list titled "Help
        // for this pane", and none falls back to home.
        var matching = _helpService.GetArticlesForPane(paneContentId);
        if (matching.Count == 1)
            ShowArticle(matching[0].Id);
        else if (matching.Count > 1)
            ShowFilteredList("Help for this pane", matching);
        else
            ShowHome();
    }

    private void ShowFilteredList(string header, List<HelpArticle> articles)
    {
        // Sets _currentArticleId to null, so an article opened from this list pushes null; Back
        // from that article then goes home rather than back to the list.
        _navigationStack.Push(_currentArticleId);
        _currentArticleId = null;
        _currentExampleId = null;

        SearchResultsHeader.Text = header;
        SearchResultsList.Children.Clear();

        // Only "concepts" and "how-to" articles are listed here; articles in any other category
        // are left out.
        var concepts = articles.Where(a => a.Category == "concepts").ToList();
        var howTos = articles.Where(a => a.Category == "how-to").ToList();

        if (concepts.Count > 0)
        {
            SearchResultsList.Children.Add(new TextBlock
            {
                Text = "CONCEPTS",
                Style = (Style)FindResource("GSectionHeader"),
                Margin = new Thickness(4, 0, 0, 8)
            });
            foreach (var article in concepts)
                SearchResultsList.Children.Add(CreateArticleCard(article));
        }

        if (howTos.Count > 0)
        {
            // The how-to header gets a 16-unit top gap only when a concepts group was drawn above
            // it.
            SearchResultsList.Children.Add(new TextBlock
            {
                Text = "HOW-TO GUIDES",
                Style = (Style)FindResource("GSectionHeader"),
                Margin = new Thickness(4, concepts.Count > 0 ? 16 : 0, 0, 8)
            });
            foreach (var article in howTos)
                SearchResultsList.Children.Add(CreateArticleCard(article));
        }

        HomePanel.Visibility = Visibility.Collapsed;
        ArticlePanel.Visibility = Visibility.Collapsed;
        ExampleDetailPanel.Visibility = Visibility.Collapsed;
        SearchResultsPanel.Visibility = Visibility.Visible;
        BackButton.Visibility = Visibility.Visible;
    }

    // ─── Search ──────────────────────────────────────

    private void Search(string query)
    {
        // A blank query shows home instead of an empty result list.
        if (string.IsNullOrWhiteSpace(query))
        {
            ShowHome();
            return;
        }

        var articles = _helpService.SearchArticles(query);
        var examples = _helpService.SearchExamples(query);
        // The count covers every article and example returned, including articles in categories
        // not listed below. A count of 1 gives '1 result for "x"', and 3 gives '3 results for
        // "x"'.
        var resultCount = articles.Count + examples.Count;

        SearchResultsHeader.Text = $"{resultCount} result{(resultCount == 1 ? "" : "s")} for \"{query}\"";
        SearchResultsList.Children.Clear();

        var concepts = articles.Where(a => a.Category == "concepts").ToList();
        var howTos = articles.Where(a => a.Category == "how-to").ToList();

        if (concepts.Count > 0)
        {
            SearchResultsList.Children.Add(new TextBlock
            {
                Text = "CONCEPTS",
                Style = (Style)FindResource("GSectionHeader"),
                Margin = new Thickness(4, 0, 0, 8)
            });
            foreach (var article in concepts)
                SearchResultsList.Children.Add(CreateArticleCard(article));
        }

        if (howTos.Count > 0)
        {
            SearchResultsList.Children.Add(new TextBlock
            {
                Text = "HOW-TO GUIDES",
                Style = (Style)FindResource("GSectionHeader"),
                Margin = new Thickness(4, concepts.Count > 0 ? 16 : 0, 0, 8)
            });
            foreach (var article in howTos)
                SearchResultsList.Children.Add(CreateArticleCard(article));
        }

        // The examples header's top gap depends on articles.Count, the total, not on whether a
        // concepts or how-to group was drawn.
        if (examples.Count > 0)
        {
            SearchResultsList.Children.Add(new TextBlock
            {
                Text = "SCRIPT EXAMPLES",
                Style = (Style)FindResource("GSectionHeader"),
                Margin = new Thickness(4, articles.Count > 0 ? 16 : 0, 0, 8)
            });
            foreach (var example in examples)
                SearchResultsList.Children.Add(CreateExampleCard(example));
        }

        // Search neither pushes onto the back stack nor changes the current ids, so Back from
        // results pops whatever history came before the search.
        HomePanel.Visibility = Visibility.Collapsed;
        ArticlePanel.Visibility = Visibility.Collapsed;
        ExampleDetailPanel.Visibility = Visibility.Collapsed;
        SearchResultsPanel.Visibility = Visibility.Visible;
        BackButton.Visibility = Visibility.Visible;
    }

    // ─── Card Builders ───────────────────────────────

    private Border CreateArticleCard(HelpArticle article)
    {
        // This card layout is shared with CreateExampleCard and CreateTourCard: a fixed 28-unit
        // icon column, then a star column for the title and description.
        var card = new Border
        {
            Style = (Style)FindResource("GCard"),
            Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 0, 6),
            Cursor = Cursors.Hand
        };

        // Concepts articles get one glyph, and every other category gets the other.
        var icon = article.Category == "concepts" ? "\uE82D" : "\uE8A5";
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var iconText = new TextBlock
        {
            Text = icon,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 16,
            Foreground = (Brush)FindResource("AccentBlue"),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0)
        };
        Grid.SetColumn(iconText, 0);

        var content = new StackPanel { Margin = new Thickness(4, 0, 0, 0) };
        Grid.SetColumn(content, 1);
        content.Children.Add(new TextBlock
        {
            Text = article.Title,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("TextPrimary")
        });
        content.Children.Add(new TextBlock
        {
            Text = article.Description,
            FontSize = 12,
            Foreground = (Brush)FindResource("TextSecondary"),
            TextWrapping = TextWrapping.Wrap
        });

        grid.Children.Add(iconText);
        grid.Children.Add(content);
        card.Child = grid;

        // Copies the id into a local so the click handler captures only the string.
        var articleId = article.Id;
        // The click goes through ShowArticle, which records the current view on the back stack
        // before switching.
        card.MouseLeftButtonUp += (_, _) => ShowArticle(articleId);
        return card;
    }

    private Border CreateExampleCard(ScriptExample example)
    {
        var card = new Border
        {
            Style = (Style)FindResource("GCard"),
            Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 0, 6),
            Cursor = Cursors.Hand
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var iconText = new TextBlock
        {
            Text = "\uE943",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 16,
            Foreground = (Brush)FindResource("AccentPurple"),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0)
        };
        Grid.SetColumn(iconText, 0);

        var content = new StackPanel { Margin = new Thickness(4, 0, 0, 0) };
        Grid.SetColumn(content, 1);

        // Title row with badges
        var titleRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 2) };
        titleRow.Children.Add(new TextBlock
        {
            Text = example.Title,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("TextPrimary"),
            Margin = new Thickness(0, 0, 6, 0)
        });

        titleRow.Children.Add(CreateDifficultyBadge(example.Difficulty));

        var languages = _helpService.GetAvailableLanguages(example.Id);
        foreach (var lang in languages)
        {
            var pill = CreateLanguagePill(lang);
            // The first language gets a wider left gap to separate the pills from the difficulty
            // badge. The check compares by value, so a later duplicate of the first string also
            // gets it. An empty list adds no pills and never reaches languages[0].
            if (lang == languages[0])
                ((Border)pill).Margin = new Thickness(8, 0, 4, 0);
            titleRow.Children.Add(pill);
        }

        content.Children.Add(titleRow);
        content.Children.Add(new TextBlock
        {
            Text = example.Description,
            FontSize = 12,
            Foreground = (Brush)FindResource("TextSecondary"),
            TextWrapping = TextWrapping.Wrap
        });

        grid.Children.Add(iconText);
        grid.Children.Add(content);
        card.Child = grid;

        var exampleId = example.Id;
        // The click opens the detail view, which pushes the current article or example onto the
        // back stack.
        card.MouseLeftButtonUp += (_, _) => ShowExampleDetail(exampleId);
        return card;
    }

    private UIElement CreateLanguagePill(string lang)
    {
        // Matching is case-insensitive through ToLower, and the label is upper-cased, so "Lua" and
        // "lua" both show "LUA" in the blue accent. Unknown languages use the secondary text
        // brush.
        var brush = lang.ToLower() switch
        {
            "js" => (Brush)FindResource("AccentOrange"),
            "lua" => (Brush)FindResource("AccentBlue"),
            "janet" => (Brush)FindResource("AccentPurple"),
            _ => (Brush)FindResource("TextSecondary"),
        };

        // Returned as UIElement but built as a Border, which is why callers cast back to Border to
        // change the margin.
        return new Border
        {
            BorderBrush = brush,
            BorderThickness = new Thickness(0.5),
            CornerRadius = new CornerRadius(2),
            Padding = new Thickness(4, 0, 4, 1),
            Margin = new Thickness(0, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = lang.ToUpper(),
                FontSize = 9,
                FontWeight = FontWeights.Bold,
                Foreground = brush
            }
        };
    }

    private Border CreateDifficultyBadge(string difficulty)
    {
        // An unknown difficulty string is shown verbatim on the blue accent.
        var (text, colorKey) = difficulty switch
        {
            "beginner" => ("Beginner", "AccentGreen"),
            "intermediate" => ("Intermediate", "AccentOrange"),
            "advanced" => ("Advanced", "AccentPurple"),
            _ => (difficulty, "AccentBlue"),
        };

        var brush = (Brush)FindResource(colorKey);
        return new Border
        {
            Background = brush,
            Opacity = 0.85,
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(6, 1, 6, 1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = text,
                FontSize = 10,
                Foreground = System.Windows.Media.Brushes.White,
                FontWeight = FontWeights.SemiBold
            }
        };
    }

    // ─── Example Detail ──────────────────────────────

    private void ShowExampleDetail(string exampleId)
    {
        var example = _helpService.GetExample(exampleId);
        // An unknown example id returns without logging, leaving the view and history unchanged.
        if (example == null) return;

        // Records whichever item is showing, so Back can return to the article or example being
        // left; null means home or a list.
        _navigationStack.Push(_currentArticleId ?? _currentExampleId);
        _currentExampleId = exampleId;
        _currentArticleId = null;

        var categoryDisplay = _categoryDisplayNames.TryGetValue(example.Category, out var dn) ? dn : example.Category;
        ExampleBreadcrumb.Text = $"Help > Examples > {categoryDisplay} > {example.Title}";

        ExampleTitle.Text = example.Title;
        ExampleDescription.Text = example.Description;

        // Badges are rebuilt on every call, so switching examples leaves no pills from the
        // previous one.
        ExampleBadges.Children.Clear();
        ExampleBadges.Children.Add(CreateDifficultyBadge(example.Difficulty));

        foreach (var lang in _helpService.GetAvailableLanguages(exampleId))
        {
            var pill = CreateLanguagePill(lang);
            ((Border)pill).Margin = new Thickness(8, 0, 4, 0);
            ExampleBadges.Children.Add(pill);
        }

        ExampleBadges.Children.Add(new TextBlock
        {
            Text = example.EstimatedTime,
            FontSize = 11,
            Foreground = (Brush)FindResource("TextSecondary"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0)
        });

        // Each prerequisite is shown as its own grey chip after the estimated time.
        if (example.Prerequisites.Length > 0)
        {
            foreach (var prereq in example.Prerequisites)
            {
                ExampleBadges.Children.Add(new Border
                {
                    Background = (Brush)FindResource("BgSecondary"),
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(6, 1, 6, 1),
                    Margin = new Thickness(4, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = prereq,
                        FontSize = 10,
                        Foreground = (Brush)FindResource("TextSecondary")
                    }
                });
            }
        }

        // Uses whatever language is already chosen in the combo box, which persists across
        // examples. With no selection or no Tag it falls back to "js". The open and copy handlers
        // repeat the same lookup.
        var selectedLang = (ExampleLanguageCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "js";
        string code = _helpService.LoadExampleContent(exampleId, selectedLang);
        ExampleCodePreview.Text = code;

        HomePanel.Visibility = Visibility.Collapsed;
        ArticlePanel.Visibility = Visibility.Collapsed;
        ExampleDetailPanel.Visibility = Visibility.Visible;
        SearchResultsPanel.Visibility = Visibility.Collapsed;
        BackButton.Visibility = Visibility.Visible;
    }

    private void ExampleLanguageCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // There is nothing to reload when no example is shown, for instance when the selection
        // changes while home or an article is visible.
        if (_currentExampleId == null) return;
        var lang = (ExampleLanguageCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "js";
        var code = _helpService.LoadExampleContent(_currentExampleId, lang);
        ExampleCodePreview.Text = code;
    }

    private void OpenInEditor_Click(object sender, RoutedEventArgs e)
    {
        if (_currentExampleId == null) return;
        var example = _helpService.GetExample(_currentExampleId);
        if (example == null) return;

        var lang = (ExampleLanguageCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "js";
        var code = _helpService.LoadExampleContent(_currentExampleId, lang);

        // The file name is the title lower-cased with spaces turned into underscores, plus the
        // language tag. For example, title "Scrape A Page" with "lua" gives "scrape_a_page.lua".
        // Other characters in the title are kept as they are.
        var fileName = example.Title.ToLower().Replace(" ", "_") + "." + lang;
        // The pane only raises the event; opening an editor is left to a subscriber, and with none
        // the click has no effect.
        OpenExampleRequested?.Invoke(fileName, code);
    }

    private void CopyCode_Click(object sender, RoutedEventArgs e)
    {
        if (_currentExampleId == null) return;
        var lang = (ExampleLanguageCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "js";
        // Loads the content again from the service for the selected language rather than reading
        // the preview text box.
        var code = _helpService.LoadExampleContent(_currentExampleId, lang);
        Clipboard.SetText(code);
    }

    // ─── Related Articles ────────────────────────────

    private void PopulateRelatedArticles(HelpArticle article)
    {
        RelatedArticlesList.Children.Clear();

        // A null or empty related list hides the panel after clearing it.
        if (article.RelatedArticles == null || article.RelatedArticles.Length == 0)
        {
            RelatedArticlesPanel.Visibility = Visibility.Collapsed;
            return;
        }

        // Related ids that do not resolve are skipped; if none resolve, the panel is hidden below.
        foreach (var relatedId in article.RelatedArticles)
        {
            var related = _helpService.GetArticle(relatedId);
            if (related != null)
                RelatedArticlesList.Children.Add(CreateArticleCard(related));
        }

        RelatedArticlesPanel.Visibility = RelatedArticlesList.Children.Count > 0
            ? Visibility.Visible : Visibility.Collapsed;
    }

    // ─── Navigation ──────────────────────────────────

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        // Pops one entry. An article id is restored in place without pushing, so repeated Back
        // walks down the stack, and the back button hides once nothing remains.
        if (_navigationStack.Count > 0)
        {
            var previousId = _navigationStack.Pop();
            // Cleared before restoring, so the example handlers stop acting on the example being
            // left.
            _currentExampleId = null;

            if (previousId != null)
            {
                var article = _helpService.GetArticle(previousId);
                if (article != null)
                {
                    _currentArticleId = previousId;
                    ArticleViewer.Markdown = _helpService.LoadArticleContent(previousId);
                    var catLabel = article.Category == "how-to" ? "How-To" : "Concepts";
                    BreadcrumbText.Text = $"Help > {catLabel} > {article.Title}";
                    PopulateRelatedArticles(article);

                    HomePanel.Visibility = Visibility.Collapsed;
                    ArticlePanel.Visibility = Visibility.Visible;
                    ExampleDetailPanel.Visibility = Visibility.Collapsed;
                    SearchResultsPanel.Visibility = Visibility.Collapsed;
                    // The back button stays visible only while more history remains.
                    BackButton.Visibility = _navigationStack.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                    return;
                }

                // An id that is not an article is tried as an example. ShowExampleDetail rebuilds
                // that view and pushes onto the stack itself.
                var example = _helpService.GetExample(previousId);
                if (example != null)
                {
                    ShowExampleDetail(previousId);
                    return;
                }
            }
        }

        // Reached on an empty stack, on a null entry, or on an id that resolves to neither an
        // article nor an example; ShowHome also clears any remaining history.
        ShowHome();
    }

    // ─── Tour Cards ──────────────────────────────────

    private Border CreateTourCard(string tourId, string title, string description)
    {
        var card = new Border
        {
            Style = (Style)FindResource("GCard"),
            Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 0, 6),
            Cursor = Cursors.Hand
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var iconText = new TextBlock
        {
            Text = "\uE805",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 16,
            Foreground = (Brush)FindResource("AccentBlue"),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0)
        };
        Grid.SetColumn(iconText, 0);

        var content = new StackPanel { Margin = new Thickness(4, 0, 0, 0) };
        Grid.SetColumn(content, 1);
        content.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("TextPrimary")
        });
        content.Children.Add(new TextBlock
        {
            Text = description,
            FontSize = 12,
            Foreground = (Brush)FindResource("TextSecondary"),
            TextWrapping = TextWrapping.Wrap
        });

        grid.Children.Add(iconText);
        grid.Children.Add(content);
        card.Child = grid;

        // Tour cards do not navigate within the pane. They only raise TourRequested with the id,
        // and with no subscriber the click has no effect.
        card.MouseLeftButtonUp += (_, _) => TourRequested?.Invoke(tourId);
        return card;
    }

    // ─── Live Search ─────────────────────────────────

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Every change with non-blank text runs a full search. Blanking the box returns home only
        // when results are showing, so clearing it while an article is open keeps the article.
        var query = SearchBox.Text;
        if (string.IsNullOrWhiteSpace(query))
        {
            if (SearchResultsPanel.Visibility == Visibility.Visible)
                ShowHome();
        }
        else
        {
            Search(query);
        }
    }

    // ─── Checklists ──────────────────────────────────

    /// <summary>Force-refreshes checklist completion states.</summary>
    public void RefreshChecklists()
    {
        PopulateChecklists();
    }

    private void PopulateChecklists()
    {
        // Cleared first so that every rebuild, including the early returns, leaves no stale cards
        // behind.
        ChecklistsSection.Children.Clear();

        // Both a service and non-None goals are needed; either missing hides the section.
        if (ChecklistService == null || Goals == null || Goals.Value == UserGoals.None)
        {
            ChecklistsSection.Visibility = Visibility.Collapsed;
            return;
        }

        // An empty checklist result hides the whole section, header included.
        var checklists = ChecklistService.GetChecklistsForGoals(Goals.Value);
        if (checklists.Count == 0)
        {
            ChecklistsSection.Visibility = Visibility.Collapsed;
            return;
        }

        ChecklistsSection.Children.Add(new TextBlock
        {
            Text = "YOUR PROGRESS",
            Style = (Style)FindResource("GSectionHeader"),
            Margin = new Thickness(4, 0, 0, 8)
        });

        foreach (var checklist in checklists)
        {
            ChecklistsSection.Children.Add(CreateChecklistCard(checklist));
        }

        ChecklistsSection.Visibility = Visibility.Visible;
    }

    private Border CreateChecklistCard(Checklist checklist)
    {
        // The null-forgiving operator relies on PopulateChecklists, the only caller, having
        // returned already when ChecklistService is null. A checklist with total 0 counts as all
        // done, since 0 == 0.
        var (completed, total) = ChecklistService!.GetProgress(checklist);
        var allDone = completed == total;

        var card = new Border
        {
            Style = (Style)FindResource("GCard"),
            Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 0, 8)
        };

        var panel = new StackPanel();

        // Header row: title + progress count + dismiss button
        var headerGrid = new Grid();
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var titleBlock = new TextBlock
        {
            Text = checklist.Title,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("TextPrimary"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(titleBlock, 0);

        var countBlock = new TextBlock
        {
            Text = $"{completed} of {total}",
            FontSize = 11,
            Foreground = (Brush)FindResource("TextSecondary"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 4, 0),
        };
        Grid.SetColumn(countBlock, 1);

        var dismissBtn = new Button
        {
            Content = "\uE711",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 10,
            Padding = new Thickness(4, 2, 4, 2),
            Style = (Style)FindResource("GButton"),
            ToolTip = "Dismiss checklist",
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(dismissBtn, 2);
        var checklistId = checklist.Id;
        // Dismiss goes to the service read at click time, and then the whole section is rebuilt
        // from the service instead of only removing this card.
        dismissBtn.Click += (_, _) =>
        {
            ChecklistService.Dismiss(checklistId);
            PopulateChecklists();
        };

        headerGrid.Children.Add(titleBlock);
        headerGrid.Children.Add(countBlock);
        headerGrid.Children.Add(dismissBtn);
        panel.Children.Add(headerGrid);

        // Progress bar
        var progressBarBg = new Border
        {
            Height = 3,
            CornerRadius = new CornerRadius(1.5),
            Background = (Brush)FindResource("BgSecondary"),
            Margin = new Thickness(0, 8, 0, 8),
        };

        var progressBarFill = new Border
        {
            Height = 3,
            CornerRadius = new CornerRadius(1.5),
            Background = allDone ? (Brush)FindResource("AccentGreen") : (Brush)FindResource("AccentBlue"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
        };

        // Use a Grid to overlay the fill on the background, then set width via SizeChanged
        var progressGrid = new Grid { Margin = new Thickness(0, 8, 0, 8), Height = 3 };
        progressGrid.Children.Add(progressBarBg);
        progressGrid.Children.Add(progressBarFill);
        panel.Children.Add(progressGrid);

        // The fill width follows the grid's actual width on every resize, including the first
        // layout pass. For example, 2 of 5 at 300 wide gives 120; with total 0 the fraction is 0
        // and the fill has no width.
        progressGrid.SizeChanged += (_, _) =>
        {
            double pct = total > 0 ? (double)completed / total : 0;
            progressBarFill.Width = progressGrid.ActualWidth * pct;
        };

        // A fully completed checklist shows a single "All done!" row in place of its items.
        if (allDone)
        {
            var doneRow = new StackPanel { Orientation = Orientation.Horizontal };
            doneRow.Children.Add(new TextBlock
            {
                Text = "\uE73E",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 14,
                Foreground = (Brush)FindResource("AccentGreen"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
            });
            doneRow.Children.Add(new TextBlock
            {
                Text = "All done!",
                FontSize = 12,
                Foreground = (Brush)FindResource("AccentGreen"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            panel.Children.Add(doneRow);
        }
        else
        {
            // Items
            foreach (var item in checklist.Items)
            {
                panel.Children.Add(CreateChecklistItemRow(item));
            }
        }

        card.Child = panel;
        return card;
    }

    private FrameworkElement CreateChecklistItemRow(ChecklistItem item)
    {
        bool done = item.IsComplete();
        // Rows linked to a tour or an article get the hand cursor. Only linked rows that are still
        // incomplete get click and hover handlers below.
        bool isClickable = item.ArticleId != null || item.TourId != null;

        var grid = new Grid
        {
            Margin = new Thickness(0, 2, 0, 2),
            Cursor = isClickable ? Cursors.Hand : Cursors.Arrow,
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var icon = new TextBlock
        {
            Text = done ? "\uE73E" : "\uEA3A",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 14,
            Foreground = done ? (Brush)FindResource("AccentGreen") : (Brush)FindResource("TextSecondary"),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 0, 0),
            Opacity = done ? 1.0 : 0.5,
        };
        Grid.SetColumn(icon, 0);

        var content = new StackPanel();
        Grid.SetColumn(content, 1);

        var titleText = new TextBlock
        {
            Text = item.Title,
            FontSize = 12,
            Foreground = done ? (Brush)FindResource("TextSecondary") : (Brush)FindResource("TextPrimary"),
            TextDecorations = done ? System.Windows.TextDecorations.Strikethrough : null,
        };
        content.Children.Add(titleText);

        // The description is shown only for incomplete items; completed ones show just the
        // struck-through title.
        if (!done && item.Description != null)
        {
            content.Children.Add(new TextBlock
            {
                Text = item.Description,
                FontSize = 11,
                Foreground = (Brush)FindResource("TextSecondary"),
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.7,
            });
        }

        grid.Children.Add(icon);
        grid.Children.Add(content);

        if (isClickable && !done)
        {
            // The handler reads item when clicked, but completion was checked only when the row
            // was built. A row that becomes complete stays clickable until the section is rebuilt.
            grid.MouseLeftButtonUp += (_, _) =>
            {
                // Extra step: marking the AI article as read also sets the completion flag
                if (item.Id == "decide-ai-approach" && item.ArticleId == "ai-setup-guide")
                    ChecklistService?.SetFlag("Checklist_AiArticleRead");

                // A tour id wins over an article id when both are set. The article case goes
                // through ShowArticle, so it lands on the back stack.
                if (item.TourId != null)
                    TourRequested?.Invoke(item.TourId);
                else if (item.ArticleId != null)
                    ShowArticle(item.ArticleId);
            };
            // Hover dimming only marks the row as clickable and has no other effect.
            grid.MouseEnter += (_, _) => grid.Opacity = 0.7;
            grid.MouseLeave += (_, _) => grid.Opacity = 1.0;
        }

        return grid;
    }

    /// <summary>
    /// Fixed display order for example categories. Any category not listed gets 99 and sorts after
    /// all of these.
    /// </summary>
    private static int GetCategoryOrder(string category) => category switch
    {
        "getting-started" => 0,
        "browser" => 1,
        "data" => 2,
        "queues" => 3,
        "ai" => 4,
        "network" => 5,
        "advanced" => 6,
        _ => 99,
    };
}
