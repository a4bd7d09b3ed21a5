using System;
using System.Windows;

namespace ThymeApp.UI;

/// <summary>
/// Binds a modal dialog to the visible control panel as its owner and activates the dialog
/// once it has loaded.
/// </summary>
internal static class DialogOwner
{
    public static void Attach(Window dialog)
    {
        if (dialog == null)
        {
            return;
        }

        try
        {
            var target = Resolve();
            // A window cannot own itself, so a panel shown as the dialog is skipped.
            if (target != null && target != dialog)
            {
                dialog.Owner = target;
            }

            // Activate the dialog when it has loaded so keyboard input goes to it rather
            // than to its owner.
            dialog.Loaded += ActivateOnLoaded;
        }
        catch (Exception ex)
        {
            // Owner failures are logged and swallowed so the dialog can still be shown.
            Log.Warning("Failed to set dialog owner: " + ex.Message);
        }
    }

    private static Window Resolve()
    {
        if (Thyme.Instance == null)
        {
            return null;
        }

        var panel = Thyme.ControlPanel;
        // A hidden panel is not used as owner.
        return panel != null && panel.IsVisible ? panel : null;
    }

    private static void ActivateOnLoaded(object sender, RoutedEventArgs e)
    {
        var dialog = sender as Window;
        if (dialog == null)
        {
            return;
        }

        // Unsubscribes so the handler runs once and does not keep the dialog referenced.
        dialog.Loaded -= ActivateOnLoaded;
        dialog.Activate();
    }
}
