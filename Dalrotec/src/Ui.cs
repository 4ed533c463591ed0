/*
 * Static helpers the views share. Run hands work to the WPF dispatcher. The builders create
 * TextBlocks, buttons and dividers whose colours are resource references to theme brush keys, so
 * they follow the theme when the keys are replaced. The formatters turn timestamps, dates, counts
 * and email addresses into display text.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dalrotec.Core;

namespace Dalrotec;

/// <summary>Shared client helpers — dispatcher marshalling, theme brushes, formatting.</summary>
internal static class Ui
{
    /// <summary>
    /// Runs the action at once when already on the UI thread, and otherwise queues it without
    /// waiting, so worker-thread callers never block. When there is no current application, the
    /// action is dropped.
    /// </summary>
    public static void Run(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            return; // Shutting down.
        }

        if (dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            dispatcher.BeginInvoke(action);
        }
    }

    public static Brush Brush(string key)
    {
        // Returns the brush current at call time, or Transparent if the key is missing or is not a
        // brush. Unlike the builders below, the result does not follow later theme changes.
        return System.Windows.Application.Current.TryFindResource(key) as Brush ?? System.Windows.Media.Brushes.Transparent;
    }

    /// <summary>"7:05 pm"</summary>
    public static string FormatTime(long epochMillis)
    {
        // Converted to local time and formatted with the invariant culture so the marker is AM or
        // PM, then lowercased.
        return DateTimeOffset.FromUnixTimeMilliseconds(epochMillis).LocalDateTime
            .ToString("h:mm tt", CultureInfo.InvariantCulture)
            .ToLowerInvariant();
    }

    /// <summary>
    /// Compares against today's local date. Anything other than today or yesterday, including
    /// future dates, gets an abbreviated weekday, day number and abbreviated month.
    /// </summary>
    public static string DayLabel(DateOnly date)
    {
        var today = DateOnly.FromDateTime(DateTime.Now);
        if (date == today)
        {
            return "Today";
        }
        if (date == today.AddDays(-1))
        {
            return "Yesterday";
        }
        return date.ToString("ddd, d MMM", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Examples: 999 → "999"; 1500 → "1.5K"; 2000 → "2.0K", trimmed to "2K"; 999,949 → "999.9K";
    /// 999,950 → "1M"; 1,240,000 → "1.2M". Negative values fall through to the plain form.
    /// </summary>
    public static string CompactNumber(int value)
    {
        // Trim strips only a trailing ".0", so "1.5" stays as it is.
        static string Trim(string s) => s.EndsWith(".0") ? s[..^2] : s;

        // From 999,950 on, the K form would round to "1000K", so those read as "1M".
        if (value >= 999_950)
        {
            return Trim((value / 1_000_000d).ToString("0.0", CultureInfo.InvariantCulture)) + "M";
        }
        if (value >= 1000)
        {
            return Trim((value / 1000d).ToString("0.0", CultureInfo.InvariantCulture)) + "K";
        }
        return value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>"you@gmail.com" → "You"</summary>
    public static string? FirstName(string? email)
    {
        if (string.IsNullOrEmpty(email))
        {
            return null;
        }
        // Takes the part before the first @, then the first piece split on dots, underscores or
        // hyphens, so "first.last@host" → "First". An address starting with a separator yields an
        // empty piece, and the method returns null.
        var local = email.Split('@')[0].Split('.', '_', '-').FirstOrDefault();
        if (string.IsNullOrWhiteSpace(local) || local.Contains(' '))
        {
            return null;
        }
        // Only the first character is uppercased; the rest keeps its case.
        return char.ToUpperInvariant(local[0]) + local[1..];
    }

    public static TextBlock Text(string text, double size = 14, FontWeight? weight = null,
                                 string brush = "TextBrush", bool wrap = true)
    {
        var t = new TextBlock
        {
            Text = text,
            FontSize = size,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
        };
        t.SetResourceReference(TextBlock.ForegroundProperty, brush);
        if (weight.HasValue)
        {
            t.FontWeight = weight.Value;
        }
        return t;
    }

    public static TextBlock Glyph(string glyph, double size = 14, string brush = "MutedBrush")
    {
        var t = new TextBlock
        {
            Text = glyph,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = size,
            VerticalAlignment = VerticalAlignment.Center,
        };
        t.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return t;
    }

    public static Button TextButton(string text, Action onClick, string brush = "AccentBrush", string? glyph = null)
    {
        var button = new Button();
        // The Style comes from the "TextButton" resource. The glyph uses the same brush key as the
        // button, while the label TextBlock sets no foreground and inherits the button's.
        button.SetResourceReference(FrameworkElement.StyleProperty, "TextButton");
        button.SetResourceReference(Control.ForegroundProperty, brush);
        if (glyph is not null)
        {
            var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            panel.Children.Add(Glyph(glyph, 13, brush));
            panel.Children.Add(new TextBlock
            {
                Text = text,
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            });
            button.Content = panel;
        }
        else
        {
            button.Content = text;
        }
        button.Click += (_, _) => onClick();
        return button;
    }

    public static Border Divider()
    {
        var border = new Border { Height = 1, Margin = new Thickness(0, 4, 0, 4) };
        border.SetResourceReference(Border.BackgroundProperty, "BorderBrush");
        return border;
    }

    /// <summary>Display name for a dictation mode.</summary>
    public static string ModeLabel(OutputMode mode) => mode switch
    {
        OutputMode.Enhance => "Polished",
        _ => "Translated",
    };
}
