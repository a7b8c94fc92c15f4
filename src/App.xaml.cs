using Microsoft.UI.Xaml;

namespace NodePass
{
    /// <summary>
    /// Application entry point that owns the main window
    /// </summary>
    public partial class App : Application
    {
        private Window? _mainWindow;
        public bool shouldTerminate;

        public App()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The application's main window
        /// </summary>
        public Window? MainWindow => _mainWindow;

        /// <summary>
        /// Replaces any window already stored, unlike CreateMainWindow, which checks for null
        /// first.
        /// </summary>
        protected override void OnLaunched(LaunchActivatedEventArgs args)
        {
            _mainWindow = new MainWindow();
            _mainWindow.Activate();
        }

        /// <summary>
        /// Creates and activates the main window if it does not exist yet
        /// </summary>
        public void CreateMainWindow()
        {
            // Only the first call after the window field is cleared builds a window; any later
            // call while one exists does nothing, so at most one main window is held here.
            if (_mainWindow == null)
            {
                _mainWindow = new MainWindow();
                _mainWindow.Activate();
            }
        }
    }
}
