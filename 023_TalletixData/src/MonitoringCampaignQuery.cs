namespace Talletix.Data;

/// <summary>
/// Selects campaign records ordered from the most recently updated.
/// </summary>
public sealed record MonitoringCampaignQuery {
    /// <summary>Gets the optional exact campaign state filter.</summary>
    public string? State {
        get;
        init;
    }

    /// <summary>Gets the zero-based number of full-history rows to skip.</summary>
    public int Skip {
        get;
        init;
    }

    /// <summary>Gets the maximum number of rows to return.</summary>
    public int Take {
        // Defaults to 100 when omitted, and Skip defaults to 0, so a bare query reads the first
        // 100 rows.
        get;
        init;
    } = 100;
}
