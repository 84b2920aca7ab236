// Records of the jobs back end that the Companies and Jobs panes work through (ApiClient). They sit
// in the global namespace, where the callers name them (global::Job, global::Category).

/// <summary>A job category; a null id is the "all categories" entry of the filter.</summary>
public class Category
{
    public string? id { get; set; }
    public string name { get; set; } = "";
}

public class Job
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string? CompanyName { get; set; }
    public string? Url { get; set; }
    public List<string>? CategoryNames { get; set; }
    public DateTime? LastVerifiedAt { get; set; }
}

public class CompanyLink
{
    public string Id { get; set; } = "";
    /// <summary>Kind of link, e.g. "careersPortal".</summary>
    public string Type { get; set; } = "";
    public string Url { get; set; } = "";
}

public class Company
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<CompanyLink>? Links { get; set; }
    public DateTime? CareersLastBrowsedAt { get; set; }
}

/// <summary>One careers-portal link of a company, as a row of the discovery queue.</summary>
public class CompanyCareerPortal
{
    public Company Company { get; set; } = new();
    public CompanyLink CareerLink { get; set; } = new();
    /// <summary>1-based position among the company's portals.</summary>
    public int PortalIndex { get; set; }
    public int TotalPortals { get; set; }
    public string CompanyName => Company.Name;
    public string Url => CareerLink.Url;
    public DateTime? CareersLastBrowsedAt => Company.CareersLastBrowsedAt;
}

/// <summary>What the element-selector script reports for the current selection.</summary>
public class SelectionInfo
{
    public List<string>? Xpaths { get; set; }
}
