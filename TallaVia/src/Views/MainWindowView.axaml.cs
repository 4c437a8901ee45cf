/*
 * The main reactive window, bound to MainWindowViewModel. Once its XAML is loaded, a timer on the
 * main thread sets the size to 1366 by 720 and turns off resizing, first right away and then every
 * 300 ms.
 */
using System;
using ReactiveUI.Primitives.Signals;
using Avalonia;
using Avalonia.Markup.Xaml;
using ReactiveUI.Avalonia;
using ReactiveUI;
using TallaVia.ViewModels;

namespace TallaVia.Views
{
    public partial class MainWindowView : ReactiveWindow<MainWindowViewModel>
    {
        public MainWindowView()
        {
            InitializeComponent();
            Signal.Timer(TimeSpan.Zero, TimeSpan.FromMilliseconds(300), RxSchedulers.MainThreadScheduler).Subscribe(_ =>
            {
                Height = 720;
                Width = 1366;
                CanResize = false;
            });
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
