// Stand-in for Hardcodet.Wpf.TaskbarNotification, which is not served here: a TaskbarIcon element
// over WinForms' NotifyIcon. Visibility shows or hides the tray icon, a right click opens the
// ContextMenu, a click on a balloon raises TrayBalloonTipClicked.
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Markup;
using Forms = System.Windows.Forms;

[assembly: XmlnsDefinition("http://www.hardcodet.net/taskbar", "Hardcodet.Wpf.TaskbarNotification")]

namespace Hardcodet.Wpf.TaskbarNotification
{
    public enum BalloonIcon { None, Info, Warning, Error }

    public class TaskbarIcon : FrameworkElement
    {
        public static readonly RoutedEvent TrayBalloonTipClickedEvent = EventManager.RegisterRoutedEvent(
            nameof(TrayBalloonTipClicked), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TaskbarIcon));

        private readonly Forms.NotifyIcon tray = new Forms.NotifyIcon { Visible = true };

        public TaskbarIcon()
        {
            tray.BalloonTipClicked += (s, e) => RaiseEvent(new RoutedEventArgs(TrayBalloonTipClickedEvent, this));
            tray.MouseUp += (s, e) =>
            {
                if (e.Button != Forms.MouseButtons.Right || ContextMenu == null)
                    return;
                ContextMenu.DataContext = DataContext;
                ContextMenu.Placement = PlacementMode.MousePoint;
                ContextMenu.IsOpen = true;
                // The menu closes on a click elsewhere only when its window is in the foreground.
                if (PresentationSource.FromVisual(ContextMenu) is HwndSource source)
                    SetForegroundWindow(source.Handle);
            };
        }

        public event RoutedEventHandler TrayBalloonTipClicked
        {
            add => AddHandler(TrayBalloonTipClickedEvent, value);
            remove => RemoveHandler(TrayBalloonTipClickedEvent, value);
        }

        public System.Drawing.Icon Icon
        {
            get => tray.Icon;
            set => tray.Icon = value;
        }

        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
            => tray.ShowBalloonTip(10000, title, message, (Forms.ToolTipIcon)symbol);

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == VisibilityProperty)
                tray.Visible = Visibility == Visibility.Visible;
        }

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
