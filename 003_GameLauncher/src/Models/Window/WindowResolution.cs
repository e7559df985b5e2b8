/*
 * Sizes the main window and its ViewBox to one of five preset resolutions chosen by index. If the
 * index is unknown or the preset is larger than the primary screen, the largest preset strictly
 * smaller than the screen in both dimensions is used instead, and that choice is saved to the
 * settings. Any failure is logged rather than thrown, leaving the window size as it was.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using GameLauncher.Models.Patcher;
using GameLauncher.Views;

namespace GameLauncher.Models.Window;

public static class WindowResolution
{
    private static readonly Dictionary<int, (int Width, int Height)> Resolutions = new()
    {
        [0] = (1024, 576),
        [1] = (1280, 720),
        [2] = (1600, 900),
        [3] = (1920, 1080),
        [4] = (2560, 1440),
    };

    public static void SetResolutionByIndex(MainWindow mainWindow, int index)
    {
        if (mainWindow == null)
            return;

        try
        {
            double screenWidth = SystemParameters.PrimaryScreenWidth;
            double screenHeight = SystemParameters.PrimaryScreenHeight;

            if (!Resolutions.ContainsKey(index)
                || Resolutions[index].Width > screenWidth
                || Resolutions[index].Height > screenHeight)
            {
                // Example: index 4 on a 1920x1080 screen fails the check, and 1920x1080 itself is
                // excluded because the filter is strictly smaller, so index becomes 2 (1600x900);
                // if no preset fits, DefaultIfEmpty gives 0.
                index = Resolutions
                    .Where(r => r.Value.Width < screenWidth && r.Value.Height < screenHeight)
                    .OrderByDescending(r => r.Value.Width)
                    .ThenByDescending(r => r.Value.Height)
                    .Select(r => r.Key)
                    .DefaultIfEmpty(0)
                    .First();

                if (SettingsManager.Settings != null)
                {
                    SettingsManager.Settings.CurrentResolution = index;
                    // A failed save is only logged, so the replacement size still applies for this
                    // session.
                    try { SettingsManager.SaveSettings(); }
                    catch (Exception saveEx)
                    {
                        App.LogError($"Saving the window size failed: {saveEx.GetType().Name}: {saveEx.Message}");
                    }
                }
            }

            var (width, height) = Resolutions[index];

            mainWindow.Width = width;
            mainWindow.Height = height;

            if (mainWindow.ViewBox != null)
            {
                mainWindow.ViewBox.Width = width;
                mainWindow.ViewBox.Height = height;
            }
        }
        catch (Exception ex)
        {
            App.LogError($"Setting the window size failed: {ex.GetType().Name}: {ex.Message}{Environment.NewLine}{ex.StackTrace}");
        }
    }
}
