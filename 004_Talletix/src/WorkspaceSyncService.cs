/*
 * Converts between a serializable WorkspaceState tree of LayoutNode records and an AvalonDock
 * layout, in both directions. Initialize must run first to supply the docking manager, a resolver
 * that maps a ContentId to panel content, and a callback run on each rebuilt anchorable.
 * ApplyToLayout walks the saved tree through the Build methods, which dispatch on each node's Type
 * string, and swaps a fresh LayoutRoot into the manager in one step at the end. CaptureFromLayout
 * walks the live layout through the Capture methods, which dispatch on element type and write the
 * same Type strings the Build side reads. Grid sizes are stored as strings, written by
 * FormatGridLength and read back by ParseGridLength.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using AvalonDock;
using AvalonDock.Layout;

namespace Talletix
{
    /// <summary>
    /// Service for synchronizing WorkspaceState with AvalonDock layout.
    /// Handles applying saved state on startup and capturing current state for saving.
    /// </summary>
    public class WorkspaceSyncService
    {
        /// <summary>
        /// Set only by Initialize; while it is null, ApplyToLayout returns at once and
        /// CaptureFromLayout returns a state with nothing but its Version set.
        /// </summary>
        private DockingManager? _dockingManager;
        /// <summary>
        /// Maps a saved ContentId to live panel content; a null result drops that panel from the
        /// rebuilt layout instead of creating an empty anchorable.
        /// </summary>
        private Func<string, object?>? _getContentForId;
        /// <summary>
        /// Called once for each anchorable that BuildAnchorable creates, before the anchorable is
        /// placed in a pane, window, side group or the hidden list.
        /// </summary>
        private Action<LayoutAnchorable>? _registerAnchorable;

        /// <summary>
        /// Initializes the sync service with the docking manager and content resolver.
        /// </summary>
        /// <param name="dockingManager">The AvalonDock DockingManager instance.</param>
        /// <param name="getContentForId">Function that returns content for a given ContentId.</param>
        /// <param name="registerAnchorable">Action to register an anchorable for event handling.</param>
        public void Initialize(
            DockingManager dockingManager,
            Func<string, object?> getContentForId,
            Action<LayoutAnchorable> registerAnchorable)
        {
            // No null checks are made here; calling Initialize again replaces all three references
            // for later apply and capture calls.
            _dockingManager = dockingManager;
            _getContentForId = getContentForId;
            _registerAnchorable = registerAnchorable;
        }

        /// <summary>
        /// Applies a WorkspaceState to the docking manager's layout.
        /// Call this after panels are instantiated but before the window is shown.
        /// </summary>
        /// <param name="state">The workspace state to apply.</param>
        public void ApplyToLayout(WorkspaceState state)
        {
            // Without Initialize there is nothing to apply to, so the current layout is left as it
            // is.
            if (_dockingManager == null) return;

            // Any exception abandons the half-built root, so the manager keeps its previous
            // layout; anchorables already passed to the register callback stay registered.
            try
            {
                // Everything is assembled on a detached root and assigned only at the end, so the
                // manager never sees a partly built tree.
                var layoutRoot = new LayoutRoot();

                // Build root panel
                if (state.RootPanel?.Children != null)
                {
                    // BuildLayoutPanel returns null when the saved root has no children; the new
                    // root then keeps whatever root panel a new LayoutRoot starts with.
                    var rootPanel = BuildLayoutPanel(state.RootPanel);
                    if (rootPanel != null)
                    {
                        layoutRoot.RootPanel = rootPanel;
                    }
                }

                // Build floating windows
                foreach (var floatingWindow in state.FloatingWindows)
                {
                    // Windows whose anchorables all fail to resolve come back null and are
                    // dropped.
                    var window = BuildFloatingWindow(floatingWindow);
                    if (window != null)
                    {
                        layoutRoot.FloatingWindows.Add(window);
                    }
                }

                // Apply auto-hidden panels
                ApplyAutoHiddenPanels(layoutRoot.LeftSide, state.LeftSide);
                ApplyAutoHiddenPanels(layoutRoot.RightSide, state.RightSide);
                ApplyAutoHiddenPanels(layoutRoot.TopSide, state.TopSide);
                ApplyAutoHiddenPanels(layoutRoot.BottomSide, state.BottomSide);

                // Apply hidden panels
                foreach (var hiddenPanel in state.Hidden)
                {
                    // Hidden panels go through the same resolver, so a hidden panel whose content
                    // no longer exists is dropped too.
                    var anchorable = BuildAnchorable(hiddenPanel);
                    if (anchorable != null)
                    {
                        layoutRoot.Hidden.Add(anchorable);
                    }
                }

                _dockingManager.Layout = layoutRoot;
            }
            catch (Exception)
            {
                // Ignore errors applying layout
            }
        }

        /// <summary>
        /// Captures the current docking manager layout into a WorkspaceState.
        /// Call this when saving the workspace.
        /// </summary>
        /// <returns>The captured workspace state.</returns>
        public WorkspaceState CaptureFromLayout()
        {
            // Version is set before the early returns, so even an uninitialized service or a null
            // layout yields a versioned state.
            var state = new WorkspaceState { Version = 1 };

            if (_dockingManager == null) return state;

            // On an exception the state is returned with whatever was captured before the failure;
            // for example, if a floating window throws, RootPanel is already set but the four
            // sides and Hidden keep their defaults.
            try
            {
                var dockManager = _dockingManager;
                var layoutRoot = dockManager.Layout;

                if (layoutRoot == null) return state;

                // Capture root panel
                state.RootPanel = CaptureLayoutPanel(layoutRoot.RootPanel);

                // Capture floating windows
                foreach (var floatingWindow in layoutRoot.FloatingWindows)
                {
                    // Windows that yield no anchorables come back null and are not stored.
                    var captured = CaptureFloatingWindow(floatingWindow);
                    if (captured != null)
                    {
                        state.FloatingWindows.Add(captured);
                    }
                }

                // Capture auto-hidden panels
                state.LeftSide = CaptureAutoHiddenSide(layoutRoot.LeftSide);
                state.RightSide = CaptureAutoHiddenSide(layoutRoot.RightSide);
                state.TopSide = CaptureAutoHiddenSide(layoutRoot.TopSide);
                state.BottomSide = CaptureAutoHiddenSide(layoutRoot.BottomSide);

                // Capture hidden panels
                foreach (var hidden in layoutRoot.Hidden)
                {
                    // Null entries are skipped; every other hidden anchorable is recorded even if
                    // its ContentId is empty, though BuildAnchorable drops such entries on
                    // restore.
                    if (hidden != null)
                    {
                        var captured = CaptureAnchorable(hidden);
                        state.Hidden.Add(captured);
                    }
                }
            }
            catch (Exception)
            {
                // Return partial state on error
            }

            return state;
        }

        #region Build Methods (State -> Layout)

        /// <summary>
        /// Returns null for a node with no children, so empty nested panels vanish; children with
        /// an unknown Type or that build to null are skipped, which can still leave a returned
        /// panel with zero children.
        /// </summary>
        private LayoutPanel? BuildLayoutPanel(LayoutNode node)
        {
            if (node.Children == null || node.Children.Count == 0)
                return null;

            // Only the exact, case-sensitive string Vertical gives a vertical panel; null, empty
            // or lower-case vertical all become Horizontal.
            var orientation = node.Orientation == "Vertical" ? Orientation.Vertical : Orientation.Horizontal;
            var panel = new LayoutPanel { Orientation = orientation };

            foreach (var child in node.Children)
            {
                var element = BuildLayoutElement(child);
                if (element != null)
                {
                    panel.Children.Add(element);
                }
            }

            return panel;
        }

        private ILayoutPanelElement? BuildLayoutElement(LayoutNode node)
        {
            // Dispatches on the Type strings written by the Capture methods; an unknown Type,
            // including LayoutAnchorable sitting directly under a panel, yields null and the
            // caller skips it.
            switch (node.Type)
            {
                case "LayoutPanel":
                    return BuildLayoutPanel(node);
                    
                case "LayoutAnchorablePaneGroup":
                    return BuildAnchorablePaneGroup(node);
                    
                case "LayoutAnchorablePane":
                    return BuildAnchorablePane(node);
                    
                case "LayoutDocumentPaneGroup":
                    return BuildDocumentPaneGroup(node);
                    
                case "LayoutDocumentPane":
                    return BuildDocumentPane(node);
                    
                default:
                    return null;
            }
        }

        /// <summary>
        /// Accepts only pane and nested group children and ignores other types; nested groups are
        /// added even when they end up with no panes, while empty panes are not.
        /// </summary>
        private LayoutAnchorablePaneGroup BuildAnchorablePaneGroup(LayoutNode node)
        {
            var orientation = node.Orientation == "Vertical" ? Orientation.Vertical : Orientation.Horizontal;
            var group = new LayoutAnchorablePaneGroup { Orientation = orientation };

            // Apply dock dimensions
            ApplyDockSize(group, node.DockWidth, node.DockHeight);

            if (node.Children != null)
            {
                foreach (var child in node.Children)
                {
                    if (child.Type == "LayoutAnchorablePane")
                    {
                        var pane = BuildAnchorablePane(child);
                        if (pane != null)
                        {
                            group.Children.Add(pane);
                        }
                    }
                    else if (child.Type == "LayoutAnchorablePaneGroup")
                    {
                        var nestedGroup = BuildAnchorablePaneGroup(child);
                        group.Children.Add(nestedGroup);
                    }
                }
            }

            return group;
        }

        private LayoutAnchorablePane? BuildAnchorablePane(LayoutNode node)
        {
            var pane = new LayoutAnchorablePane();
            
            // Apply dock dimensions
            ApplyDockSize(pane, node.DockWidth, node.DockHeight);

            if (node.Children != null)
            {
                foreach (var child in node.Children)
                {
                    // Only anchorable children count; anything else under a pane is ignored.
                    if (child.Type == "LayoutAnchorable")
                    {
                        var anchorable = BuildAnchorable(child);
                        if (anchorable != null)
                        {
                            pane.Children.Add(anchorable);
                        }
                    }
                }
            }

            // A pane whose panels all failed to resolve is removed rather than left empty.
            return pane.Children.Count > 0 ? pane : null;
        }

        private LayoutAnchorable? BuildAnchorable(LayoutNode node)
        {
            // Entries without a ContentId cannot be resolved and are dropped.
            if (string.IsNullOrEmpty(node.ContentId)) return null;
            // Without Initialize no anchorable can be built, so every Build path that needs one
            // returns null or an emptier container.
            if (_getContentForId == null || _registerAnchorable == null) return null;

            var content = _getContentForId(node.ContentId);
            if (content == null) return null;

            // CanClose is set to false whatever was saved, while float, auto-hide and tab docking
            // are enabled; a missing Title falls back to the ContentId.
            var anchorable = new LayoutAnchorable
            {
                ContentId = node.ContentId,
                Title = node.Title ?? node.ContentId,
                Content = content,
                IsSelected = node.IsSelected,
                AutoHideMinWidth = node.AutoHideMinWidth,
                AutoHideMinHeight = node.AutoHideMinHeight,
                CanClose = false,
                CanFloat = true,
                CanAutoHide = true,
                CanDockAsTabbedDocument = true
            };

            // Apply floating dimensions if set
            if (node.FloatingWidth > 0)
                anchorable.FloatingWidth = node.FloatingWidth;
            if (node.FloatingHeight > 0)
                anchorable.FloatingHeight = node.FloatingHeight;
            // Position uses != 0 rather than > 0 because a window can sit at a negative screen
            // coordinate; a saved 0 leaves the default, so FloatingLeft 0 with FloatingTop 120
            // sets only the top.
            if (node.FloatingLeft != 0)
                anchorable.FloatingLeft = node.FloatingLeft;
            if (node.FloatingTop != 0)
                anchorable.FloatingTop = node.FloatingTop;

            // Registration happens after every property is set and before the caller adds the
            // anchorable to its container.
            _registerAnchorable(anchorable);

            return anchorable;
        }

        private LayoutDocumentPaneGroup BuildDocumentPaneGroup(LayoutNode node)
        {
            var orientation = node.Orientation == "Vertical" ? Orientation.Vertical : Orientation.Horizontal;
            var group = new LayoutDocumentPaneGroup { Orientation = orientation };

            ApplyDockSize(group, node.DockWidth, node.DockHeight);

            // Follows the anchorable group rules: only document panes and nested document groups
            // are kept, and nested groups are added even if empty.
            if (node.Children != null)
            {
                foreach (var child in node.Children)
                {
                    if (child.Type == "LayoutDocumentPane")
                    {
                        var pane = BuildDocumentPane(child);
                        if (pane != null)
                        {
                            group.Children.Add(pane);
                        }
                    }
                    else if (child.Type == "LayoutDocumentPaneGroup")
                    {
                        var nestedGroup = BuildDocumentPaneGroup(child);
                        group.Children.Add(nestedGroup);
                    }
                }
            }

            return group;
        }

        private LayoutDocumentPane BuildDocumentPane(LayoutNode node)
        {
            // The pane is returned with no documents; only its floating size and position are
            // restored, using the same zero rules as BuildAnchorable, and it is never null, so
            // callers keep it.
            var pane = new LayoutDocumentPane();
            
            // Apply floating dimensions if set
            if (node.FloatingWidth > 0)
                pane.FloatingWidth = node.FloatingWidth;
            if (node.FloatingHeight > 0)
                pane.FloatingHeight = node.FloatingHeight;
            if (node.FloatingLeft != 0)
                pane.FloatingLeft = node.FloatingLeft;
            if (node.FloatingTop != 0)
                pane.FloatingTop = node.FloatingTop;

            return pane;
        }

        private LayoutAnchorableFloatingWindow? BuildFloatingWindow(FloatingWindowNode node)
        {
            // The window's own Width, Height, Left and Top are not read here; each anchorable
            // carries its floating values, which BuildAnchorable applies.
            if (node.Children.Count == 0) return null;

            // Build an anchorable pane inside the floating window
            var pane = new LayoutAnchorablePane();
            
            // All anchorables go into one pane even if the window held several; a captured window
            // with two panes of one anchorable each comes back as one pane with two tabs.
            foreach (var child in node.Children)
            {
                if (child.Type == "LayoutAnchorable")
                {
                    var anchorable = BuildAnchorable(child);
                    if (anchorable != null)
                    {
                        pane.Children.Add(anchorable);
                    }
                }
            }

            if (pane.Children.Count == 0) return null;

            // The single pane is wrapped in an anchorable pane group, which serves as the floating
            // window's root panel.
            return new LayoutAnchorableFloatingWindow
            {
                RootPanel = new LayoutAnchorablePaneGroup(pane)
            };
        }

        private void ApplyAutoHiddenPanels(LayoutAnchorSide side, List<LayoutNode> nodes)
        {
            // An empty list adds nothing to the side, and the group is added only if at least one
            // anchorable resolved.
            if (nodes.Count == 0) return;

            // All entries share one group, so a side captured from two groups of 2 and 1
            // anchorables comes back as one group of 3.
            var group = new LayoutAnchorGroup();
            foreach (var node in nodes)
            {
                var anchorable = BuildAnchorable(node);
                if (anchorable != null)
                {
                    group.Children.Add(anchorable);
                }
            }

            if (group.Children.Count > 0)
            {
                side.Children.Add(group);
            }
        }

        private void ApplyDockSize(ILayoutElement element, string dockWidth, string dockHeight)
        {
            // Empty strings keep the element's existing size; any non-empty string is parsed, so
            // unparsable text becomes 1* rather than being skipped.
            GridLength? width = string.IsNullOrEmpty(dockWidth) ? null : ParseGridLength(dockWidth);
            GridLength? height = string.IsNullOrEmpty(dockHeight) ? null : ParseGridLength(dockHeight);

            // Only the two anchorable types and the document group take dock sizes; a document
            // pane or any other element passes through unchanged.
            switch (element)
            {
                case LayoutAnchorablePaneGroup grp:
                    if (width.HasValue) grp.DockWidth = width.Value;
                    if (height.HasValue) grp.DockHeight = height.Value;
                    break;

                case LayoutAnchorablePane pane:
                    if (width.HasValue) pane.DockWidth = width.Value;
                    if (height.HasValue) pane.DockHeight = height.Value;
                    break;

                case LayoutDocumentPaneGroup docGrp:
                    if (width.HasValue) docGrp.DockWidth = width.Value;
                    if (height.HasValue) docGrp.DockHeight = height.Value;
                    break;
            }
        }

        private GridLength ParseGridLength(string? value)
        {
            // Worked values: * or empty gives 1*, 2.5* gives 2.5*, 300 gives 300 pixels, and any
            // other text, such as Auto, gives 1*.
            if (string.IsNullOrEmpty(value) || value == "*")
                return new GridLength(1, GridUnitType.Star);

            if (value.EndsWith("*"))
            {
                // TrimEnd removes every trailing star, so 2** is read the same as 2*, and a lone
                // run of stars falls back to 1*.
                var numStr = value.TrimEnd('*');
                if (string.IsNullOrEmpty(numStr))
                    return new GridLength(1, GridUnitType.Star);
                    
                // double.TryParse uses the current culture, as does the ToString call in
                // FormatGridLength that wrote the value.
                if (double.TryParse(numStr, out var starValue))
                    return new GridLength(starValue, GridUnitType.Star);
                    
                return new GridLength(1, GridUnitType.Star);
            }

            if (double.TryParse(value, out var pixelValue))
                return new GridLength(pixelValue, GridUnitType.Pixel);

            return new GridLength(1, GridUnitType.Star);
        }

        #endregion

        #region Capture Methods (Layout -> State)

        private LayoutNode? CaptureLayoutPanel(LayoutPanel? panel)
        {
            // Always returns a node, even for a null panel, which gives a Horizontal LayoutPanel
            // with no children that BuildLayoutPanel rejects on restore.
            var node = new LayoutNode
            {
                Type = "LayoutPanel",
                Orientation = panel?.Orientation == Orientation.Vertical ? "Vertical" : "Horizontal",
                Children = new List<LayoutNode>()
            };

            if (panel != null)
            {
                foreach (var child in panel.Children)
                {
                    var captured = CaptureLayoutElement(child);
                    if (captured != null)
                    {
                        node.Children.Add(captured);
                    }
                }
            }

            return node;
        }

        private LayoutNode? CaptureLayoutElement(ILayoutElement element)
        {
            // Elements of any other type map to null and are left out of the saved tree.
            return element switch
            {
                LayoutPanel panel => CaptureLayoutPanel(panel),
                LayoutAnchorablePaneGroup grp => CaptureAnchorablePaneGroup(grp),
                LayoutAnchorablePane pane => CaptureAnchorablePane(pane),
                LayoutDocumentPaneGroup docGrp => CaptureDocumentPaneGroup(docGrp),
                LayoutDocumentPane pane => CaptureDocumentPane(pane),
                _ => null
            };
        }

        private LayoutNode CaptureAnchorablePaneGroup(LayoutAnchorablePaneGroup group)
        {
            // Children go back through CaptureLayoutElement, so groups nested in groups are kept
            // to any depth.
            var node = new LayoutNode
            {
                Type = "LayoutAnchorablePaneGroup",
                Orientation = group.Orientation == Orientation.Vertical ? "Vertical" : "Horizontal",
                DockWidth = FormatGridLength(group.DockWidth),
                DockHeight = FormatGridLength(group.DockHeight),
                Children = new List<LayoutNode>()
            };

            foreach (var child in group.Children)
            {
                var captured = CaptureLayoutElement(child);
                if (captured != null)
                {
                    node.Children.Add(captured);
                }
            }

            return node;
        }

        private LayoutNode CaptureAnchorablePane(LayoutAnchorablePane pane)
        {
            var node = new LayoutNode
            {
                Type = "LayoutAnchorablePane",
                DockWidth = FormatGridLength(pane.DockWidth),
                DockHeight = FormatGridLength(pane.DockHeight),
                Children = new List<LayoutNode>()
            };

            // Anchorables are captured in pane order; dock sizes are stored on the pane and group
            // nodes only, not on each anchorable.
            foreach (var child in pane.Children)
            {
                if (child != null)
                {
                    var captured = CaptureAnchorable(child);
                    node.Children.Add(captured);
                }
            }

            return node;
        }

        private LayoutNode CaptureAnchorable(LayoutAnchorable anchorable)
        {
            // Floating values are copied as they are, including zeros, which BuildAnchorable skips
            // on restore.
            return new LayoutNode
            {
                Type = "LayoutAnchorable",
                ContentId = anchorable.ContentId,
                Title = anchorable.Title,
                IsSelected = anchorable.IsSelected,
                AutoHideMinWidth = anchorable.AutoHideMinWidth,
                AutoHideMinHeight = anchorable.AutoHideMinHeight,
                FloatingWidth = anchorable.FloatingWidth,
                FloatingHeight = anchorable.FloatingHeight,
                FloatingLeft = anchorable.FloatingLeft,
                FloatingTop = anchorable.FloatingTop
            };
        }

        private LayoutNode CaptureDocumentPaneGroup(LayoutDocumentPaneGroup group)
        {
            var node = new LayoutNode
            {
                Type = "LayoutDocumentPaneGroup",
                Orientation = group.Orientation == Orientation.Vertical ? "Vertical" : "Horizontal",
                DockWidth = FormatGridLength(group.DockWidth),
                DockHeight = FormatGridLength(group.DockHeight),
                Children = new List<LayoutNode>()
            };

            foreach (var child in group.Children)
            {
                var captured = CaptureLayoutElement(child);
                if (captured != null)
                {
                    node.Children.Add(captured);
                }
            }

            return node;
        }

        private LayoutNode CaptureDocumentPane(LayoutDocumentPane pane)
        {
            // Documents are recorded with ContentId and IsSelected only, non-document children are
            // ignored, and no dock size is stored for document panes.
            var node = new LayoutNode
            {
                Type = "LayoutDocumentPane",
                FloatingWidth = pane.FloatingWidth,
                FloatingHeight = pane.FloatingHeight,
                FloatingLeft = pane.FloatingLeft,
                FloatingTop = pane.FloatingTop,
                Children = new List<LayoutNode>()
            };

            foreach (var child in pane.Children)
            {
                if (child is LayoutDocument doc)
                {
                    node.Children.Add(new LayoutNode
                    {
                        Type = "LayoutDocument",
                        ContentId = doc.ContentId,
                        IsSelected = doc.IsSelected
                    });
                }
            }

            return node;
        }

        private FloatingWindowNode? CaptureFloatingWindow(LayoutFloatingWindow window)
        {
            var node = new FloatingWindowNode
            {
                Children = new List<LayoutNode>()
            };

            // Only anchorable windows are read; any other floating window yields no children and
            // so returns null.
            if (window is LayoutAnchorableFloatingWindow anchorableWindow &&
                anchorableWindow.RootPanel != null)
            {
                // Descendents flattens nested panes and groups, so every anchorable in the window
                // is captured whatever its depth.
                foreach (var child in anchorableWindow.RootPanel.Descendents().OfType<LayoutAnchorable>())
                {
                    node.Children.Add(CaptureAnchorable(child));
                    
                    // Capture window position from the anchorables
                    node.Width = child.FloatingWidth;
                    // Each pass overwrites these values, so the window takes its size and position
                    // from the last anchorable found; with two anchorables 400 and 600 wide, Width
                    // ends up 600.
                    node.Height = child.FloatingHeight;
                    node.Left = child.FloatingLeft;
                    node.Top = child.FloatingTop;
                }
            }

            return node.Children.Count > 0 ? node : null;
        }

        private List<LayoutNode> CaptureAutoHiddenSide(LayoutAnchorSide side)
        {
            // Groups are flattened into one list in group order, which is why a side is restored
            // as a single group.
            var result = new List<LayoutNode>();

            foreach (var group in side.Children)
            {
                foreach (var anchorable in group.Children)
                {
                    result.Add(CaptureAnchorable(anchorable));
                }
            }

            return result;
        }

        private string FormatGridLength(GridLength length)
        {
            // Produces strings ParseGridLength accepts; a star value within 0.001 of 1 becomes a
            // bare star, so 1.0004* is written as *.
            if (length.IsStar)
            {
                // Check if it's 1* (default)
                if (Math.Abs(length.Value - 1.0) < 0.001)
                    return "*";
                // F4 rounds to four decimals and the trims drop trailing zeros and a bare point:
                // 2.5 gives 2.5000, then 2.5, then 2.5*, and 3 gives 3.0000, then 3., then 3*.
                return length.Value.ToString("F4").TrimEnd('0').TrimEnd('.') + "*";
            }

            // Non-star lengths are written as whole numbers with no unit, so 300.6 becomes 301 and
            // ParseGridLength reads it back as 301 pixels.
            return length.Value.ToString("F0");
        }

        #endregion
    }
}
