/*
 * Signs a user in with email and password through the shared API client and opens the app shell on
 * success. When the service answers with a two-factor challenge, the page keeps that challenge and
 * switches to a code panel. For a setup challenge, that panel also shows the secret key grouped in
 * fours and as a QR image. Submitting an app code or a recovery code finishes the sign-in, and any
 * new recovery codes the service returns are shown before the shell. On load the page also checks
 * for a newer release, offers to download and run its installer, and keeps sign-in disabled while
 * that update is required.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using Landedex.Core;
using BeltaTor.Controls;
using QRCoder;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Streams;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace BeltaTor.Views;

/// <summary>
/// Signing in. A password the account asks a second factor for is not
/// rejected: the service answers with a challenge, and this page shows the
/// fields <em>for it</em>.
/// </summary>
public sealed partial class SignInPage : Page
{
    /// <summary>
    /// One client serves both the update check and the download, with a ten-minute timeout so a
    /// large installer is not cut off by the 100-second default.
    /// </summary>
    private static readonly HttpClient UpdateHttp = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>
    /// Latest release found by the check; OnUpdate does nothing while it is null.
    /// </summary>
    private WindowsRelease? release;
    /// <summary>
    /// Set when the check finds a required release; OnSignIn's finally block reads it, so finishing
    /// an attempt never re-enables Submit past a required update.
    /// </summary>
    private bool updateRequired;
    /// <summary>
    /// The pending challenge, holding the token and secret; OnCode returns early while it is null,
    /// and OnBack clears it.
    /// </summary>
    private TwoFactorRequiredException? asked;
    /// <summary>
    /// Chooses how OnCode reads and sends the field; AskForCode resets it and OnRecovery toggles
    /// it.
    /// </summary>
    private bool useRecovery;

    public SignInPage()
    {
        InitializeComponent();
        // The update check is skipped under a debugger or when LANDEDEX_UI_TEST is exactly "1".
        if (Environment.GetEnvironmentVariable("LANDEDEX_UI_TEST") != "1" && !Debugger.IsAttached)
        {
            Loaded += async (_, _) => await CheckForUpdate();
        }
    }

    /// <summary>
    /// Falls back to 0.0 when the assembly carries no version, so the comparisons always get a
    /// value.
    /// </summary>
    private static Version Current => typeof(SignInPage).Assembly.GetName().Version ?? new Version(0, 0);

    private async Task CheckForUpdate()
    {
        try
        {
            release = await AppUpdates.LatestAsync(UpdateHttp);
            if (release is null || !AppUpdates.IsNewer(release, Current))
            {
                return;
            }
            // Reached only for a release newer than the running one.
            updateRequired = AppUpdates.IsRequired(release, Current);
            Update.Title = $"BeltaTor {AppUpdates.Normalize(release.Version)} is available";
            // Integer megabytes with a floor of one, so a release under a megabyte reads "About 1
            // MB" rather than 0.
            Update.Message = updateRequired
                ? "This version can no longer be used. Update to sign in."
                : $"About {Math.Max(1, release.Size / 1_000_000)} MB.";
            Update.Severity = updateRequired ? InfoBarSeverity.Warning : InfoBarSeverity.Informational;
            // A required update cannot be dismissed.
            Update.IsClosable = !updateRequired;
            Update.IsOpen = true;
            if (updateRequired)
            {
                // Because OnPasswordKey checks IsEnabled, this also stops Enter from signing in.
                Submit.IsEnabled = false;
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            // No update information — sign in as usual.
        }
    }

    private async void OnUpdate(object sender, RoutedEventArgs e)
    {
        if (release is null)
        {
            return;
        }
        // Blocks a second download while one runs; it is re-enabled only on failure.
        UpdateNow.IsEnabled = false;
        Update.Message = "Downloading the update...";
        try
        {
            var file = await AppUpdates.DownloadAsync(UpdateHttp, release);
            // The downloaded installer is started with switches asking it to run silently, close
            // the app and relaunch it.
            Process.Start(new ProcessStartInfo(file, "/SILENT /SUPPRESSMSGBOXES /CLOSEAPPLICATIONS /RELAUNCH")
            {
                UseShellExecute = true,
            });
            Application.Current.Exit();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidDataException or IOException or Win32Exception)
        {
            // A message from InvalidDataException is shown as-is; every other failure gets the
            // generic connection message.
            Update.Message = ex is InvalidDataException
                ? ex.Message
                : "The update could not be downloaded. Check the connection and try again.";
            UpdateNow.IsEnabled = true;
        }
    }

    // Enter signs the owner in, so they never have to reach for the button.
    private void OnPasswordKey(object sender, KeyRoutedEventArgs e)
    {
        // Enter obeys the same gate as the button: no submit during an attempt or while an update
        // is required.
        if (e.Key == VirtualKey.Enter && Submit.IsEnabled)
        {
            OnSignIn(sender, e);
        }
    }

    private async void OnSignIn(object sender, RoutedEventArgs e)
    {
        // The email must have non-space text, while the password is only checked for being empty
        // and is never trimmed.
        if (string.IsNullOrWhiteSpace(Email.Text) || Password.Password.Length == 0)
        {
            Show("Enter your email and password.");
            return;
        }

        Problem.IsOpen = false;
        // Disabled for the whole request so a second attempt cannot overlap it.
        Submit.IsEnabled = false;
        Busy.IsActive = true;
        Busy.Visibility = Visibility.Visible;
        try
        {
            await App.Api.SignInAsync(Email.Text.Trim(), Password.Password);
            App.Window.ShowShell();
        }
        catch (TwoFactorRequiredException challenge)
        {
            // A challenge is not an error: the page moves to the code panel instead of showing a
            // problem.
            AskForCode(challenge);
        }
        catch (ApiException ex)
        {
            Show(ex.Message);
        }
        catch (HttpRequestException)
        {
            Show("Landedex could not be reached. Check your connection and try again.");
        }
        catch (TaskCanceledException)
        {
            Show("Landedex took too long to answer. Try again.");
        }
        finally
        {
            // Re-enabled after every outcome unless a required update is pending.
            Submit.IsEnabled = !updateRequired;
            Busy.IsActive = false;
            Busy.Visibility = Visibility.Collapsed;
        }
    }

    private async void OnForgot(object sender, RoutedEventArgs e)
    {
        var email = await Dialogs.AskTextAsync(XamlRoot, "Reset Your Password", "Email",
            Email.Text.Trim(), true);
        if (string.IsNullOrWhiteSpace(email))
        {
            return;
        }
        // The only check on the address is that it contains an '@'.
        if (!email.Contains('@'))
        {
            Show("Enter the email you sign in with.");
            return;
        }
        try
        {
            var message = await App.Api.RequestPasswordResetAsync(email);
            await Dialogs.DoneAsync(XamlRoot, "Check Your Email", message);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            Show(ex is ApiException ? ex.Message : "Landedex could not be reached. Check your connection and try again.");
        }
    }

    private void AskForCode(TwoFactorRequiredException challenge)
    {
        // Stored so OnCode can send the challenge token and OnCopyKey can copy the secret.
        asked = challenge;
        useRecovery = false;
        Code.Text = "";
        CodeProblem.IsOpen = false;
        CodeTitle.Text = challenge.Setup ? "Set Up Google Authenticator" : "Two-Factor Sign-In";
        CodeSubmit.Content = challenge.Setup ? "Add and Sign In" : "Sign In";
        Code.Header = "Code from Google Authenticator";
        RecoveryLink.Content = "Use a Recovery Code";
        // During setup there is no recovery link, so useRecovery stays false there.
        RecoveryLink.Visibility = challenge.Setup ? Visibility.Collapsed : Visibility.Visible;
        SetupPanel.Visibility = challenge.Setup ? Visibility.Visible : Visibility.Collapsed;
        if (challenge.Setup)
        {
            // Groups the secret for reading, e.g. "ABCDEFGHIJ" becomes "ABCD EFGH IJ"; a null
            // secret gives an empty field.
            Key.Text = string.Join(' ',
                (challenge.Secret ?? "").Chunk(4).Select(c => new string(c)));
            ShowQrAsync(challenge.OtpauthUri ?? "");
        }
        PasswordPanel.Visibility = Visibility.Collapsed;
        RecoveryPanel.Visibility = Visibility.Collapsed;
        CodePanel.Visibility = Visibility.Visible;
        Code.Focus(FocusState.Programmatic);
    }

    // The owner scans exactly the address the service built, so the shortcut
    // it puts on a phone is the one it signs in through.
    private async Task ShowQrAsync(string uri)
    {
        // Medium error correction, drawn at 6 pixels per module into PNG bytes.
        using var data = QRCodeGenerator.GenerateQrCode(uri, QRCodeGenerator.ECCLevel.M);
        var bytes = new PngByteQRCode(data).GetGraphic(6);
        using var stream = new InMemoryRandomAccessStream();
        await stream.WriteAsync(bytes.AsBuffer());
        // Rewinds to the start; after the write the position is at the end, where the image would
        // find nothing to read.
        stream.Seek(0);
        var image = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
        await image.SetSourceAsync(stream);
        Qr.Source = image;
    }

    private void OnCopyKey(object sender, RoutedEventArgs e)
    {
        var copy = new DataPackage();
        // Copies the raw secret without the spaces added for display.
        copy.SetText(asked?.Secret ?? "");
        Clipboard.SetContent(copy);
    }

    private void OnCodeKey(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter && CodeSubmit.IsEnabled)
        {
            OnCode(sender, e);
        }
    }

    private void OnRecovery(object sender, RoutedEventArgs e)
    {
        // Clearing the field stops a half-typed code of one kind from being sent as the other.
        useRecovery = !useRecovery;
        Code.Text = "";
        CodeProblem.IsOpen = false;
        Code.Header = useRecovery ? "Recovery Code" : "Code from Google Authenticator";
        RecoveryLink.Content = useRecovery ? "Use a Code from the App" : "Use a Recovery Code";
    }

    private void OnBack(object sender, RoutedEventArgs e)
    {
        // Dropping the challenge and the password means the whole sign-in starts over.
        asked = null;
        Password.Password = "";
        CodePanel.Visibility = Visibility.Collapsed;
        PasswordPanel.Visibility = Visibility.Visible;
    }

    private async void OnCode(object sender, RoutedEventArgs e)
    {
        if (asked is null)
        {
            return;
        }
        // App codes keep only digits, so "123 456" becomes "123456"; recovery codes are only
        // trimmed.
        var answer = useRecovery
            ? Code.Text.Trim()
            : new string(Code.Text.Where(char.IsDigit).ToArray());
        // Minimum lengths are 6 digits or 10 characters; longer input is left for the service to
        // judge.
        if (answer.Length < (useRecovery ? 10 : 6))
        {
            ShowCodeProblem(useRecovery ? "Enter a recovery code." : "Enter the six-digit code.");
            return;
        }

        CodeProblem.IsOpen = false;
        CodeSubmit.IsEnabled = false;
        try
        {
            // Exactly one of the app code and the recovery code is non-null.
            var (_, codes) = await App.Api.SignInWithCodeAsync(
                Email.Text.Trim(),
                asked.ChallengeToken,
                useRecovery ? null : answer,
                useRecovery ? answer : null);
            // An empty list means no codes to show, so the shell opens at once.
            if (codes.Count == 0)
            {
                App.Window.ShowShell();
            }
            else
            {
                // Shown once, before the shell — the service can show them no later.
                RecoveryCodes.Text = string.Join('\n', codes.Chunk(2).Select(pair => string.Join("     ", pair)));
                CodePanel.Visibility = Visibility.Collapsed;
                RecoveryPanel.Visibility = Visibility.Visible;
            }
        }
        catch (ApiException ex)
        {
            // The field is cleared only when the service rejects the code; after a network failure
            // it keeps the code for a retry.
            Code.Text = "";
            ShowCodeProblem(ex.Message);
        }
        catch (HttpRequestException)
        {
            ShowCodeProblem("Landedex could not be reached. Check your connection and try again.");
        }
        catch (TaskCanceledException)
        {
            ShowCodeProblem("Landedex took too long to answer. Try again.");
        }
        finally
        {
            // Re-enabled after every outcome, because this panel has no update gate.
            CodeSubmit.IsEnabled = true;
        }
    }

    private void OnRecoverySaved(object sender, RoutedEventArgs e)
    {
        // The shell opens only after the user leaves the recovery-code panel.
        App.Window.ShowShell();
    }

    /// <summary>
    /// Problems on the code panel use their own bar, separate from the password panel's.
    /// </summary>
    private void ShowCodeProblem(string message)
    {
        CodeProblem.Message = message;
        CodeProblem.IsOpen = true;
    }

    private void Show(string message)
    {
        Problem.Message = message;
        Problem.IsOpen = true;
    }
}
