/*
 * Shows message windows over the application's main window, using MessageBox.Avalonia custom
 * windows with markdown content. SimpleMessage opens a notice with one button and returns at once,
 * while PromptMessage waits for a Да/Нет/Отмена choice and reduces it to a bool. Both read the
 * main window through GetMainWindow for the window icon, so they need a classic desktop lifetime
 * with a main window already set.
 */
using System;
using System.Dynamic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using MessageBox.Avalonia;
using MessageBox.Avalonia.DTO;
using MessageBox.Avalonia.Enums;
using MessageBox.Avalonia.Models;

namespace TallaVia.Helpers;

public class MessageBoxProvider
{
    /// <summary>
    /// The window is shown without being awaited, so the caller continues immediately.
    /// </summary>
    public static void SimpleMessage(string message, string title = "Внимание",Icon icon = Icon.None)
    {
        // The title appears twice: as the window title, and inside the markdown body as a
        // second-level heading above the message, which is a third-level heading.
        var paramms = new MessageBoxCustomParams
        {
            Width = 1200,
            Height = 800,
            ContentTitle = title,
            ContentMessage = $"## {title}\r\n### {message}",
            Icon = icon,
            Topmost = true,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Markdown = true,
            WindowIcon = GetMainWindow().Icon,
            ButtonDefinitions = new[]
            {
                new ButtonDefinition { Name = "Ok", IsCancel = true }
            },
        };

        var msgbx = MessageBoxManager
            .GetMessageBoxCustomWindow(paramms);
        msgbx.Show();
    }
    public static async Task<bool> PromptMessage(string message, string title = "Внимание")
    {
        var paramms = new MessageBoxCustomParams
        {
            ButtonDefinitions = new[]
            {
                new ButtonDefinition { Name = "Да" }, new ButtonDefinition { Name = "Нет", IsCancel = true },
                new ButtonDefinition { Name = "Отмена", IsCancel = true }
            },
            Topmost = true,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ContentMessage = message,
            ContentTitle = title,
            Markdown = true,
            WindowIcon = GetMainWindow().Icon
        };
        var msgbx = MessageBoxManager
            .GetMessageBoxCustomWindow(paramms);
        // Only "Да" gives true. The other two buttons and closing the window give false.
        return await msgbx.ShowDialog(GetMainWindow()) == "Да";
    }

    /// <summary>
    /// Without a classic desktop lifetime this yields null, and the callers' GetMainWindow().Icon
    /// access would then throw.
    /// </summary>
    public static Window GetMainWindow() => 
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow!;
}
