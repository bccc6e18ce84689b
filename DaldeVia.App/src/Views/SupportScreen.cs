using System;
using System.Threading.Tasks;
using DaldeVia.Core.Core;
using DaldeVia.Core.Data.Model;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace DaldeVia.App.Views;

/// <summary>
/// Support: the account's tickets, a form to open a new one (subject + message), and a
/// ticket's conversation with a reply box.
///
/// The UI is built in code-behind.
/// </summary>
public sealed class SupportScreen : UserControl
{
    private static readonly FontFamily Blinker = new("ms-appx:///Assets/Fonts/blinker_regular.ttf#Blinker");

    private readonly double _scale;
    private readonly StackPanel _root = new();
    private readonly TextBlock _error = new();

    public SupportScreen(double scale)
    {
        _scale = scale <= 0 ? 1.0 : scale;
        _root.Spacing = 10 * _scale;
        _error.FontFamily = Blinker;
        _error.FontSize = 13 * _scale;
        _error.TextWrapping = TextWrapping.Wrap;
        _error.Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0xE2, 0x4B, 0x4A));
        Content = _root;
        // The constructor cannot await, so the first load is started without waiting. It fills
        // _root when it completes.
        _ = ShowTicketsAsync();
    }

    // ---- Ticket list + new ticket ----

    private async Task ShowTicketsAsync(string? error = null, string typedSubject = "", string typedMessage = "")
    {
        // Every call rebuilds the whole screen. The error and the typed subject and message are
        // passed back in, so a rejected or failed send keeps what the user typed.
        var rows = new StackPanel { Spacing = 6 * _scale };
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the element updates below
            // require.
            var tickets = await ServiceLocator.SupportRepository.ListTicketsAsync().ConfigureAwait(true);
            if (tickets.Count == 0) rows.Children.Add(White("No tickets yet.", 13, 0.5));
            foreach (var ticket in tickets)
            {
                var info = new StackPanel();
                info.Children.Add(White(ticket.Subject, 14, 1.0));
                // Only the first letter is capitalised: "open" becomes "Open".
                var status = char.ToUpperInvariant(ticket.Status[0]) + ticket.Status[1..];
                // The last message time is used, falling back to the creation time. When ShortDate
                // gives null, the status is shown alone.
                info.Children.Add(White(Panels.ShortDate(ticket.LastMessageAt ?? ticket.CreatedAt) is { } date ? $"{status} • {date}" : status, 12, 0.5));
                var row = Panels.DeviceRow(_scale, info);
                row.Tapped += async (_, _) => await ShowTicketAsync(ticket);
                rows.Children.Add(row);
            }
        }
        catch
        {
            // Any load failure replaces the list with this message. The form below is still built,
            // so a new ticket can be opened.
            rows.Children.Add(White("Could not load your tickets.", 13, 0.6));
        }

        var subject = new FloatingLabelField { Label = "Subject", Text = typedSubject };
        var message = new FloatingLabelField { Label = "How can we help?", Text = typedMessage };
        var form = new StackPanel { Spacing = 8 * _scale };
        form.Children.Add(subject);
        form.Children.Add(message);
        form.Children.Add(Button("Send", async () =>
        {
            // Whitespace-only input counts as empty. The re-render keeps the untrimmed text in the
            // fields.
            if (subject.Text.Trim().Length == 0 || message.Text.Trim().Length == 0)
            {
                await ShowTicketsAsync("Add a subject and a message.", subject.Text, message.Text);
                return;
            }
            try
            {
                await ServiceLocator.SupportRepository.CreateTicketAsync(subject.Text.Trim(), message.Text.Trim()).ConfigureAwait(true);
                await ShowTicketsAsync();
            }
            catch { await ShowTicketsAsync("Could not send your ticket. Please try again.", subject.Text, message.Text); }
        }));

        // Clearing happens only after the awaits above, so the previous view stays up while
        // loading. Whichever call finishes last owns the screen.
        _root.Children.Clear();
        AddError(error);
        _root.Children.Add(Panels.SectionCard("Your Tickets", _scale, rows));
        _root.Children.Add(Panels.SectionCard("New Ticket", _scale, form));
    }

    // ---- One ticket's conversation ----

    private async Task ShowTicketAsync(SupportTicket ticket, string? error = null, string typedReply = "")
    {
        var messages = new StackPanel { Spacing = 6 * _scale };
        try
        {
            var thread = await ServiceLocator.SupportRepository.MessagesAsync(ticket.Id).ConfigureAwait(true);
            foreach (var m in thread.Messages)
            {
                // Only a sender of exactly "user" (case-sensitive) is shown as the user; any other
                // value is shown as Support.
                var fromUser = m.Sender == "user";
                var bubble = new StackPanel();
                bubble.Children.Add(White(fromUser ? "You" : "Support", 12, 0.5));
                bubble.Children.Add(White(m.Body, 14, 1.0));
                if (Panels.ShortDate(m.CreatedAt) is { } date) bubble.Children.Add(White(date, 11, 0.4));
                var row = Panels.DeviceRow(_scale, bubble);
                // User messages are indented 30 on the left and support messages 30 on the right,
                // so the two sides sit offset.
                row.Margin = new Thickness(fromUser ? 30 * _scale : 0, 0, fromUser ? 0 : 30 * _scale, 0);
                messages.Children.Add(row);
            }
        }
        catch
        {
            messages.Children.Add(White("Could not load this conversation.", 13, 0.6));
        }

        var reply = new FloatingLabelField { Label = "Reply", Text = typedReply };
        var body = new StackPanel { Spacing = 8 * _scale };
        body.Children.Add(messages);
        body.Children.Add(reply);
        body.Children.Add(Button("Send Reply", async () =>
        {
            // An empty or whitespace reply is ignored without showing an error.
            if (reply.Text.Trim().Length == 0) return;
            try
            {
                await ServiceLocator.SupportRepository.ReplyAsync(ticket.Id, reply.Text.Trim()).ConfigureAwait(true);
                await ShowTicketAsync(ticket);
            }
            catch { await ShowTicketAsync(ticket, "Could not send your reply. Please try again.", reply.Text); }
        }));
        body.Children.Add(Button("Back to Tickets", () => ShowTicketsAsync()));

        _root.Children.Clear();
        AddError(error);
        _root.Children.Add(Panels.SectionCard(ticket.Subject, _scale, body));
    }

    // ----- Tiny control helpers (no XAML). -----

    private void AddError(string? error)
    {
        // _error is a single shared TextBlock. Both callers clear _root first, so it is never
        // added twice.
        if (error is null) return;
        _error.Text = error;
        _root.Children.Add(_error);
    }

    private Border Button(string text, Func<Task> onClick)
    {
        var button = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14 * _scale, 8 * _scale, 14 * _scale, 8 * _scale),
            Background = new SolidColorBrush(Color.FromArgb(0x21, 0xFF, 0xFF, 0xFF)),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = White(text, 14, 1.0),
        };
        button.Tapped += async (_, _) => await onClick();
        return button;
    }

    private TextBlock White(string text, double size, double alpha) => new()
    {
        Text = text,
        FontFamily = Blinker,
        FontSize = size * _scale,
        TextWrapping = TextWrapping.Wrap,
        Foreground = new SolidColorBrush(Color.FromArgb((byte)(alpha * 255), 0xFF, 0xFF, 0xFF)),
    };
}
