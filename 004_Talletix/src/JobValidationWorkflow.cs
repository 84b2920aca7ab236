/*
 * Keeps a list of jobs fetched through ApiClient and lets the user verify or archive them, either
 * freely or by walking a queue that holds an index into the list. Verifying and archiving call the
 * API first and change local state only on success, recording job ids in separate sets that feed
 * the progress counts. While the queue is active, each successful verify or archive moves the
 * index on and raises JobCompleted with the new current job. When the index passes the end, the
 * queue ends with QueueExhausted instead.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace Talletix;

/// <summary>
/// Workflow progress information
/// </summary>
public class JobValidationProgress
{
    /// <summary>
    /// Verified and archived ids are kept apart, so 3 verified and 2 archived give 5, and a job in
    /// both sets counts twice.
    /// </summary>
    public int Processed => Verified + Archived;
    public int Total { get; init; }
    public int Verified { get; init; }
    public int Archived { get; init; }
}

/// <summary>
/// Encapsulates job validation business logic
/// </summary>
public class JobValidationWorkflow
{
    private readonly ObservableCollection<Job> _jobs = new();
    /// <summary>
    /// Sets of job ids, so acting on the same job twice counts once; neither set is cleared when
    /// jobs are reloaded.
    /// </summary>
    private readonly HashSet<string> _verifiedJobIds = new();
    private readonly HashSet<string> _archivedJobIds = new();
    private readonly ApiClient _apiClient;

    private bool _isQueueActive;
    /// <summary>
    /// Held at -1 whenever the queue is inactive; CurrentJob reads null unless the queue is active
    /// and the index is in range.
    /// </summary>
    private int _currentJobIndex = -1;

    public event Action<JobValidationProgress>? ProgressChanged;
    public event Action<Job?>? JobCompleted;
    public event Action? QueueExhausted;

    public ObservableCollection<Job> Jobs => _jobs;
    public bool IsQueueActive => _isQueueActive;
    public Job? CurrentJob => _isQueueActive && _currentJobIndex >= 0 && _currentJobIndex < _jobs.Count
        ? _jobs[_currentJobIndex]
        : null;

    public JobValidationWorkflow(ApiClient apiClient)
    {
        _apiClient = apiClient;
    }

    // Queue Processing

    public void StartQueue()
    {
        // An empty list leaves the queue inactive and raises no event.
        if (_jobs.Count == 0) return;

        _isQueueActive = true;
        _currentJobIndex = 0;
        RaiseJobCompleted();
    }

    public void StopQueue()
    {
        _isQueueActive = false;
        _currentJobIndex = -1;
    }

    public void SkipCurrentJob()
    {
        if (!_isQueueActive) return;
        AdvanceQueue();
    }

    /// <summary>
    /// With 3 jobs and the index at 2, the increment reaches 3, so the queue stops, the index
    /// returns to -1 and QueueExhausted fires instead of JobCompleted.
    /// </summary>
    private void AdvanceQueue()
    {
        _currentJobIndex++;
        if (_currentJobIndex >= _jobs.Count)
        {
            _isQueueActive = false;
            _currentJobIndex = -1;
            QueueExhausted?.Invoke();
        }
        else
        {
            RaiseJobCompleted();
        }
    }

    private void RaiseJobCompleted()
    {
        JobCompleted?.Invoke(CurrentJob);
    }

    public async Task<bool> LoadJobsAsync(
        int limit = 500,
        string sortField = "lastVerifiedAt",
        string sortOrder = "ascend")
    {
        var jobs = await _apiClient.FetchJobs(limit, sortField, sortOrder);
        // A null fetch result leaves the current list untouched and returns false.
        if (jobs == null) return false;

        _jobs.Clear();
        foreach (var j in jobs)
        {
            _jobs.Add(j);
        }

        RaiseProgressChanged();
        return true;
    }

    public IEnumerable<Job> GetFilteredJobs(Category category)
    {
        // A null category or a null id means no filter; otherwise jobs are matched by category
        // name, and jobs with no CategoryNames are excluded. The result is evaluated lazily over
        // the live collection.
        if (category?.id == null) return _jobs;
        return _jobs.Where(j => j.CategoryNames?.Contains(category.name) ?? false);
    }

    public async Task<bool> VerifyJobAsync(Job? job)
    {
        if (job == null) return false;

        var success = await _apiClient.MarkJobVerified(job.Id);
        if (success)
        {
            _verifiedJobIds.Add(job.Id);
            job.LastVerifiedAt = DateTime.UtcNow;
            RaiseProgressChanged();

            // Advances whether or not the verified job is CurrentJob.
            if (_isQueueActive)
            {
                AdvanceQueue();
            }
        }
        return success;
    }

    public async Task<bool> ArchiveJobAsync(Job? job)
    {
        if (job == null) return false;

        var success = await _apiClient.ArchiveJob(job.Id);
        if (success)
        {
            _archivedJobIds.Add(job.Id);
            // Removing the current job shifts later items down, so the index already points at the
            // next job and is not incremented; removing an earlier job moves the index back by one.
            var removedIndex = _jobs.IndexOf(job);
            _jobs.Remove(job);
            // A job not found in the list gives -1, which leaves the queue index unchanged.
            if (removedIndex >= 0 && removedIndex < _currentJobIndex) _currentJobIndex--;
            RaiseProgressChanged();

            if (_isQueueActive)
            {
                // After archiving, currentIndex still points to next item (list shifted)
                if (_currentJobIndex >= _jobs.Count)
                {
                    // With 3 jobs and the current one at index 2 archived, 2 jobs remain and 2 >=
                    // 2, so the queue ends.
                    _isQueueActive = false;
                    _currentJobIndex = -1;
                    QueueExhausted?.Invoke();
                }
                else
                {
                    RaiseJobCompleted();
                }
            }
        }
        return success;
    }

    public JobValidationProgress GetProgress()
    {
        // A snapshot; later changes to the jobs or the sets are not reflected in it.
        return new JobValidationProgress
        {
            Total = _jobs.Count,
            Verified = _verifiedJobIds.Count,
            Archived = _archivedJobIds.Count
        };
    }

    private void RaiseProgressChanged()
    {
        ProgressChanged?.Invoke(GetProgress());
    }
}
