/*
 * Plain data classes for a queue view's configuration, shaped for System.Text.Json. They cover the
 * columns, the action buttons, an optional prefetch, an optional review layout and an optional
 * external source. A null Review or Source switches that mode off, and the computed flags on
 * QueueViewConfig report this.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Talletix.Models;

public class QueueViewConfig
{
    public string DefaultQueue { get; set; }
    public string OnSelect { get; set; }
    public List<QueueViewColumn> Columns { get; set; } = new();
    public List<QueueViewAction> Actions { get; set; } = new();
    public QueueViewPrefetch Prefetch { get; set; }
    public QueueViewReviewConfig Review { get; set; }
    public QueueSourceConfig Source { get; set; }

    /// <summary>
    /// Marked JsonIgnore, so it is never read from JSON and stays null unless code assigns it after
    /// loading.
    /// </summary>
    [JsonIgnore] public string BasePath { get; set; }

    [JsonIgnore] public bool IsReviewMode => Review != null;
    [JsonIgnore] public bool IsExternalSource => Source != null;
}

public class QueueSourceConfig
{
    public string Dequeue { get; set; }
    public string Commit { get; set; }
    public string Abort { get; set; }
    public string List { get; set; }
    public string Count { get; set; }
}

public class QueueViewReviewConfig
{
    public string Viewport { get; set; }
    public string TabName { get; set; }
    /// <summary>
    /// These defaults apply whenever the JSON leaves the field out.
    /// </summary>
    public int Tabs { get; set; } = 4;
    public string Layout { get; set; } = "quad";
    public string UrlField { get; set; } = "url";
    public List<QueueViewAction> Buttons { get; set; } = new();
}

public class QueueViewPrefetch
{
    public string UrlField { get; set; } = "";
}

public class QueueViewColumn
{
    public string Field { get; set; } = "";
    public string Header { get; set; }
    public string Type { get; set; } = "text";
    public string Format { get; set; }
}

public class QueueViewAction
{
    public string Label { get; set; } = "";
    public string Key { get; set; }
    /// <summary>
    /// An action that names no effect gets "next".
    /// </summary>
    public string Effect { get; set; } = "next";
    public string Color { get; set; }
    public string Script { get; set; }
}
