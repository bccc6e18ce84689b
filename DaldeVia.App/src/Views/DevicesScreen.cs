/*
 * Lists the account's sessions inside one section card and lets the user sign out any session
 * other than the current one. LoadAsync fetches the sessions, caches them and fills the rows.
 * RevokeAsync marks one session busy and redraws from the cache so that row shows a spinner. It
 * then revokes through LoadReplaceAsync, which reloads on success. A failed load or revoke
 * replaces the whole list with one faded message.
 */
using DaldeVia.App.Theme;
using DaldeVia.Core.Core;
using DaldeVia.Core.Data.Model;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace DaldeVia.App.Views;

/// <summary>
/// Active Devices: list the account's logged-in sessions and let the user sign
/// any other device out remotely.
///
/// The UI is built in code-behind.
/// </summary>
public sealed class DevicesScreen : UserControl
{
    private readonly double _scale;
    /// <summary>
    /// The card's body, which is cleared and refilled whole on every load, redraw or error.
    /// </summary>
    private readonly StackPanel _rows = new();

    // Session id of the row whose "Sign out" is busy (so it can show a spinner).
    private int? _revokingId;
    /// <summary>
    /// The last successfully fetched sessions, used to redraw during a revoke without another
    /// fetch.
    /// </summary>
    private List<UserSession> _sessions = new();

    public DevicesScreen(double scale)
    {
        // A scale of zero or below falls back to 1.0 so font sizes stay positive.
        _scale = scale <= 0 ? 1.0 : scale;
        Content = Panels.SectionCard("Active Devices", _scale, _rows);
        SetLoading();
        // The task is discarded because LoadAsync catches its own failures and replaces the
        // spinner itself.
        _ = LoadAsync();
    }

    private void SetLoading()
    {
        _rows.Children.Clear();
        _rows.Children.Add(new ApexSpinner
        {
            Diameter = ApexSpinner.Panel,
            RingColor = new SolidColorBrush(Microsoft.UI.Colors.White),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 20, 0, 20),
        });
    }

    private async Task LoadAsync()
    {
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which is needed to touch _rows
            // afterwards.
            var sessions = await ServiceLocator.DevicesRepository.FetchSessionsAsync().ConfigureAwait(true);
            _sessions = sessions;
            _rows.Children.Clear();
            // An empty result shows a placeholder instead of rows; the cache is still updated to
            // the empty list.
            if (sessions.Count == 0)
            {
                _rows.Children.Add(Faded("No active devices.", 13, 0.5));
                return;
            }
            foreach (var session in sessions) _rows.Children.Add(DeviceRow(session));
        }
        catch
        {
            // On failure _sessions keeps its previous contents; only the display is replaced.
            _rows.Children.Clear();
            _rows.Children.Add(Faded("Could not load your devices.", 13, 0.6));
        }
    }

    private UIElement DeviceRow(UserSession session)
    {
        // Left: device name (+ "This device" badge when current).
        var nameLine = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        nameLine.Children.Add(White(session.DeviceName ?? "Unknown device", 14, 1.0));
        // The current session gets a green badge and, further down, no sign-out control.
        if (session.IsCurrent)
        {
            nameLine.Children.Add(new Border
            {
                Margin = new Thickness(6, 0, 0, 0),
                Background = new SolidColorBrush(Color.FromArgb(255, 24, 174, 79)),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(6, 2, 6, 2),
                Child = White("This device", 11, 1.0),
            });
        }

        var info = new StackPanel();
        info.Children.Add(nameLine);

        var meta = new List<string>();
        // Only non-empty OS, IP and last-seen date are joined with " • ", so missing parts leave
        // no stray separators and all three missing gives an empty line.
        if (session.DeviceOs is { Length: > 0 } os) meta.Add(os);
        if (session.IpAddress is { Length: > 0 } ip) meta.Add(ip);
        // Short, date-only "last seen".
        if (Panels.ShortDate(session.LastSeen) is { } seen) meta.Add(seen);
        info.Children.Add(White(string.Join(" • ", meta), 12, 0.5));

        // Left column fills the row; the action sits at the right.
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(info, 0);
        row.Children.Add(info);

        if (!session.IsCurrent)
        {
            // The row being revoked shows an inline spinner instead of the link, so it cannot be
            // tapped twice.
            if (_revokingId == session.SessionId)
            {
                var spinner = new ApexSpinner
                {
                    Diameter = ApexSpinner.Inline,
                    RingColor = new SolidColorBrush(Microsoft.UI.Colors.White),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetColumn(spinner, 1);
                row.Children.Add(spinner);
            }
            else
            {
                var revoke = new TextBlock
                {
                    Text = "Sign out",
                    FontFamily = Blinker,
                    FontSize = 14 * _scale,
                    Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 77, 77)),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // The handler captures this row's SessionId for the revoke call.
                revoke.Tapped += async (_, _) => await RevokeAsync(session.SessionId);
                Grid.SetColumn(revoke, 1);
                row.Children.Add(revoke);
            }
        }

        return Panels.DeviceRow(_scale, row);
    }

    private async Task RevokeAsync(int sessionId)
    {
        // Set before the redraw so DeviceRow picks out the busy row.
        _revokingId = sessionId;
        _rows.Children.Clear(); // the revoked row shows its spinner in place of the link
        foreach (var session in _sessions) _rows.Children.Add(DeviceRow(session));
        await LoadReplaceAsync(async () =>
        {
            await ServiceLocator.DevicesRepository.RevokeAsync(sessionId).ConfigureAwait(true);
        });
    }

    private async Task LoadReplaceAsync(Func<Task> revoke)
    {
        try
        {
            // The error path clears the busy id but does not reload, so the error message stays
            // until the next load. On success the id is cleared before LoadAsync, so the rebuilt
            // rows show sign-out links again.
            await revoke().ConfigureAwait(true);
        }
        catch
        {
            _rows.Children.Clear();
            _rows.Children.Add(Faded("Could not sign out that device.", 13, 0.6));
            _revokingId = null;
            return;
        }
        _revokingId = null;
        await LoadAsync().ConfigureAwait(true);
    }

    // ----- Tiny control helpers (no XAML). -----
    private TextBlock White(string text, double size, double alpha) => new()
    {
        Text = text,
        FontFamily = Blinker,
        FontSize = size * _scale,
        TextWrapping = TextWrapping.Wrap,
        Foreground = new SolidColorBrush(Color.FromArgb((byte)(alpha * 255), 255, 255, 255)),
    };

    /// <summary>
    /// Same as White; the separate name marks status and placeholder text.
    /// </summary>
    private TextBlock Faded(string text, double size, double alpha) => White(text, size, alpha);

    private static readonly FontFamily Blinker =
        new("ms-appx:///Assets/Fonts/blinker_regular.ttf#Blinker");
}
