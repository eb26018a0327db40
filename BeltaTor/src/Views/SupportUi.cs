using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;

namespace BeltaTor.Views;

/// <summary>Shared pieces of the support pages: who may write, attaching files, the status badge and opening an attachment.</summary>
static class SupportUi
{
    /// <summary>
    /// Opening, replying to, resolving and reopening tickets follow CREATE_SUBSCRIPTION, as the
    /// other Services pages' writes do; without a session nothing can be written.
    /// </summary>
    public static bool CanWrite => ServicesLayout.Can("CREATE_SUBSCRIPTION");

    /// <summary>
    /// Picks several files at once. A file the support service would turn away, or one beyond the
    /// room left, is not added and is named in Problems instead.
    /// </summary>
    public static async Task<(IReadOnlyList<SupportUpload> Added, IReadOnlyList<string> Problems)> PickFilesAsync(int room)
    {
        var picker = new FileOpenPicker();
        // A WinUI 3 desktop picker must be tied to the app window's handle before it can open.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.Window));
        foreach (var type in SupportApi.FileTypes) picker.FileTypeFilter.Add(type);
        var added = new List<SupportUpload>();
        var problems = new List<string>();
        foreach (var file in await picker.PickMultipleFilesAsync())
        {
            // The size is read before the bytes, so an oversized file is refused without loading it.
            if (SupportApi.FileProblem(file.Name, new FileInfo(file.Path).Length) is { } problem)
                problems.Add(problem);
            else if (added.Count >= room)
                problems.Add($"{file.Name} was not attached: up to {SupportApi.MaxFiles} files can go with one message.");
            else
                added.Add(new SupportUpload(file.Name, await File.ReadAllBytesAsync(file.Path)));
        }
        return (added, problems);
    }

    /// <summary>Lists the files waiting to be sent, each with its size; an empty list clears the host.</summary>
    public static void ShowPicked(Panel host, IReadOnlyList<SupportUpload> files)
    {
        host.Children.Clear();
        foreach (var file in files)
            host.Children.Add(new TextBlock { Text = file.Name + "  (" + SupportApi.FileSize(file.Bytes.Length) + ")", FontSize = 13 });
    }

    /// <summary>The ticket's status as a pill, drawn like the form cards' badges: green once resolved, blue otherwise.</summary>
    public static FrameworkElement Badge(string status, string statusKey)
    {
        var resolved = statusKey == "resolved";
        return new Border
        {
            Child = new TextBlock
            {
                Text = status, FontSize = 12,
                Foreground = new SolidColorBrush(resolved ? Windows.UI.Color.FromArgb(255, 31, 122, 69) : Windows.UI.Color.FromArgb(255, 29, 78, 216)),
            },
            Background = new SolidColorBrush(resolved ? Windows.UI.Color.FromArgb(255, 220, 245, 228) : Windows.UI.Color.FromArgb(255, 219, 234, 254)),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 3, 10, 3),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
    }

    /// <summary>
    /// A PDF opens in the file preview and a picture in a dialog; any other file, or a picture
    /// that cannot be decoded, is handed to its program from the preview folder.
    /// </summary>
    public static async Task OpenAsync(XamlRoot root, string name, bool isImage, bool isPdf, byte[] bytes)
    {
        if (isPdf)
        {
            await FilePreview.ShowAsync(root, name, true, bytes);
            return;
        }
        if (isImage && await ImageAsync(bytes) is { } picture)
        {
            await new ContentDialog
            {
                XamlRoot = root, Title = name, CloseButtonText = "Close",
                Content = new ScrollViewer
                {
                    Content = new Image { Source = picture, Stretch = Stretch.Uniform },
                    Height = Math.Max(320, root.Size.Height - 320),
                    Width = Math.Max(480, Math.Min(980, root.Size.Width - 240)),
                },
                Resources = { ["ContentDialogMaxWidth"] = 1100.0 },
            }.ShowAsync();
            return;
        }
        // The preview folder is wiped at the next launch (FilePreview.CleanUp).
        var folder = Path.Combine(Path.GetTempPath(), "BeltaTor");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, string.Concat(name.Split(Path.GetInvalidFileNameChars())));
        await File.WriteAllBytesAsync(path, bytes);
        await Windows.System.Launcher.LaunchFileAsync(await Windows.Storage.StorageFile.GetFileFromPathAsync(path));
    }

    /// <summary>The picture, or null when the bytes cannot be decoded.</summary>
    private static async Task<BitmapImage?> ImageAsync(byte[] bytes)
    {
        try
        {
            using var stream = new InMemoryRandomAccessStream();
            await stream.WriteAsync(bytes.AsBuffer());
            stream.Seek(0);
            var image = new BitmapImage();
            await image.SetSourceAsync(stream);
            return image;
        }
        catch (Exception ex) when (ex is COMException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }
}
