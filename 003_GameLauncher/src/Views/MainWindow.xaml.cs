using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using GameLauncher.Models;
using GameLauncher.Models.Game;
using GameLauncher.Models.News;
using GameLauncher.Models.Patcher;
using GameLauncher.Models.Window;

namespace GameLauncher.Views
{
    /// <summary>
    /// The launcher's window: the news of the chosen server and, over it, the sign-in panel.
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        public PatcherFunctions patcherFunctions = new PatcherFunctions();
        private readonly NewsFunctions newsFunctions;

        public MainWindow() : this(false, false) { }

        /// <param name="startMinimized">Opens minimised to the taskbar.</param>
        /// <param name="showSignIn">No session is stored: the sign-in panel opens with the window.</param>
        public MainWindow(bool startMinimized, bool showSignIn)
        {
            InitializeComponent();
            if (startMinimized) WindowState = WindowState.Minimized;

            var loading = (Storyboard)FindResource("NewsLoadingAnimation");
            foreach (var animation in loading.Children) Storyboard.SetTarget(animation, LoadingContent_ScrollViewer);

            PatcherFunctions.ReadVersions();
            WindowResolution.SetResolutionByIndex(this, SettingsManager.Settings.CurrentResolution);
            UpdateRepairNotice.Attach(this);
            GameFunctions.CurrentGame = GameFunctions.Rallavik;
            newsFunctions = new NewsFunctions(this);
            newsFunctions.FetchNews();

            if (showSignIn) _ = ShowSignInAsync(false);
        }

        /// <summary>Asks for a sign-in over the window; the server list stays locked.</summary>
        public Task PromptSignInAsync() => ShowSignInAsync(true);

        private async Task ShowSignInAsync(bool modal)
        {
            await SignIn.ShowAsync(modal);
            // A server picked on the panel brings its own news.
            if (SignIn.ServerPickedHere) newsFunctions.FetchNews();
        }

        public void Alert_Menu_Click(object sender, MouseButtonEventArgs e)
        {
            Alert_Menu.Visibility = Visibility.Hidden;
        }

        private void RefreshAll_Click(object sender, RoutedEventArgs e)
        {
            newsFunctions.FetchNews();
        }
    }
}
