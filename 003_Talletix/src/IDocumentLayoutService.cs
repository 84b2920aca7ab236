/*
 * Declares document layout operations: single, split, quad and grid pane arrangements, moving or
 * arranging documents, focusing panes, and listing panes.
 */
namespace Talletix;

public interface IDocumentLayoutService
{
    void ApplySingleLayout();
    void ApplyHorizontalLayout(int paneCount = 2);
    void ApplyVerticalLayout(int paneCount = 2);
    void ApplyQuadLayout();
    void ApplyGridLayout(int rows, int cols);
    void MoveDocumentToPane(string docId, int paneIndex);
    void FocusPane(int paneIndex);
    List<PaneInfo> GetPanes();
    void ArrangeDocuments(string[] docIds);
    void ArrangeByPattern(string urlPattern);
}
