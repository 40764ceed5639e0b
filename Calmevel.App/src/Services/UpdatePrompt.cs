/*
 * Shows a confirmation dialog for a pending update and, only when the user picks "Update now",
 * starts the install through the shared update service. It returns without showing anything when
 * no update is available or the service reports busy.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Threading.Tasks;
using Calmevel.Core.Update;

namespace Calmevel.App.Services;

/// <summary>
/// The shared "update available → confirm → install" flow.
/// </summary>
public static class UpdatePrompt
{
    /// <summary>
    /// ContentDialog can only be shown against a XamlRoot, so the caller must pass the root of a
    /// window that is already loaded.
    /// </summary>
    public static async Task ConfirmAndInstallAsync(XamlRoot root)
    {
        var updates = UpdateService.Instance;
        if (updates.Available is null || updates.Busy)
        {
            return;
        }

        // ToString(3) prints the installed version as major.minor.build, for example 1.4.2.
        var body = $"Calmevel {updates.AvailableVersion} is ready to install (you have {UpdateService.Installed.ToString(3)}).\n\n" +
                   "Calmevel will download the update, disconnect the VPN, close and reinstall itself, then start again. " +
                   "Windows asks for administrator permission once. Your servers, rules and settings are kept.";
        if (!string.IsNullOrWhiteSpace(updates.Available.Notes))
        {
            body += $"\n\nWhat’s new: {updates.Available.Notes.Trim()}";
        }

        var decision = new ContentDialog
        {
            Title = "Update Calmevel?",
            Content = new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap, MaxWidth = 440 },
            PrimaryButtonText = "Update now",
            CloseButtonText = "Not now",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = root
        };

        // Pressing "Not now" or dismissing the dialog both give a non-Primary result, so only the
        // primary button reaches the install.
        if (await decision.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        await updates.InstallAsync();
    }
}
