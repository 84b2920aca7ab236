/*
 * Renders AppNotification objects as clickable cards in a flyout and passes user actions to its
 * owner through three events. Populate rebuilds the whole list on each call, so the caller passes
 * the full current list every time. Clicking a card raises NotificationClicked with that
 * notification's Id. The two header buttons raise AllMarkedRead and AllCleared. The flyout changes
 * no notification state itself; the event subscribers do that.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Talletix.Models;

namespace Talletix.Panels;

public partial class NotificationFlyout : UserControl
{
    public event Action? AllMarkedRead;
    public event Action? AllCleared;
    public event Action<string>? NotificationClicked;

    public NotificationFlyout()
    {
        InitializeComponent();
    }

    public void Populate(List<AppNotification> notifications)
    {
        // Clearing first means repeated calls replace the cards instead of adding to them.
        NotificationList.Children.Clear();

        if (notifications.Count == 0)
        {
            EmptyText.Visibility = Visibility.Visible;
            return;
        }

        EmptyText.Visibility = Visibility.Collapsed;

        foreach (var n in notifications)
        {
            NotificationList.Children.Add(BuildCard(n));
        }
    }

    private Border BuildCard(AppNotification n)
    {
        // Icon
        string icon;
        Brush iconBrush;
        // Passed and failed tests get their own glyph and accent brush. Every other type uses the
        // default, where only Error severity turns the icon red.
        switch (n.Type)
        {
            case NotificationType.TestPassed:
                icon = "\uE735";
                iconBrush = (Brush)FindResource("AccentGreen");
                break;
            case NotificationType.TestFailed:
                icon = "\uE82F";
                iconBrush = (Brush)FindResource("AccentOrange");
                break;
            default:
                icon = "\uE946"; // Info
                iconBrush = n.Severity == NotificationSeverity.Error
                    ? (Brush)FindResource("AccentRed")
                    : (Brush)FindResource("AccentBlue");
                break;
        }

        var iconText = new TextBlock
        {
            Text = icon,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 16,
            Foreground = iconBrush,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 8, 0)
        };

        var titleText = new TextBlock
        {
            Text = n.Title,
            FontSize = 12,
            FontWeight = n.IsRead ? FontWeights.Normal : FontWeights.SemiBold,
            Foreground = (Brush)FindResource("TextPrimary"),
            TextWrapping = TextWrapping.Wrap
        };

        var bodyText = new TextBlock
        {
            Text = n.Body,
            FontSize = 11,
            Foreground = (Brush)FindResource("TextSecondary"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0)
        };

        var timeText = new TextBlock
        {
            Text = FormatRelativeTime(n.Timestamp),
            FontSize = 10,
            Foreground = (Brush)FindResource("TextSecondary"),
            Margin = new Thickness(0, 4, 0, 0)
        };

        var content = new StackPanel();
        content.Children.Add(titleText);
        // The body block is built for every notification but added only when Body has text, so no
        // empty gap is left under the title.
        if (!string.IsNullOrEmpty(n.Body))
            content.Children.Add(bodyText);

        // Inline action button
        if (!string.IsNullOrEmpty(n.ActionLabel) && n.OnAction != null)
        {
            var actionBtn = new Button
            {
                Content = n.ActionLabel,
                Style = (Style)FindResource("GButtonPrimary"),
                FontSize = 11,
                Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(0, 4, 0, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left
            };
            // Copies the delegate into a local, so the button runs this value even if n.OnAction
            // changes later.
            var action = n.OnAction;
            actionBtn.Click += (s, e) =>
            {
                // Stops the button's Click routed event from bubbling further up the visual tree.
                e.Handled = true;
                action();
            };
            content.Children.Add(actionBtn);
        }

        content.Children.Add(timeText);

        var inner = new DockPanel { Margin = new Thickness(0) };
        // The icon docks left and the content, added last, fills the remaining width, because
        // DockPanel fills with its last child by default.
        DockPanel.SetDock(iconText, Dock.Left);
        inner.Children.Add(iconText);
        inner.Children.Add(content);

        var card = new Border
        {
            Padding = new Thickness(12, 8, 12, 8),
            Background = n.IsRead
                ? Brushes.Transparent
                : (Brush)FindResource("BgTertiary"),
            BorderBrush = (Brush)FindResource("Border"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Cursor = Cursors.Hand,
            Child = inner
        };

        // Only the Id is captured, so the handler raises the event with this identifier and keeps
        // no reference to the notification.
        var nId = n.Id;
        card.MouseLeftButtonUp += (s, e) =>
        {
            NotificationClicked?.Invoke(nId);
        };

        return card;
    }

    /// <summary>
    /// Expects a UTC timestamp and truncates each unit toward zero. For example, 90 minutes shows
    /// "1h ago" and 36 hours shows "1d ago". A future timestamp gives a negative span and also
    /// shows "just now".
    /// </summary>
    private static string FormatRelativeTime(DateTime utcTime)
    {
        var span = DateTime.UtcNow - utcTime;
        if (span.TotalSeconds < 60) return "just now";
        if (span.TotalMinutes < 60) return $"{(int)span.TotalMinutes}m ago";
        if (span.TotalHours < 24) return $"{(int)span.TotalHours}h ago";
        return $"{(int)span.TotalDays}d ago";
    }

    void MarkAllRead_Click(object sender, RoutedEventArgs e)
    {
        AllMarkedRead?.Invoke();
    }

    void Clear_Click(object sender, RoutedEventArgs e)
    {
        AllCleared?.Invoke();
    }
}
