/*
 * A modal dialog that compares the typed text with the configured password. On a match it raises
 * OnPasswordCorrect and closes. OpenCheckPasswordWindow creates the dialog, links the caller's
 * callbacks to the match event and the Closed event, and shows it over the main window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using System;
using TallaVia.Helpers;

namespace TallaVia.Views;

public partial class PasswordWindow : Window
{
    private readonly TextBox _passwordField;

    // The setting TALLAVIA_CALIBRATION_PASSWORD (an environment variable) holds the password; the
    // built-in default stands when it is not set.
    private static readonly string Password = Environment.GetEnvironmentVariable("TALLAVIA_CALIBRATION_PASSWORD") ?? "12345";

    public event Action? OnPasswordCorrect;

    public PasswordWindow()
    {
        InitializeComponent();

        
        // Must come after InitializeComponent, because the TextBox exists only once the XAML is
        // loaded.
        _passwordField = this.FindControl<TextBox>("PasswordField");
        
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// The comparison is exact and case-sensitive. On a match the event fires before Close, so the
    /// success callback runs before any close callback.
    /// </summary>
    public void CheckPassword(object sender, RoutedEventArgs e)
    {
        if(_passwordField.Text == Password)
        {
            OnPasswordCorrect?.Invoke();
            Close();
        } 

        // Makes the Attempts label visible.
        this.FindControl<Label>("Attempts").IsVisible = true;
        
    }

    public void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
    /// <summary>
    /// With no main window, nothing is shown and neither callback runs.
    /// </summary>
    public static void OpenCheckPasswordWindow(Action? onCorrectAction = null, Action? onCloseAction = null)
    {
        Window? mainWindow = MessageBoxProvider.GetMainWindow();
        if(mainWindow is null)
        {
            return;
        }

        PasswordWindow passwordWindow = new();
        passwordWindow.OnPasswordCorrect += () => { onCorrectAction?.Invoke(); };
        // Closed fires on every close, including after a correct password, so onCloseAction also
        // runs then.
        passwordWindow.Closed += (_, _) => { onCloseAction?.Invoke(); };
        // ShowDialog's task is not awaited, so this method returns without waiting for the dialog
        // to close.
        passwordWindow.ShowDialog(mainWindow);
    }
}
