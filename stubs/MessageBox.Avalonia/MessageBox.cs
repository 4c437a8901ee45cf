// Stand-in for the MessageBox.Avalonia package, which is served in no version. It has only the
// members the program calls: MessageBoxManager.GetMessageBoxCustomWindow with MessageBoxCustomParams,
// ButtonDefinition and Icon. The window is a real Avalonia window built in code that shows the
// title, the message as plain text (Markdown markers are stripped, not rendered; no icon is drawn)
// and one button per definition. Show and ShowDialog give the clicked button's name, or null when
// the window is closed without a button.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MessageBox.Avalonia.DTO;

namespace MessageBox.Avalonia
{
    public static class MessageBoxManager
    {
        public static MessageBoxCustomWindow GetMessageBoxCustomWindow(MessageBoxCustomParams @params) => new(@params);
    }

    public class MessageBoxCustomWindow
    {
        private readonly Window _window;
        private string? _result;

        public MessageBoxCustomWindow(MessageBoxCustomParams @params)
        {
            var text = @params.ContentMessage ?? string.Empty;
            if (@params.Markdown)
                text = Regex.Replace(text, @"^[ \t]*#+[ \t]*|\*\*", string.Empty, RegexOptions.Multiline);

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 8,
                Margin = new global::Avalonia.Thickness(0, 12, 0, 0)
            };
            foreach (var definition in @params.ButtonDefinitions ?? new List<Models.ButtonDefinition>())
            {
                var button = new Button { Content = definition.Name, IsCancel = definition.IsCancel };
                button.Click += (_, _) =>
                {
                    _result = definition.Name;
                    _window!.Close();
                };
                buttons.Children.Add(button);
            }
            DockPanel.SetDock(buttons, Dock.Bottom);

            var panel = new DockPanel { Margin = new global::Avalonia.Thickness(16) };
            panel.Children.Add(buttons);
            panel.Children.Add(new ScrollViewer
            {
                Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 16 }
            });

            _window = new Window
            {
                Title = @params.ContentTitle,
                Content = panel,
                Topmost = @params.Topmost,
                WindowStartupLocation = @params.WindowStartupLocation,
                CanResize = false,
                MinWidth = 300
            };
            if (@params.WindowIcon is not null)
                _window.Icon = @params.WindowIcon;
            // Without a given size the window fits its text and buttons.
            if (@params.Width is { } width)
                _window.Width = width;
            if (@params.Height is { } height)
                _window.Height = height;
            if (@params.Width is null && @params.Height is null)
                _window.SizeToContent = SizeToContent.WidthAndHeight;
        }

        public Task<string?> Show()
        {
            var closed = new TaskCompletionSource<string?>();
            _window.Closed += (_, _) => closed.TrySetResult(_result);
            _window.Show();
            return closed.Task;
        }

        public async Task<string?> ShowDialog(Window owner)
        {
            await _window.ShowDialog(owner);
            return _result;
        }
    }
}

namespace MessageBox.Avalonia.DTO
{
    public class MessageBoxCustomParams
    {
        public double? Width { get; set; }
        public double? Height { get; set; }
        public string ContentTitle { get; set; } = string.Empty;
        public string ContentMessage { get; set; } = string.Empty;
        public Enums.Icon Icon { get; set; } = Enums.Icon.None;
        public bool Topmost { get; set; }
        public WindowStartupLocation WindowStartupLocation { get; set; } = WindowStartupLocation.CenterScreen;
        public bool Markdown { get; set; }
        public WindowIcon? WindowIcon { get; set; }
        public IEnumerable<Models.ButtonDefinition> ButtonDefinitions { get; set; } = new List<Models.ButtonDefinition>();
    }
}

namespace MessageBox.Avalonia.Models
{
    public class ButtonDefinition
    {
        public string Name { get; set; } = string.Empty;
        public bool IsCancel { get; set; }
    }
}

namespace MessageBox.Avalonia.Enums
{
    public enum Icon
    {
        None,
        Error
    }
}
