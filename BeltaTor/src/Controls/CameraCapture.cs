/*
 * Shows a modal dialog that previews the first colour camera stream found and returns the accepted
 * photo as JPEG bytes at most 640 pixels wide. It returns null when no camera is found, when
 * access fails, or when the user cancels. CaptureAsync picks a frame source group and initializes
 * MediaCapture for it, then places a live preview and a still image in a ContentDialog. The Take
 * button's handler switches between capturing and retaking, keeping the result in a local that the
 * method returns after the dialog closes. Downscale re-encodes each capture before it is shown.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Storage.Streams;
using Border = Microsoft.UI.Xaml.Controls.Border;
using Image = Microsoft.UI.Xaml.Controls.Image;

namespace BeltaTor.Controls;

/// <summary>
/// Takes a customer photo with the device's own camera.
/// </summary>
public static class CameraCapture
{
    public static async Task<byte[]?> CaptureAsync(XamlRoot root)
    {
        var groups = await MediaFrameSourceGroup.FindAllAsync();

        // Colour (not infrared), on a preview or record stream
        var pick = groups.Select(g =>
        {
            // Each group is paired with its first colour source on a preview or record stream, and
            // the outer FirstOrDefault keeps the first group where one was found.
            return (g, t: g.SourceInfos.FirstOrDefault(i =>
                i.SourceKind == MediaFrameSourceKind.Color
                && i.MediaStreamType is MediaStreamType.VideoPreview or MediaStreamType.VideoRecord));
        }).FirstOrDefault(x => x.t is not null);

        var group = pick.g; var source = pick.t;
        // pick is a value tuple, so when no group matched, both fields are null rather than an
        // exception being thrown.
        if (group is null || source is null)
        {
            await Dialogs.DoneAsync(root, "No Camera Found", "Connect a camera to this PC, then try again.");
            return null;
        }

        // The using disposes the capture when the method returns, including on the early returns
        // from a failed initialization.
        using var capture = new MediaCapture();
        try
        {
            // UnauthorizedAccessException is reported as blocked camera access and COMException as
            // a camera in use elsewhere; either way the user gets a dialog and the method returns
            // null.
            await capture.InitializeAsync(new MediaCaptureInitializationSettings
            {
                SourceGroup = group,
                SharingMode = MediaCaptureSharingMode.ExclusiveControl,
                StreamingCaptureMode = StreamingCaptureMode.Video,
                MemoryPreference = MediaCaptureMemoryPreference.Cpu,
            });
        }
        catch (UnauthorizedAccessException)
        {
            await Dialogs.DoneAsync(root, "Camera Not Allowed", "Turn on camera access for desktop apps in Windows Settings, Privacy & Security, Camera.");
            return null;
        }
        catch (COMException)
        {
            await Dialogs.DoneAsync(root, "Camera Not Available", "Another app may be using the camera. Close it, then try again.");
            return null;
        }

        // The preview plays frames taken directly from the chosen source, looked up by its Id in
        // the capture's frame sources.
        var player = new MediaPlayerElement
        {
            AutoPlay = true,
            Stretch = Stretch.UniformToFill,
            Source = MediaSource.CreateFromMediaFrameSource(capture.FrameSources[source.Id])
        };
        // The still and the player share one Grid cell, and the handler shows only one of them at
        // a time.
        var still = new Image
        {
            Stretch = Stretch.UniformToFill,
            Visibility = Visibility.Collapsed,
        };
        var frame = new Border
        {
            Width = 520,
            Height = 390,
            CornerRadius = new CornerRadius(12),
            Background = new SolidColorBrush(Colors.Black),
            Child = new Grid { Children = { player, still } }
        };
        var take = new Button
        {
            Content = "Take Photo",
            HorizontalAlignment = HorizontalAlignment.Center,
            MinWidth = 160,
            Style = (Style)Application.Current.Resources["AccentButtonStyle"],
        };
        AutomationProperties.SetAutomationId(take, "CameraTake");
        var note = new TextBlock
        {
            Text = "Centre the customer's face in the frame.",
            Foreground = (Brush)Application.Current.Resources["MutedTextBrush"],
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        // Use Photo starts disabled and is enabled only once a capture succeeds.
        var dialog = new ContentDialog

        {
            XamlRoot = root,
            Title = "Capture Image",
            PrimaryButtonText = "Use Photo",
            CloseButtonText = "Cancel",
            IsPrimaryButtonEnabled = false,
            DefaultButton = ContentDialogButton.Primary,
            PrimaryButtonStyle = (Style)Application.Current.Resources["AccentButtonStyle"],
            Content = new StackPanel
            {
                Spacing = 14,
                Children = { frame, note, take }
            }
        };

        // The click handler captures photo and the method reads it after the dialog closes. It
        // also works as the mode flag: when it is non-null, the button acts as Retake.
        byte[]? photo = null;
        take.Click += async (_, _) =>
        {
            // Retake discards the photo and restores the live preview, the button's text and
            // accent style, and the disabled Use Photo.
            if (photo is not null)
            {
                photo = null;
                still.Visibility = Visibility.Collapsed;
                player.Visibility = Visibility.Visible;
                take.Content = "Take Photo";
                take.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
                note.Text = "Centre the customer's face in the frame.";
                dialog.IsPrimaryButtonEnabled = false;
                return;
            }

            // Disabling the button while capturing stops a second click from starting an
            // overlapping capture.
            take.IsEnabled = false;
            try
            {
                using var raw = new InMemoryRandomAccessStream();
                await capture.CapturePhotoToStreamAsync(ImageEncodingProperties.CreateJpeg(), raw);

                // For example, a 1920x1080 capture becomes 640x360.
                photo = await Downscale(raw, 640);

                var bitmap = new BitmapImage();
                // The downscaled bytes go into a fresh stream that is rewound before
                // SetSourceAsync reads it.
                using (var show = new InMemoryRandomAccessStream())
                {
                    await show.WriteAsync(photo.AsBuffer());
                    show.Seek(0);
                    await bitmap.SetSourceAsync(show);
                }

                still.Source = bitmap;
                still.Visibility = Visibility.Visible;
                player.Visibility = Visibility.Collapsed;

                take.Content = "Retake";
                // Clearing the local style drops the accent look, so Retake reads as a secondary
                // action.
                take.ClearValue(FrameworkElement.StyleProperty);
                note.Text = "Use this photo, or retake it.";
                dialog.IsPrimaryButtonEnabled = true;
            }
            catch (COMException) { note.Text = "The photo could not be taken. Try again."; }
            catch (InvalidOperationException) { note.Text = "The photo could not be taken. Try again."; }
            finally { take.IsEnabled = true; }
        };

        // This waits until the dialog is closed by either button.
        var due = await dialog.ShowAsync();

        // The device must be released before this page's next capture can have it
        player.Source = null;
        // Cancel returns null even if a photo was taken.
        return due == ContentDialogResult.Primary ? photo : null;
    }

    /// <summary>
    /// Re-encodes the JPEG at a reduced width and returns the bytes.
    /// </summary>
    private static async Task<byte[]> Downscale(IRandomAccessStream jpeg, uint maxWidth)
    {
        // The capture stream was just written, so it is rewound before decoding.
        jpeg.Seek(0);
        var original = await BitmapDecoder.CreateAsync(jpeg);
        using var outStream = new InMemoryRandomAccessStream();
        // A transcoding encoder keeps the decoded image's format, here JPEG.
        var encoder = await BitmapEncoder.CreateForTranscodingAsync(outStream, original);
        // Images already no wider than maxWidth are re-encoded without scaling.
        if (original.PixelWidth > maxWidth)
        {
            encoder.BitmapTransform.ScaledWidth = maxWidth;
            // The height keeps the aspect ratio: 2592x1944 with maxWidth 640 gives 1944*640/2592 =
            // 480.
            encoder.BitmapTransform.ScaledHeight = (uint)Math.Round(original.PixelHeight * (double)maxWidth / original.PixelWidth);
            encoder.BitmapTransform.InterpolationMode = BitmapInterpolationMode.Fant;
        }
        await encoder.FlushAsync();

        // Size is read after FlushAsync, so the array matches the encoded length.
        var data = new byte[outStream.Size];
        outStream.Seek(0);
        await outStream.ReadAsync(data.AsBuffer(), (uint)data.Length, InputStreamOptions.None);
        return data;
    }
}
