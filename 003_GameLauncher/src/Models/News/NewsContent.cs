using System;
using System.Collections.Generic;

namespace GameLauncher.Models.News
{
    /// <summary>
    /// A server's news feed as Newtonsoft reads it: the slideshow items, the cards, the alerts, the
    /// server status and the links the launcher shows. See sample_news_en.json beside this file.
    /// </summary>
    public class NewsContent
    {
        public List<News> News { get; set; }
        public List<SubNews> SubNews { get; set; }
        public List<Alerts> Alerts { get; set; }
        public string ServerStatus { get; set; }
        public string MyAccountURL { get; set; }
        public string WebpageURL { get; set; }
        public string PatchNotesURL { get; set; }
        public string TermsOfServiceURL { get; set; }
        public string PrivacyPolicyURL { get; set; }
        public string ReportBugURL { get; set; }
    }

    /// <summary>One slideshow item.</summary>
    public class News
    {
        public bool? showContent { get; set; }
        public bool? showHeader { get; set; }
        public string header { get; set; }
        public bool? showDate { get; set; }
        public DateTime? date { get; set; }
        public bool? showTitle { get; set; }
        public string title { get; set; }
        public bool? showSubTitle { get; set; }
        public string subtitle { get; set; }
        public string subtitleColor { get; set; }
        public string content { get; set; }
        public bool? showButton { get; set; }
        public string buttonContent { get; set; }
        public string interactionURL { get; set; }
        public List<string> imagesURL { get; set; }
        public bool? showVideo { get; set; }
        public string videoURL { get; set; }
    }

    /// <summary>One news card below the slideshow.</summary>
    public class SubNews
    {
        public bool? showContent { get; set; }
        public bool? showTitle { get; set; }
        public string title { get; set; }
        public string content { get; set; }
        public bool? showDate { get; set; }
        public DateTime? date { get; set; }
        public string imageURL { get; set; }
        public string interactionURL { get; set; }
    }

    /// <summary>An alert banner, shown from showAfterDate (UTC) on; type "Information" or a warning.</summary>
    public class Alerts
    {
        public string message { get; set; }
        public string type { get; set; }
        public DateTime showAfterDate { get; set; }
    }
}
