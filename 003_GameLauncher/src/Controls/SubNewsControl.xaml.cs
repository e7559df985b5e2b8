/*
 * A news card whose properties, apart from Position, are write-only setters that push each value
 * straight into a named element of the card's XAML. Null text becomes empty, and hidden parts are
 * collapsed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace GameLauncher.Controls
{
    /// <summary>A news card; Position is its column in the cards' grid.</summary>
    public partial class SubNewsControl : UserControl
    {
        public SubNewsControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Position keeps no value of its own. It reads and writes the Grid.Column attached
        /// property on this control, so it places the card only when the card's parent is a Grid.
        /// </summary>
        public int Position
        {
            get => Grid.GetColumn(this);
            set => Grid.SetColumn(this, value);
        }

        public string ImageURL
        {
            // A null or empty value clears the image. Any other value must be an absolute URI, or
            // the Uri constructor throws.
            set => CardImage.Source = string.IsNullOrEmpty(value) ? null : new BitmapImage(new Uri(value, UriKind.Absolute));
        }

        public string Title { set => CardTitle.Text = value ?? ""; }

        public string Text { set => CardText.Text = value ?? ""; }

        public string Date { set => CardDate.Text = value ?? ""; }

        public bool IsContentVisible { set => CardContent.Visibility = Shown(value); }

        public bool IsTitleVisible { set => CardTitle.Visibility = Shown(value); }

        public bool IsTextVisible { set => CardText.Visibility = Shown(value); }

        public bool IsDateVisible { set => CardDate.Visibility = Shown(value); }

        /// <summary>
        /// Collapsed rather than Hidden, so a part that is switched off gives up its space in the
        /// card's layout.
        /// </summary>
        static Visibility Shown(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;
    }
}
