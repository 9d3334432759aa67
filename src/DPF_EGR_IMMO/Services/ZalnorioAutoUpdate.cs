/*
 * Runs the update flow after a licence is accepted. It checks for an offer, asks before
 * downloading, shows a cancellable progress window during the download and, on consent, starts the
 * rechecked setup. The bool result is false when the licence is refused or the setup has been
 * launched. It is true when there is no update, a step is postponed or declined, the flow is
 * cancelled, or one of the listed failure kinds occurs. While the dialogs are up, the WPF
 * application is held in explicit shutdown mode and restored afterwards. The two window builders
 * create the code-built dialogs used by that flow.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using ObveLia.Updates;

namespace DPF_EGR_IMMO.Services;

public static class ZalnorioAutoUpdate
{
    public static async Task<bool> CheckAfterLicenseAsync(string licenseKey, string hwid, Window? owner = null, Action<string>? log = null)
    {
        // With redirects off, a 3xx reply reaches PostAsync as a non-success status and is raised
        // as HttpRequestException.
        using var handler = new HttpClientHandler { AllowAutoRedirect = false };
        // The client-wide timeout is disabled because each phase sets its own limit through a
        // token: 20 seconds for the check, 20 minutes for the download and 2 minutes for the
        // recheck.
        using var http = new HttpClient(handler)
        {
            BaseAddress = new Uri("https://api.vendor-updates.example/"),
            Timeout = Timeout.InfiniteTimeSpan
        };
        var stateDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ObveLia", "Updates");

        var updater = new ZalnorioUpdateClient(http, stateDirectory);
        try
        {
            using var checkTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var offer = await updater.CheckAsync(licenseKey, hwid, ZalnorioClientVersion.Current, checkTimeout.Token);
            // No offer means no update or nothing newer, and the application simply carries on.
            if (offer is null)
            {
                return true;
            }

            var application = Application.Current;
            var previousShutdown = application.ShutdownMode;
            // Under the default modes, closing these dialogs could end the application when no
            // other window remains. OnExplicitShutdown prevents that until the finally block
            // restores the previous mode.
            application.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // A hidden owner is dropped, so the dialogs centre on screen and show in the taskbar
            // instead.
            var visibleOwner = owner is not null && owner.IsVisible ? owner : null;
            try
            {
                if (!ConfirmDownload(visibleOwner, offer.Version))
                {
                    log?.Invoke($"Aggiornamento {offer.Version} rimandato. Nuovo controllo al prossimo avvio.");
                    return true;
                }

                log?.Invoke($"Aggiornamento ZALNORIO {offer.Version}: download del setup autorizzato.");
                ZalnorioDownloadedUpdate downloaded;
                // This one source is cancelled either by its 20-minute timer or by closing the
                // progress window.
                using (var downloadTimeout = new CancellationTokenSource(TimeSpan.FromMinutes(20)))
                {
                    var dialog = BuildProgressWindow(visibleOwner, offer.Version,
                        downloadTimeout, out var bar, out var status);
                    var progress = new Progress<ZalnorioUpdateProgress>(p =>
                    {
                        // Progress reports can still arrive after the window has closed; they are
                        // ignored then.
                        if (!dialog.IsVisible)
                        {
                            return;
                        }
                        bar.Value = p.Percent;
                        // For example, 52428800 of 104857600 bytes shows 50% — 50.0 / 100.0 MB.
                        status.Text = $"{p.Percent:F0}% — {p.ReceivedBytes / 1048576.0:F1} / {p.TotalBytes / 1048576.0:F1} MB";
                    });
                    dialog.Show();
                    try
                    {
                        downloaded = await updater.DownloadAsync(offer, licenseKey, hwid,
                            ZalnorioClientVersion.Current, progress, downloadTimeout.Token);
                    }
                    finally
                    {
                        // Closing also fires the Closed handler that cancels the token, which has
                        // no effect once DownloadAsync has returned.
                        dialog.Close();
                    }
                }
                log?.Invoke($"Setup ZALNORIO {offer.Version} scaricato e verificato.");

                var message =
                    $"Aggiornamento {offer.Version} scaricato.\n\n" +
                    "Vuoi chiudere ZALNORIO e avviare il setup adesso?\n\n" +
                    "Premendo No puoi continuare a usare la versione attuale.";
                var result = visibleOwner is null
                    ? MessageBox.Show(message, "AGGIORNAMENTO ZALNORIO",
                        MessageBoxButton.YesNo, MessageBoxImage.Question)
                    : MessageBox.Show(visibleOwner, message, "AGGIORNAMENTO ZALNORIO",
                        MessageBoxButton.YesNo, MessageBoxImage.Question);
                // Any answer but Yes, including closing the box, keeps the current version
                // running.
                if (result != MessageBoxResult.Yes)
                {
                    return true;
                }

                // The file is hashed again just before launch because time has passed while the
                // question was open.
                using var verifyTimeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
                if (!await ZalnorioUpdateClient.IsVerifiedFileAsync(downloaded.SetupPath, downloaded.Offer, verifyTimeout.Token))
                {
                    throw new InvalidDataException("Il setup e' cambiato dopo il download e non viene avviato.");
                }
                // Shell execution starts the setup the way Windows opens a file, so any elevation
                // prompt the setup requires is shown.
                using var installer = Process.Start(new ProcessStartInfo
                {
                    FileName = downloaded.SetupPath,
                    WorkingDirectory = Path.GetDirectoryName(downloaded.SetupPath)!,
                    UseShellExecute = true
                });
                if (installer is null)
                {
                    throw new InvalidOperationException("Impossibile avviare il setup.");
                }
                // False is the signal that the setup has started.
                return false;
            }
            finally
            {
                // The previous mode is put back only when no shutdown is already under way.
                if (!application.Dispatcher.HasShutdownStarted)
                {
                    application.ShutdownMode = previousShutdown;
                }
            }
        }
        catch (ZalnorioUpdateLicenseException)
        {
            MessageBox.Show(
                "La licenza non risulta piu' valida per questo PC.",
                "ZALNORIO — LICENZA", MessageBoxButton.OK, MessageBoxImage.Warning);
            // A refused licence returns false, the same signal as a launched setup.
            return false;
        }
        catch (OperationCanceledException)
        {
            // Reached for either timeout and for the Annulla button, because all of them cancel
            // through tokens.
            log?.Invoke("Aggiornamento annullato o tempo scaduto. Nuovo controllo al prossimo avvio.");
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException
            or InvalidDataException or UnauthorizedAccessException
            or JsonException or ZalnorioUpdateChangedException
            or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            log?.Invoke($"Aggiornamento non completato ({ex.GetType().Name}). Nuovo controllo al prossimo avvio.");
            return true;
        }
    }

    /// <summary>
    /// Modal choice that returns true only when Scarica was clicked; closing from the title bar
    /// leaves DialogResult null, which counts as later.
    /// </summary>
    private static bool ConfirmDownload(Window? owner, string version)
    {
        var dialog = new Window
        {
            Title = "AGGIORNAMENTO ZALNORIO",
            Width = 500,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = owner is null,
            WindowStartupLocation = owner is null
                ? WindowStartupLocation.CenterScreen
                : WindowStartupLocation.CenterOwner,
            Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(22, 22, 24)),
            Foreground = System.Windows.Media.Brushes.White
        };
        if (owner is not null)
        {
            dialog.Owner = owner;
        }
        var root = new System.Windows.Controls.StackPanel { Margin = new Thickness(22) };
        root.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = $"E' disponibile ZALNORIO {version}",
            FontSize = 19,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        root.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Vuoi scaricare l'aggiornamento?\n\nCon Più tardi puoi continuare a usare ZALNORIO. " +
                   "L'aggiornamento verra' riproposto al prossimo avvio.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 14, 0, 20)
        });
        var buttons = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // Marked as both default and cancel, so Enter and Esc each postpone instead of
        // downloading.
        var later = new System.Windows.Controls.Button
        {
            Content = "Più tardi",
            MinWidth = 110,
            Padding = new Thickness(12, 7, 12, 7),
            Margin = new Thickness(0, 0, 10, 0),
            IsCancel = true,
            IsDefault = true
        };
        var download = new System.Windows.Controls.Button
        {
            Content = "Scarica",
            MinWidth = 110,
            Padding = new Thickness(12, 7, 12, 7)
        };
        later.Click += (_, _) => dialog.DialogResult = false;
        download.Click += (_, _) => dialog.DialogResult = true;
        buttons.Children.Add(later);
        buttons.Children.Add(download);
        root.Children.Add(buttons);
        dialog.Content = root;
        return dialog.ShowDialog() == true;
    }

    /// <summary>
    /// Builds the progress window without showing it and hands back the bar and status text for the
    /// caller's progress handler; closing the window cancels the given source.
    /// </summary>
    private static Window BuildProgressWindow(Window? owner, string version,
        CancellationTokenSource cancellation,
        out System.Windows.Controls.ProgressBar bar,
        out System.Windows.Controls.TextBlock status)
    {
        var dialog = new Window
        {
            Title = "AGGIORNAMENTO ZALNORIO PATCHER",
            Width = 480,
            Height = 215,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = owner is null,
            WindowStartupLocation = owner is null
                ? WindowStartupLocation.CenterScreen
                : WindowStartupLocation.CenterOwner,
            Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(22, 22, 24)),
            Foreground = System.Windows.Media.Brushes.White
        };
        if (owner is not null)
        {
            dialog.Owner = owner;
        }
        var root = new System.Windows.Controls.StackPanel { Margin = new Thickness(22) };
        root.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = $"Download versione {version}",
            FontSize = 17,
            Margin = new Thickness(0, 0, 0, 16)
        });
        // The 0 to 100 range takes ZalnorioUpdateProgress.Percent as it is.
        bar = new System.Windows.Controls.ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Height = 18
        };
        root.Children.Add(bar);
        status = new System.Windows.Controls.TextBlock
        {
            Text = "Preparazione download...",
            Margin = new Thickness(0, 8, 0, 12)
        };
        root.Children.Add(status);
        var cancel = new System.Windows.Controls.Button
        {
            Content = "Annulla",
            Width = 105,
            Height = 29,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // The button only closes the window and the Closed handler does the cancelling, so closing
        // from the title bar cancels the download in the same way.
        cancel.Click += (_, _) => dialog.Close();
        dialog.Closed += (_, _) => cancellation.Cancel();
        root.Children.Add(cancel);
        dialog.Content = root;
        return dialog;
    }
}
