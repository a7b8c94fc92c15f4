/*
 * Backs the tray icon with two commands: one shows the main window, creating it when the App holds
 * none, and one exits, first setting the App's termination flag if a window exists.
 */
using CommunityToolkit.Mvvm.Input;
using H.NotifyIcon;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace NodePass
{
    public sealed partial class TrayIconView : UserControl
    {
        public TrayIconView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The toolkit generates a bindable ShowWindowCommand from this method.
        /// </summary>
        [RelayCommand]
        public void ShowWindow()
        {
            if (Application.Current is App app)
            {
                if (app.MainWindow is null)
                {
                    app.CreateMainWindow();
                }
                else
                {
                    app.MainWindow.Activate();
                }
            }
        }

        [RelayCommand]
        public void ExitApplication()
        {
            if (Application.Current is App app && app.MainWindow is not null)
            {
                // Raised only when a main window exists; Exit runs either way.
                app.shouldTerminate = true;
            }
            Application.Current.Exit();
        }
    }
}
