/*
 * Drives the launcher's news panel. FetchNews picks the current server's feed URL and cache file,
 * draws any cached copy (or a skeleton animation while nothing is drawn), downloads the feed, and
 * redraws only when the fresh text needs it, then writes that text to the cache. ShowNews resets
 * the carousel state, renders the first item through UpdateNewsElement, builds one dot per item
 * and up to three sub-news cards, sets the server status and alert banner, and publishes the
 * feed's link URLs to PatcherFunctions. A DispatcherTimer started by PlaySlideShow steps the
 * carousel through NextNewsElement. All these methods change WPF controls directly, so they must
 * run on the window's dispatcher thread.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Shapes;
using System;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using ZalviLia.Auth;
using GameLauncher.Controls;
using GameLauncher.Models.Auth;
using GameLauncher.Models.Game;
using GameLauncher.Models.Patcher;
using GameLauncher.Views;
using Microsoft.WindowsAPICodePack.Shell;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GameLauncherCore;
using Localization = GameLauncherCore.Localization;

namespace GameLauncher.Models.News
{
    public class NewsFunctions
    {
        /// <summary>
        /// Index into newsContent.News of the item in the hero area, and also of the highlighted
        /// dot in slideShowRectanglesList, because both lists are built in the same order. ShowNews
        /// resets it to 0.
        /// </summary>
        private int currentNewsElement;
        /// <summary>
        /// Replaced by a new timer each time playback starts; PlaySlideShow stops the old one
        /// first, so a stopped timer never ticks again.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? timerSlideShow;
        /// <summary>
        /// Number of cards built since the last ShowNews; each card's Position is this count minus
        /// one, so positions start at 0.
        /// </summary>
        private int createdSubNewsElements;
        /// <summary>
        /// Grid width used to advance actualColumn and actualRow in CreateSubNewsElement; the
        /// column wraps to 0 once it would pass columns - 1.
        /// </summary>
        private const int columns = 3;
        /// <summary>
        /// Cap on sub-news cards; SubNews entries past the third are not drawn.
        /// </summary>
        private const int MaxCards = 3;
        private int actualColumn;
        private int actualRow;
        /// <summary>
        /// Set by FetchServerStatus only when the status display is enabled; otherwise it keeps its
        /// previous value.
        /// </summary>
        public bool isServerOnline;
        private List<SubNewsControl> subNewsControlList = new List<SubNewsControl>();
        /// <summary>
        /// Makes the autoplay-on-start setting apply once per instance, so redrawing a refreshed
        /// feed does not restart a slideshow the user paused.
        /// </summary>
        private bool isFirstTimePlayingSlideShow;
        private bool isSlideshowPlaying; // Not playing until autoplay or the play button starts it
        private List<Rectangle> slideShowRectanglesList = new List<Rectangle>();
        public NewsContent? newsContent;
        /// <summary>
        /// The click handler currently attached to the hero image, kept so it can be detached
        /// before another is attached; without this, each item shown would add a handler and one
        /// click would open several URLs.
        /// </summary>
        private MouseButtonEventHandler? mouseButtonEventHandler;


        public MainWindow mainWindow;

        // Content currently drawn, and which feed file it belongs to.
        private string? shownFeed;
        /// <summary>
        /// A null shownFeed means nothing from this file is drawn yet, which sends FetchNews
        /// through the cache-or-skeleton branch.
        /// </summary>
        private string? shownFeedFile;

        // Latest fetch wins; an older, slower fetch must not overwrite it.
        private int fetchGeneration;

        // Skeleton shimmer, resolved from the window's resources on first use.
        private Storyboard? skeleton;


        public NewsFunctions(MainWindow main)
        {
            mainWindow = main;
        }
        /// <summary>
        /// Async void, so callers cannot await it and it returns at the first await. Each call
        /// takes a new generation number and re-checks it after every await. Example: call A gets
        /// generation 1 and starts downloading, call B starts and gets 2; when A resumes, 1 != 2,
        /// so A returns without drawing or writing the cache.
        /// </summary>
        public async void FetchNews()
        {
            // With no game selected there is no cache path to build, so the panel is left as it
            // is.
            if (GameFunctions.CurrentGame == null)
            {
                return;
            }

            int generation = ++fetchGeneration;

            // Undo any earlier error state before loading; ShowNewsError sets these two the other
            // way round.
            mainWindow.Right_Panel.Visibility = System.Windows.Visibility.Visible;
            mainWindow.RefreshAll_Container.Visibility = System.Windows.Visibility.Collapsed;

            GameServer server = LauncherServers.Current;
            string language = Localization.CurrentLanguageISOCode;
            string url = server.NewsUrl(language);

            // Resolve before the first await. `server` comes from static
            // state, which another window can reconfigure while we're
            // downloading; capturing once pins this fetch to one feed.
            PatcherFunctions.NEWS_FEED_URL = url;
            PatcherFunctions.NEWS_CURRENT_URL = url;
            // The cache file is keyed by game title, server id and language, so changing any of
            // them selects a different file.
            string newsJSONFilePath = NewsFeedCache.FileFor(Directory.GetCurrentDirectory(), GameFunctions.CurrentGame.Title,
                                                            server.Id, language);

            // Never diff one feed against another feed's file.
            if (!string.Equals(shownFeedFile, newsJSONFilePath, StringComparison.OrdinalIgnoreCase))
            {
                // Clearing shownFeed forces the cached-copy branch below, so content drawn for
                // another feed is never compared against this one's download.
                shownFeed = null;
                shownFeedFile = newsJSONFilePath;
            }

            // What's already on screen: the cached copy first — offline
            // play still gets its last known news — else the skeleton.
            if (shownFeed is null)
            {
                if (File.Exists(newsJSONFilePath))
                {
                    // The cached text is read and parsed off the UI thread; a generation check
                    // follows because another fetch may have started during either await.
                    string saved = await NewsFeedCache.ReadAsync(newsJSONFilePath);
                    NewsContent? shown = await ParseAsync(saved);
                    if (generation != fetchGeneration)
                    {
                        return;
                    }

                    // An unreadable cache file is treated like a missing one and falls through to
                    // the skeleton.
                    if (shown is not null)
                    {
                        ShowNews(shown);
                        shownFeed = saved;
                    }
                }

                if (shownFeed is null)
                {
                    // The previous feed's dots and cards are removed first so the skeleton does
                    // not appear over stale content.
                    ClearShownNews();
                    StartSkeleton();
                }
            }

            // Ask the server; only a feed that differs from what's shown
            // gets drawn again.
            string? fresh = await newsFeed.DownloadAsync(url);
            // Download results that arrive after a newer fetch began are dropped unseen.
            if (generation != fetchGeneration)
            {
                return;
            }

            if (!NewsFeedCache.NeedsRedraw(shownFeed, fresh))
            {
                // Nothing on screen and nothing to show: the fetch failed.
                if (shownFeed is null)
                {
                    ShowNewsError();
                }

                // Anything shown: leave it standing.
                return;
            }

            // Parsing runs on a worker thread; null here means an empty body or JSON that failed
            // to deserialize.
            NewsContent? news = await ParseAsync(fresh);
            if (generation != fetchGeneration)
            {
                return;
            }

            if (news is null)
            {
                // 200 with a body we couldn't read; same rule as a
                // failed transfer.
                if (shownFeed is null)
                {
                    ShowNewsError();
                }

                return;
            }

            // shownFeed stores the raw text that was drawn, so the next fetch compares text, not
            // parsed objects. The cache is written only after a successful parse and draw, so an
            // unreadable body never replaces a good cached copy.
            ShowNews(news);
            shownFeed = fresh;
            await NewsFeedCache.WriteAsync(newsJSONFilePath, fresh);
        }

        /// <summary>
        /// Returns an already completed null task for null or whitespace input, without using a
        /// worker thread. Otherwise deserializes on the thread pool; CheckAdditionalContent makes
        /// any non-whitespace text after the JSON value throw, and any JsonException becomes null.
        /// A body of the literal null also yields null.
        /// </summary>
        private static Task<NewsContent?> ParseAsync(string? content)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                return Task.FromResult<NewsContent?>(null);
            }

            return Task.Run(() =>
            {
                try
                {
                    NewsContent? decoded = JsonConvert.DeserializeObject<NewsContent>(content,
                                                                                      new JsonSerializerSettings
                                                                                      {
                                                                                          CheckAdditionalContent = true
                                                                                      });
                    if (decoded is null)
                    {
                        return null;
                    }

                    // Missing lists become empty ones, so ShowNews and FetchAlertNotification can
                    // read Count without null checks.
                    decoded.Alerts ??= new List<Alerts>();
                    decoded.News ??= new List<News>();
                    decoded.SubNews ??= new List<SubNews>();

                    return decoded;
                }
                catch (JsonException)
                {
                    return null;
                }
            });
        }

        /// <summary>
        /// Hides the loading view and the news panel, shows the refresh container, collapses the
        /// hero and clears its image. The status text reads "Can't reach" in the offline colour
        /// when status display is enabled.
        /// </summary>
        private void ShowNewsError()
        {
            // A lost feed only shows when there was nothing to lose;
            // anything already drawn stood through the failed fetch.
            StopSkeleton();
            mainWindow.LoadingContent_ScrollViewer.Visibility = System.Windows.Visibility.Hidden;
            mainWindow.Right_Panel.Visibility = System.Windows.Visibility.Hidden;
            mainWindow.RefreshAll_Container.Visibility = System.Windows.Visibility.Visible;

            mainWindow.NewsSlideshow.Content_Superior.Visibility = System.Windows.Visibility.Collapsed;
            mainWindow.NewsSlideshow.SlideShow_Content.Visibility = System.Windows.Visibility.Collapsed;
            mainWindow.NewsSlideshow.ImageURL = null;

            ShowServerStatus(false, "Can't reach");
        }

        // Before the first card has filled in, a skeleton loading animation
        // is displayed instead.
        private void ClearShownNews()
        {
            // Emptying the dot list makes NextNewsElement return at its first check, so slideshow
            // timer ticks do nothing while no feed is drawn.
            slideShowRectanglesList.Clear();
            mainWindow.NewsSlideshow.SlideShow_MiniButtonList?.Children.Clear();
            mainWindow.Content_Inferior?.Children.Clear();

            mainWindow.NewsSlideshow.Content_Superior.Visibility = System.Windows.Visibility.Collapsed;
            mainWindow.NewsSlideshow.SlideShow_Content.Visibility = System.Windows.Visibility.Collapsed;
            mainWindow.NewsSlideshow.ImageURL = null;
            // Hides any embedded video left playing from the previous feed.
            mainWindow.NewsSlideshow.WebView.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// The loading view is made visible at opacity 0. The storyboard lookup is cached in
        /// skeleton; if the resource is not a Storyboard, the cast gives null, the lookup is
        /// retried on the next call, and no animation runs.
        /// </summary>
        private void StartSkeleton()
        {
            mainWindow.LoadingContent_ScrollViewer.Opacity = 0;
            mainWindow.LoadingContent_ScrollViewer.Visibility = System.Windows.Visibility.Visible;

            skeleton ??= mainWindow.FindResource("NewsLoadingAnimation") as Storyboard;
            skeleton?.Begin();
        }

        /// <summary>
        /// Does nothing when no storyboard was ever resolved.
        /// </summary>
        private void StopSkeleton()
        {
            skeleton?.Stop();
        }

        /// <summary>
        /// Resets dots, cards, grid counters and the current index before drawing, so each call
        /// replaces the previous feed entirely. It reads the News and SubNews lists without null
        /// checks and relies on them being non-null, as ParseAsync leaves them.
        /// </summary>
        private void ShowNews(NewsContent? newsContent)
        {
            this.newsContent = newsContent;

            mainWindow.RefreshAll_Container.Visibility = System.Windows.Visibility.Collapsed;

            slideShowRectanglesList.Clear();

            subNewsControlList.Clear();
            createdSubNewsElements = 0;
            actualColumn = 0;
            actualRow = 0;

            if (mainWindow.NewsSlideshow.SlideShow_MiniButtonList != null)
            {
                // Clears the previous feed's dots; the dots are rebuilt further down only when
                // there are news items.
                mainWindow.NewsSlideshow.SlideShow_MiniButtonList.Children.RemoveRange(0, mainWindow.NewsSlideshow.SlideShow_MiniButtonList.Children.Count);
            }
            if (mainWindow.Content_Inferior != null)
            {
               mainWindow.Content_Inferior.Children.RemoveRange(0, mainWindow.Content_Inferior.Children.Count);
            }

            currentNewsElement = 0;

            // With no news items the hero and carousel stay collapsed, but status, alert, links
            // and cards below are still set.
            if (newsContent.News.Count == 0)
            {
                mainWindow.NewsSlideshow.Content_Superior.Visibility = System.Windows.Visibility.Collapsed;
                mainWindow.NewsSlideshow.SlideShow_Content.Visibility = System.Windows.Visibility.Collapsed;

            }
            else
            {
                // The hero and carousel may show: there's news to show.
                mainWindow.NewsSlideshow.Content_Superior.Visibility = System.Windows.Visibility.Visible;
                mainWindow.NewsSlideshow.SlideShow_Content.Visibility = System.Windows.Visibility.Visible;

                // Clearing this flag makes ShowVideo navigate again instead of re-showing a page
                // loaded for the previous feed.
                mainWindow.NewsSlideshow.navigationCompleted = false;
                // Render the first news item
                UpdateNewsElement(newsContent.News[currentNewsElement]);

                // Create one dot per news item
                foreach (var news in newsContent.News)
                {
                    var dot = new Rectangle
                    {
                        Fill = DotBrush(false),
                        RadiusX = 2,
                        RadiusY = 2,
                        Width = DotWidth(false),
                        Height = 4,
                        Margin = new System.Windows.Thickness(0, 0, 8, 0),
                        Cursor = System.Windows.Input.Cursors.Hand
                    };
                    // Captured per dot so each click handler keeps its own index rather than a
                    // shared loop variable; IndexOf returns the first matching position.
                    int index = newsContent.News.IndexOf(news);
                    // A dot click shows that item, moves the highlight to its dot and stops
                    // autoplay, so the user's choice stays on screen.
                    dot.MouseDown += (s, e) =>
                    {
                        if (newsContent.News.Count > 0)
                        {
                            UpdateNewsElement(newsContent.News[index]);
                        }
                        currentNewsElement = index;
                        SlideShow_RefillColor();
                        PlaySlideShow(false);

                    };

                    mainWindow.NewsSlideshow.SlideShow_MiniButtonList.Children.Add(dot);
                    slideShowRectanglesList.Add(dot);
                }

                // Highlights dot 0 to match the first item rendered above.
                SlideShow_RefillColor();

                // Detaching before attaching keeps exactly one handler across repeated ShowNews
                // calls; otherwise one click would toggle playback once per subscription.
                mainWindow.NewsSlideshow.SlideShow_Button.Click -= SlideShow_Button_Click;
                mainWindow.NewsSlideshow.SlideShow_Button.Click += SlideShow_Button_Click;

                SlideShow_RefillColor();
                // Autoplay starts only on the first feed that has items, and only when the
                // configuration enables it.
                if (LauncherConfig.PlaySlideShowOnStart == true && isFirstTimePlayingSlideShow == false)
                {
                    isFirstTimePlayingSlideShow = true;
                    PlaySlideShow(true);

                }
            }
            FetchServerStatus(newsContent);
            FetchAlertNotification(newsContent);
            // These static URLs come from the drawn feed, so they change whenever a different feed
            // is shown.
            PatcherFunctions.MY_ACCOUNT_URL = newsContent.MyAccountURL;
            PatcherFunctions.WEBPAGE_URL = newsContent.WebpageURL;
            PatcherFunctions.PATCH_NOTES_URL = newsContent.PatchNotesURL;
            PatcherFunctions.TERMS_OF_SERVICE_URL = newsContent.TermsOfServiceURL;
            PatcherFunctions.PRIVACY_POLICY_URL = newsContent.PrivacyPolicyURL;
            PatcherFunctions.REPORT_BUG_URL = newsContent.ReportBugURL;

            // Create subNews
            for (int indexSubNews = 0; (indexSubNews < newsContent.SubNews.Count) && (indexSubNews < MaxCards); indexSubNews++)
            {
                CreateSubNewsElement(newsContent.SubNews[indexSubNews]);
            }

            // The loading view is hidden and its animation stopped only after everything is built,
            // so the panel appears complete.
            mainWindow.LoadingContent_ScrollViewer.Visibility = System.Windows.Visibility.Hidden;
            mainWindow.Right_Panel.Visibility = System.Windows.Visibility.Visible;
            StopSkeleton();
        }
        private void SlideShow_Button_Click(object sender, RoutedEventArgs e)
        {
            // Toggles playback from the current state.
            PlaySlideShow(!isSlideshowPlaying);
        }
        /// <summary>
        /// Stops any running timer, records the new state and swaps the button icon. Playing
        /// creates a fresh timer whose interval is LauncherConfig.SlideShowInterval seconds;
        /// attaching Tick after Start still catches the first tick, which comes only after one
        /// interval.
        /// </summary>
        public void PlaySlideShow(bool play)
        {
            // Stop any existing timer
            if (timerSlideShow != null)
            {
                timerSlideShow.Stop();
            }

            isSlideshowPlaying = play;

            if (!play)
            {
                // Actualizar el botón como "play"
                mainWindow.NewsSlideshow.SlideShow_Button_Image.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/Icons/Actions/action_play_white.png"));
            }
            else
            {
                // Actualizar el botón como "pause"
                mainWindow.NewsSlideshow.SlideShow_Button_Image.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/Icons/Actions/action_pause_white.png"));

                timerSlideShow = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(GameLauncher.Models.Patcher.LauncherConfig.SlideShowInterval),
                };
                timerSlideShow.Start();
                timerSlideShow.Tick += delegate (object? sender, EventArgs args)
                {
                    NextNewsElement(true);
                };
            }
        }
        private void SlideShow_RefillColor()
        {
            // Update colors: highlight the active dot, dim the rest.
            for (int index = 0; index < slideShowRectanglesList.Count; index++)
            {
                // Only the dot whose index equals currentNewsElement is lit; with an empty list
                // nothing changes.
                MarkDot(slideShowRectanglesList[index], index == currentNewsElement);
            }
        }

        // Inactive dots are tonally bonded to the bevelled straps; the active
        // one takes the lit gold of a focused token.
        private System.Windows.Media.Brush DotBrush(bool showing) =>
            (System.Windows.Media.Brush)mainWindow.FindResource(showing ? "AtlasCrown" : "AtlasIronStrong");

        // Inactive dots are small, bonded to the strap; the active one widens
        // and lights — there is no pill variant on the dot.
        private static double DotWidth(bool showing) => showing ? 56 : 28;

        /// <summary>
        /// Sets colour and width together so a dot is never half-marked.
        /// </summary>
        private void MarkDot(Rectangle dot, bool showing)
        {
            dot.Fill = DotBrush(showing);
            dot.Width = DotWidth(showing);
        }
        /// <summary>
        /// Steps the carousel forward or back with wrap-around. Example with four items: from index
        /// 3 forward gives 4, which is &gt;= 4, so 0; from index 0 back gives -1, so 3. It returns
        /// early with no dots or a single item, so a lone item is not faded and redrawn on every
        /// tick.
        /// </summary>
        private void NextNewsElement(bool next = true)
        {
            if (slideShowRectanglesList.ElementAtOrDefault(currentNewsElement) == null
                || newsContent.News.Count == 1)
            {
                return;
            }

            // The old dot is dimmed before the index moves, because afterwards its index is lost.
            MarkDot(slideShowRectanglesList[currentNewsElement], showing: false);

            // Update index
            if (next)
            {
                currentNewsElement += 1;
                if (currentNewsElement >= newsContent.News.Count)
                {
                    currentNewsElement = 0;
                }
            }
            else
            {
                currentNewsElement -= 1;
                if (currentNewsElement < 0)
                {
                    currentNewsElement = newsContent.News.Count - 1;
                }
            }
            MarkDot(slideShowRectanglesList[currentNewsElement], showing: true);

            // Directly render the selected news element
            UpdateNewsElement(newsContent.News[currentNewsElement]);
        }
        /// <summary>
        /// Async void: fades the hero out over half a second, waits the same 500 ms, swaps in the
        /// item's content, then fades it back in. Callers do not wait for this, so the index and
        /// dots change before the new content appears.
        /// </summary>
        private async void UpdateNewsElement(News news)
        {
            Utility.CreateOpacityAnimation(mainWindow.NewsSlideshow.Content_Superior, 1, 0, 0.5);
            await Task.Delay(500);

            if (news != null && news.showContent == true)
            {
                // A video item shows the video's thumbnail as the hero image and then hands the
                // URL to ShowVideo; the work goes through patcherFunctions.RunOnMainThread.
                if (!string.IsNullOrEmpty(news.videoURL) && news.showVideo == true)
                {
                    mainWindow.patcherFunctions.RunOnMainThread(() =>
                    {
                        string ID = Utility.ExtractIDFromYoutubeURL(news.videoURL);
                        mainWindow.NewsSlideshow.ImageURL = Utility.GetVideoThumbnail(ID);
                        this.ShowVideo(news.videoURL);
                    });
                }
                else
                {
                    // Only the first image URL is used; the embedded video view is hidden so a
                    // video from an earlier item does not cover the image.
                    mainWindow.NewsSlideshow.ImageURL = news.imagesURL[0];
                    mainWindow.NewsSlideshow.WebView.Visibility = System.Windows.Visibility.Collapsed;
                }

                if (!string.IsNullOrEmpty(news.interactionURL))
                {
                    // The previous item's handler is removed first so a click opens only this
                    // item's link.
                    if (mouseButtonEventHandler != null)
                    {
                        mainWindow.NewsSlideshow.imageElement.MouseDown -= mouseButtonEventHandler;
                    }
                    // The handler closes over this item, so it opens this item's URL even if the
                    // field is replaced later.
                    mouseButtonEventHandler = (s, e) =>
                    {
                        Utility.OpenURL(news.interactionURL);
                    };
                    mainWindow.NewsSlideshow.imageElement.MouseDown += mouseButtonEventHandler;
                    mainWindow.NewsSlideshow.imageElement.Cursor = System.Windows.Input.Cursors.Hand;
                }
                else
                {
                    // Without a link the image gets no click handler and the default cursor, so it
                    // does not look clickable.
                    if (mouseButtonEventHandler != null)
                    {
                        mainWindow.NewsSlideshow.imageElement.MouseDown -= mouseButtonEventHandler;
                        mouseButtonEventHandler = null;
                    }
                    mainWindow.NewsSlideshow.imageElement.Cursor = null;
                }

                // The eyebrow carries the header and the date, each when shown.
                string category = news.showHeader == true ? news.header : null;
                string eyebrow = NewsArt.Eyebrow(category,
                                                 news.showDate == true ? news.date : (DateTime?)null,
                                                 System.Globalization.CultureInfo.CurrentUICulture);
                // The header is collapsed when the eyebrow comes back empty, for example with both
                // header and date hidden.
                mainWindow.NewsSlideshow.News_Header.Visibility = eyebrow.Length > 0
                                                                      ? System.Windows.Visibility.Visible
                                                                      : System.Windows.Visibility.Collapsed;
                Spaced.Set(mainWindow.NewsSlideshow.News_Header, eyebrow);

                if (news.showTitle == true)
                {
                    mainWindow.NewsSlideshow.News_Actual_Title.Visibility = System.Windows.Visibility.Visible;
                    mainWindow.patcherFunctions.UpdateLabel(mainWindow.NewsSlideshow.News_Actual_Title, news.title, false);
                }
                else
                {
                    mainWindow.NewsSlideshow.News_Actual_Title.Visibility = System.Windows.Visibility.Collapsed;
                }

                if (news.showSubTitle == true && NewsArt.ShowSubtitle(news.title, news.subtitle))
                {
                    mainWindow.NewsSlideshow.News_Actual_SubTitle.Visibility = System.Windows.Visibility.Visible;
                    // An unparsable colour string makes ConvertFromString throw; the empty catch
                    // keeps the subtitle's previous foreground.
                    try
                    {
                        if (!string.IsNullOrEmpty(news.subtitleColor))
                        {
                            mainWindow.NewsSlideshow.News_Actual_SubTitle.Foreground =
                                new SolidColorBrush((Color)ColorConverter.ConvertFromString(news.subtitleColor));
                        }
                    }
                    catch { }
                    mainWindow.patcherFunctions.UpdateLabel(mainWindow.NewsSlideshow.News_Actual_SubTitle, news.subtitle, false);
                }
                else
                {
                    mainWindow.NewsSlideshow.News_Actual_SubTitle.Visibility = System.Windows.Visibility.Collapsed;
                }
                // The hero's date label stays hidden; the date is shown in the eyebrow instead.
                mainWindow.NewsSlideshow.News_Actual_Date.Visibility = System.Windows.Visibility.Collapsed;
                mainWindow.patcherFunctions.UpdateLabel(mainWindow.NewsSlideshow.News_Actual_Content, news.content, false);

                if (news.showButton == true)
                {
                    mainWindow.NewsSlideshow.News_Button.Visibility = System.Windows.Visibility.Visible;
                    mainWindow.patcherFunctions.UpdateLabel(mainWindow.NewsSlideshow.News_Button_Content, news.buttonContent, false);
                }
                else
                {
                    mainWindow.NewsSlideshow.News_Button.Visibility = System.Windows.Visibility.Collapsed;
                }

                // Replaces the feed URL that FetchNews stored with this item's link, or with null
                // when the item has none.
                PatcherFunctions.NEWS_CURRENT_URL = news.interactionURL;
            }
            else
            {
                // Hidden content blanks every label and collapses the separator and button.
                mainWindow.patcherFunctions.UpdateLabel(mainWindow.NewsSlideshow.News_Header, "", false);
                mainWindow.patcherFunctions.UpdateLabel(mainWindow.NewsSlideshow.News_Actual_Title, "", false);
                mainWindow.patcherFunctions.UpdateLabel(mainWindow.NewsSlideshow.News_Actual_SubTitle, "", false);
                mainWindow.patcherFunctions.UpdateLabel(mainWindow.NewsSlideshow.News_Actual_Date, "", false);
                mainWindow.patcherFunctions.UpdateLabel(mainWindow.NewsSlideshow.News_Actual_Content, "", false);
                mainWindow.patcherFunctions.UpdateLabel(mainWindow.NewsSlideshow.News_Button_Content, "", false);

                mainWindow.NewsSlideshow.News_LineSeparation.Visibility = System.Windows.Visibility.Collapsed;
                mainWindow.NewsSlideshow.News_Button.Visibility = System.Windows.Visibility.Collapsed;
            }

            Utility.CreateOpacityAnimation(mainWindow.NewsSlideshow.Content_Superior, 0, 1, 0.5);
        }


        private void CreateSubNewsElement(SubNews subNews)
        {
            // Counted before use, so the first card gets count 1 and Position 0.
            createdSubNewsElements = createdSubNewsElements + 1;

            var subNewsElement = new SubNewsControl();
            subNewsElement.MouseDown += (s, e) =>
            {
                Utility.OpenURL(subNews.interactionURL);
            };
            subNewsElement.Cursor = System.Windows.Input.Cursors.Hand;

            subNewsElement.Position = createdSubNewsElements - 1;

            subNewsElement.ImageURL = subNews.imageURL;
            // IsContentVisible and IsTextVisible both follow showContent.
            subNewsElement.IsContentVisible = subNews.showContent == true;

            subNewsElement.Title = subNews.title;
            subNewsElement.IsTitleVisible = subNews.showTitle == true;

            subNewsElement.Text = subNews.content;
            subNewsElement.IsTextVisible = subNews.showContent == true;

            subNewsElement.Date = NewsArt.CardDate(subNews.date, System.Globalization.CultureInfo.CurrentUICulture);
            subNewsElement.IsDateVisible = subNews.showDate == true;

            subNewsElement.Margin = new System.Windows.Thickness(0, 0, 16, 0);

            // Example with columns 3: the first card moves the column to 1, the second to 2, the
            // third to 3, which passes 2, so the column wraps to 0 and the row becomes 1.
            actualColumn = actualColumn + 1;
            if (actualColumn > columns - 1)
            {
                actualColumn = 0;
                actualRow = actualRow + 1;
            }

            mainWindow.Content_Inferior.Children.Add(subNewsElement);
            subNewsControlList.Add(subNewsElement);

        }

        /// <summary>
        /// When status display is off, the text is hidden and the method returns before
        /// isServerOnline is touched. Only the exact strings "Online" and "online" count as online;
        /// any other value, "ONLINE" included, shows Offline.
        /// </summary>
        private void FetchServerStatus(NewsContent? newsContent)
        {
            if (newsContent is null)
            {
                return;
            }

            if (LauncherConfig.ShowServerStatus == true)
            {
                mainWindow.ServerStatusText.Visibility = Visibility.Visible;
            }
            else
            {
                mainWindow.ServerStatusText.Visibility = Visibility.Hidden;
                return;
            }

            isServerOnline = false;

            if ((newsContent.ServerStatus == "Online") || (newsContent.ServerStatus == "online"))
            {
                isServerOnline = true;
            }
            ShowServerStatus(isServerOnline, isServerOnline ? "Online" : "Offline");
        }

        private void ShowServerStatus(bool online, string words)
        {
            // Re-checked here because ShowNewsError calls this directly, bypassing
            // FetchServerStatus.
            if (LauncherConfig.ShowServerStatus != true)
            {
                return;
            }

            mainWindow.ServerStatusText.Visibility = Visibility.Visible;
            mainWindow.ServerStatusText.Text = $"● {words}";
            // The bullet takes the online or offline brush from window resources.
            mainWindow.ServerStatusText.Foreground = (System.Windows.Media.Brush)mainWindow.FindResource(online ? "AtlasOnline" : "AtlasOffline");
        }
        /// <summary>
        /// Only the first alert is considered. Before its showAfterDate, compared against UTC now,
        /// the method returns without changing the alert menu.
        /// </summary>
        private void FetchAlertNotification(NewsContent? newsContent)
        {
            // No feed, offline with an empty cache, or a parse failure.
            if (newsContent is null || newsContent.Alerts == null || newsContent.Alerts.Count == 0)
            {
                mainWindow.Alert_Menu.Visibility = Visibility.Hidden;
                return;
            }

            if (DateTime.UtcNow < newsContent.Alerts[0].showAfterDate)
            {
                return;
            }

            if (!string.IsNullOrEmpty(newsContent.Alerts[0].message))
            {
                mainWindow.AlertNotification_Text.Text = newsContent.Alerts[0].message;

                // Every type other than the exact string "Information" gets the warning icon and
                // degraded colour.
                Uri iconUri = new Uri("pack://application:,,,/Resources/Icons/Status/status_warning_black.png");
                mainWindow.Alert_Icon.Background = (System.Windows.Media.Brush)mainWindow.FindResource("AtlasDegraded"); // Degraded status
                if (newsContent.Alerts[0].type == "Information")
                {
                    iconUri = new Uri("pack://application:,,,/Resources/Icons/Status/status_information_black.png");
                    mainWindow.Alert_Icon.Background = (System.Windows.Media.Brush)mainWindow.FindResource("AtlasMaintenance"); // Maintenance status
                }

                mainWindow.Alert_Image.Source = new BitmapImage(iconUri);
                mainWindow.Alert_Image.Stretch = Stretch.UniformToFill;

                // Alert delegate
                mainWindow.Alert_Menu.MouseDown -= mainWindow.Alert_Menu_Click;
                mainWindow.Alert_Menu.MouseDown += mainWindow.Alert_Menu_Click;
                mainWindow.Alert_Menu.Cursor = System.Windows.Input.Cursors.Hand;

                // The alert is faded in from fully transparent over one second and made visible.
                Utility.CreateOpacityAnimation(mainWindow.Alert_Menu, 0, 1, 1);
                mainWindow.Alert_Menu.Visibility = Visibility.Visible;

            }
            else
            {
                // An empty message clears the text and fades the menu out, but its Visibility is
                // left unchanged.
                mainWindow.AlertNotification_Text.Text = "";

                Utility.CreateOpacityAnimation(mainWindow.Alert_Menu, 1, 0, 1);
            }

        }

        /// <summary>
        /// Builds a YouTube embed URL with autoplay from the ID in the given URL; the Uri equality
        /// check below compares it with the page already loaded.
        /// </summary>
        public void ShowVideo(string? URL)
        {
            string ID = Utility.ExtractIDFromYoutubeURL(URL);
            string embedUrl = $"https://www.youtube.com/embed/{ID}?autoplay=1";

            // Once navigation to this same video has completed, the loaded page is re-shown
            // instead of being reloaded. ShowNews clears this flag for each new feed, and another
            // video clears it here and navigates.
            if (mainWindow.NewsSlideshow.navigationCompleted == true && mainWindow.NewsSlideshow.WebView.Source == new Uri(embedUrl))
            {
                mainWindow.NewsSlideshow.WebView.Visibility = Visibility.Visible;
                return;
            }
            // The flag is cleared before navigating, so a check made before the new page finishes
            // loading never matches the old video.
            mainWindow.NewsSlideshow.navigationCompleted = false;
            mainWindow.NewsSlideshow.WebView.Source = new Uri(embedUrl);
        }

        /// <summary>
        /// One downloader shared by every instance of this class; FetchNews calls its DownloadAsync
        /// with the resolved feed URL.
        /// </summary>
        private static readonly NewsFeedCache newsFeed =
            new NewsFeedCache(url => Utility.DownloadTextFileAsync(url, 3));
    }
}
