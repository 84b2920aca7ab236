/*
 * WPF code-behind for a job list with a category filter and queue controls. It raises an event for
 * each user action and leaves the host to act on it. The host supplies data through BindJobs,
 * SetCategories and SetFilteredJobs, and reports state back through SetStatus, SetQueueMode and
 * SetProgress. UpdateCount and SetProgress both write the count label, so whichever runs last
 * decides its text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Talletix.Panels;

public partial class JobsPane : UserControl
{
    /// <summary>
    /// The collection currently subscribed to. BindJobs uses it to detach the CollectionChanged
    /// handler before switching collections, so an old collection no longer updates the count.
    /// </summary>
    private ObservableCollection<Job>? _jobs;

    public event EventHandler? LoadRequested;
    public event EventHandler<Job>? NavigateRequested;
    public event EventHandler<Job>? VerifyRequested;
    public event EventHandler<Job>? ArchiveRequested;
    public event EventHandler<Category>? CategoryChanged;
    public event EventHandler? StartQueueRequested;
    public event EventHandler? StopQueueRequested;
    public event EventHandler? SkipRequested;

    public JobsPane()
    {
        InitializeComponent();
    }

    public void BindJobs(ObservableCollection<Job> jobs)
    {
        if (_jobs != null)
        {
            _jobs.CollectionChanged -= OnJobsChanged;
        }

        _jobs = jobs;
        JobsGrid.ItemsSource = jobs;
        
        // If jobs is null, the grid is emptied, no handler is attached and the count text stays as
        // it was.
        if (_jobs != null)
        {
            _jobs.CollectionChanged += OnJobsChanged;
            UpdateCount();
        }
    }

    public void SetCategories(IEnumerable<Category> categories)
    {
        CategoryFilter.Items.Clear();
        // A sentinel category with a null id always comes first so the filter can be reset.
        // Selecting index 0 afterwards normally raises SelectionChanged, which reports this
        // sentinel through CategoryChanged.
        CategoryFilter.Items.Add(new Category { name = "All", id = null });
        foreach (var cat in categories)
        {
            CategoryFilter.Items.Add(cat);
        }
        CategoryFilter.SelectedIndex = 0;
    }

    private void OnJobsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        UpdateCount();
    }

    private void UpdateCount()
    {
        // Counts the rows the grid shows rather than the bound collection, so after
        // SetFilteredJobs it reflects the filtered view.
        CountText.Text = $"{JobsGrid.Items.Count} jobs";
    }

    public Job? SelectedJob => JobsGrid.SelectedItem as Job;

    public void SetStatus(string message, bool isSuccess = true)
    {
        StatusText.Text = message;
        StatusText.Foreground = new SolidColorBrush(
            isSuccess ? (Color)ColorConverter.ConvertFromString("#4CAF50")
                     : (Color)ColorConverter.ConvertFromString("#F44336"));
    }

    public void SetFilteredJobs(IEnumerable<Job> filteredJobs)
    {
        JobsGrid.ItemsSource = filteredJobs;
        UpdateCount();
    }

    public void SelectNext()
    {
        // With no selection, idx is -1 and the first row is chosen. On the last row, e.g. idx 4 of
        // 5 items, the test 4 < 4 fails and nothing changes.
        var idx = JobsGrid.SelectedIndex;
        if (idx < JobsGrid.Items.Count - 1)
        {
            JobsGrid.SelectedIndex = idx + 1;
            JobsGrid.ScrollIntoView(JobsGrid.SelectedItem);
        }
    }

    private void Load_Click(object sender, RoutedEventArgs e) => LoadRequested?.Invoke(this, EventArgs.Empty);
    
    private void CategoryFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CategoryFilter.SelectedItem is Category cat)
        {
            CategoryChanged?.Invoke(this, cat);
        }
    }

    private void JobsGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (SelectedJob != null) NavigateRequested?.Invoke(this, SelectedJob);
    }
    private void Verify_Click(object sender, RoutedEventArgs e) { if (SelectedJob != null) VerifyRequested?.Invoke(this, SelectedJob); }
    private void Archive_Click(object sender, RoutedEventArgs e) { if (SelectedJob != null) ArchiveRequested?.Invoke(this, SelectedJob); }
    private void StartQueue_Click(object sender, RoutedEventArgs e) => StartQueueRequested?.Invoke(this, EventArgs.Empty);
    private void StopQueue_Click(object sender, RoutedEventArgs e) => StopQueueRequested?.Invoke(this, EventArgs.Empty);
    private void Skip_Click(object sender, RoutedEventArgs e) => SkipRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// While active, only Stop and Skip are offered and loading and filtering are disabled, so the
    /// list cannot be replaced during the queue. A null currentJob leaves the selection alone.
    /// </summary>
    public void SetQueueMode(bool active, Job currentJob)
    {
        StartQueueButton.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
        StopQueueButton.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        SkipButton.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        LoadButton.IsEnabled = !active;
        CategoryFilter.IsEnabled = !active;
        
        if (currentJob != null)
        {
            JobsGrid.SelectedItem = currentJob;
            JobsGrid.ScrollIntoView(currentJob);
        }
    }

    public void SetProgress(JobValidationProgress progress)
    {
        // For example, 3 verified and 2 archived of 10 shows "3V/2A of 10". The next UpdateCount
        // overwrites this text.
        CountText.Text = $"{progress.Verified}V/{progress.Archived}A of {progress.Total}";
    }
}
