using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using GameLauncher.Models;
using GameLauncher.Models.Patcher;
using Microsoft.Web.WebView2.Core;

namespace GameLauncher.Controls
{
    /// <summary>The news slideshow: the shown item's image or video, its texts and link, and the dots.</summary>
    public partial class NewsSlideshowControl : UserControl
    {
        string imageUrl;

        /// <summary>True once the web view has finished navigating to the current video.</summary>
        public bool navigationCompleted;

        public NewsSlideshowControl()
        {
            InitializeComponent();
        }

        /// <summary>Shows that image; null clears it.</summary>
        public string ImageURL
        {
            get => imageUrl;
            set
            {
                imageUrl = value;
                imageElement.Source = value == null ? null : new BitmapImage(new Uri(value, UriKind.Absolute));
            }
        }

        void WebView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            navigationCompleted = true;
            WebView.Visibility = Visibility.Visible;
        }

        void News_Button_Click(object sender, RoutedEventArgs e)
        {
            Utility.OpenURL(PatcherFunctions.NEWS_CURRENT_URL);
        }
    }
}
