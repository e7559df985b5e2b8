/*
 * A password input that switches between a masked box and a plain text box, with an eye button
 * that toggles which one is visible. The visible box holds the current value: revealing copies the
 * masked value into the plain box, and hiding copies it back and clears the plain box.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace GameLauncher.Views.CustomControls;

public partial class AtlasPasswordField : UserControl
{
    public AtlasPasswordField()
    {
        InitializeComponent();
    }

    public bool IsRevealed { get; private set; }

    public string Label
    {
        get => AutomationProperties.GetName(HiddenBox);
        set
        {
            AutomationProperties.SetName(HiddenBox, value);
            AutomationProperties.SetName(ShownBox, value);
        }
    }

    public string Password
    {
        get => IsRevealed ? ShownBox.Text : HiddenBox.Password;
        set
        {
            HiddenBox.Password = value ?? "";
            // While hidden, the plain box stays empty, so the clear text exists only in the masked
            // box.
            ShownBox.Text = IsRevealed ? value ?? "" : "";
        }
    }

    public void FocusInput()
    {
        if (IsRevealed) ShownBox.Focus();
        else HiddenBox.Focus();
    }

    public void SetRevealed(bool revealed)
    {
        // A call with the current state returns early, so the value is not copied again.
        if (revealed == IsRevealed) return;

        if (revealed)
        {
            ShownBox.Text = HiddenBox.Password;
            ShownBox.Visibility = Visibility.Visible;
            HiddenBox.Visibility = Visibility.Collapsed;
        }
        else
        {
            HiddenBox.Password = ShownBox.Text;
            ShownBox.Text = "";
            HiddenBox.Visibility = Visibility.Visible;
            ShownBox.Visibility = Visibility.Collapsed;
        }

        IsRevealed = revealed;
        EyeIcon.Data = (Geometry)FindResource(revealed ? "IconEyeOff" : "IconEye");
        var state = revealed ? "Hide password" : "Show password";
        EyeButton.ToolTip = state;
        AutomationProperties.SetName(EyeButton, state);
    }

    private void EyeButton_Click(object sender, RoutedEventArgs e)
    {
        SetRevealed(!IsRevealed);
        FocusInput();
        // Places the caret after the last character of the revealed text.
        if (IsRevealed) ShownBox.CaretIndex = ShownBox.Text.Length;
    }
}
