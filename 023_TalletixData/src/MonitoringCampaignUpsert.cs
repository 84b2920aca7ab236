namespace Talletix.Data;

/// <summary>
/// Provides complete campaign state that should be written as one update.
/// </summary>
public sealed record MonitoringCampaignUpsert {
    /// <summary>Gets the stable monitoring campaign identifier.</summary>
    public required string CampaignId {
        // The compiler rejects an initializer that omits any required member, and init fixes each
        // value after construction, so a changed update needs a with-expression.
        get;
        init;
    }

    /// <summary>Gets the current durable campaign state.</summary>
    public required string State {
        get;
        init;
    }

    /// <summary>Gets the reviewed monitoring plan JSON.</summary>
    public required string PlanJson {
        get;
        init;
    }

    /// <summary>Gets the confirmation hash authorizing the execute state.</summary>
    public required string ConfirmationHash {
        get;
        init;
    }

    /// <summary>Gets the stable local retry key when supplied.</summary>
    public string? IdempotencyKey {
        // Not required: when omitted, this and FinishedAt stay null and CancellationRequested
        // stays false.
        get;
        init;
    }

    /// <summary>Gets a value indicating whether cleanup cancellation was requested.</summary>
    public bool CancellationRequested {
        get;
        init;
    }

    /// <summary>Gets the campaign start timestamp from UTC.</summary>
    public required DateTimeOffset StartedAt {
        get;
        init;
    }

    /// <summary>Gets the campaign terminal timestamp from UTC when present.</summary>
    public DateTimeOffset? FinishedAt {
        get;
        init;
    }
}
