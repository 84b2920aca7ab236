namespace Talletix;

/// <summary>
/// No-op implementation of IDocumentLayoutService.
/// Used as fallback when no layout service is configured.
/// </summary>
public sealed class NoopDocumentLayoutService : IDocumentLayoutService
{
	/// <summary>
	/// All calls do nothing, so callers can use layout features without checking whether a real
	/// service exists.
	/// </summary>
	public void ApplySingleLayout() { }
	public void ApplyHorizontalLayout(int paneCount = 2) { }
	public void ApplyVerticalLayout(int paneCount = 2) { }
	public void ApplyQuadLayout() { }
	public void ApplyGridLayout(int rows, int cols) { }
	public void MoveDocumentToPane(string docId, int paneIndex) { }
	public void FocusPane(int paneIndex) { }
	/// <summary>
	/// Returns a new empty list on each call, never null.
	/// </summary>
	public List<PaneInfo> GetPanes() => [];
	public void ArrangeDocuments(string[] docIds) { }
	public void ArrangeByPattern(string urlPattern) { }
}
