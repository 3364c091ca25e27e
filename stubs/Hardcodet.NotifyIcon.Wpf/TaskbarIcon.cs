// Stand-in for the Hardcodet.NotifyIcon.Wpf tray-icon library, not the library: it holds only what
// the Bridge's tray (App.xaml, App.xaml.cs) uses. A tray icon belongs to the Windows shell, so this
// one keeps its text and menu and shows nothing.
using System;
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://www.hardcodet.net/taskbar", "Hardcodet.Wpf.TaskbarNotification")]

namespace Hardcodet.Wpf.TaskbarNotification
{
    public enum BalloonIcon { None, Info, Warning, Error }

    public class TaskbarIcon : FrameworkElement, IDisposable
    {
        public string? ToolTipText { get; set; }

        public event RoutedEventHandler? TrayMouseDoubleClick;

        public void ShowBalloonTip(string title, string message, BalloonIcon symbol) { }

        public void Dispose() => TrayMouseDoubleClick = null;
    }
}
