/*
 * Builds a player element for video and audio files. It is a two-row grid: the MediaElement, or
 * for audio an icon and file name over a hidden MediaElement, fills the stretching top row, and a
 * control bar sits in the auto-sized bottom row. Playback state lives in local variables captured
 * by the event handlers. MediaOpened learns the duration and starts playback, a half-second
 * DispatcherTimer moves the slider and clock, slider drags and clicks seek, and Unloaded stops the
 * timer and closes the media. Everything is built synchronously and returned as a completed task.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Wpf.Ui.Controls;
using DalmeTia.Core.Enums;
using Button = System.Windows.Controls.Button;
using TextBlock = System.Windows.Controls.TextBlock;

namespace DalmeTia.App.Services.Preview.Handlers;

/// <summary>
/// 媒体文件预览处理器：呈现视频（mp4/avi/mov/mkv/flv…）与音频（mp3/wav/flac/aac/m4a/ogg…）。
/// 视频在画布中直接播放，内嵌控制条提供播放/暂停、进度拖动与时间显示；音频则以大图标
/// 结合控制条呈现，可播放、暂停并拖动进度。控制条固定展示在预览区底部，媒体区占据上方空间。
/// </summary>
public sealed class MediaPreviewHandler : IPreviewHandler
{
    private static readonly string[] VideoExtensions =
    [
        ".mp4", ".avi", ".mov", ".wmv", ".mkv", ".flv", ".webm",
        ".m4v", ".mpg", ".mpeg", ".3gp", ".ts", ".rmvb", ".rm"
    ];

    private static readonly string[] AudioExtensions =
    [
        ".mp3", ".wav", ".flac", ".aac", ".m4a", ".wma", ".ogg", ".opus", ".aiff", ".ape"
    ];

    private static readonly string[] All = [.. VideoExtensions, .. AudioExtensions];

    public System.Collections.Generic.IReadOnlyCollection<string> SupportedExtensions => All;

    public int Priority => 10;

    public bool CanHandle(string path, FileSystemItemKind kind)
    {
        if (kind != FileSystemItemKind.File)
        {
            return false;
        }

        string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
        return All.Contains(ext);
    }

    public Task<FrameworkElement> CreatePreviewAsync(string path, CancellationToken cancellationToken)
    {
        string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
        // Audio is picked by extension alone; every other supported extension is treated as video.
        bool isAudio = AudioExtensions.Contains(ext);

        // 媒体元素：视频居中显示；音频时媒体元素本身隐藏。
        var media = new MediaElement
        {
            LoadedBehavior = MediaState.Manual,
            UnloadedBehavior = MediaState.Manual,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        if (isAudio)
        {
            // The MediaElement still joins row 0 below and plays the sound unseen, with the icon
            // panel drawn over it.
            media.Visibility = Visibility.Hidden;

            // 音频预览：中央展示大号音符图标与文件名，配套控制条负责播放/暂停与进度。
            var audioPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            var icon = new SymbolIcon
            {
                Symbol = SymbolRegular.MusicNote2Play24,
                FontSize = 96,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // A resource reference ties the colour to the theme brush key, so it follows theme
            // changes.
            icon.SetResourceReference(Control.ForegroundProperty, "AccentTextFillColorPrimaryBrush");

            var fileLabel = new TextBlock
            {
                Text = System.IO.Path.GetFileName(path),
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 18, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                MaxWidth = 620
            };
            fileLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");

            audioPanel.Children.Add(icon);
            audioPanel.Children.Add(fileLabel);

            Grid.SetRow(media, 0);
            Grid.SetRow(audioPanel, 0);
            root.Children.Add(media);
            root.Children.Add(audioPanel);
        }
        else
        {
            Grid.SetRow(media, 0);
            root.Children.Add(media);
        }

        // 控制条：固定显示在预览区底部，水平铺满。
        var bar = new Grid { Margin = new Thickness(12, 6, 12, 10) };
        // Columns: play button, elapsed time, the slider taking the remaining width, then total
        // time.
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var playIcon = new SymbolIcon { Symbol = SymbolRegular.Play24, FontSize = 16 };

        var playButton = new Button
        {
            Content = playIcon,
            Padding = new Thickness(12, 4, 12, 4),
            Margin = new Thickness(0, 0, 10, 0),
        };

        var currentText = MakeTimeText("00:00");
        var totalText = MakeTimeText("00:00");

        // Maximum stays 1 until MediaOpened supplies the real length in seconds.
        var slider = new Slider
        {
            Minimum = 0,
            Maximum = 1,
            Value = 0,
            IsMoveToPointEnabled = true,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 10, 0)
        };

        Grid.SetColumn(playButton, 0);
        Grid.SetColumn(currentText, 1);
        Grid.SetColumn(slider, 2);
        Grid.SetColumn(totalText, 3);

        bar.Children.Add(playButton);
        bar.Children.Add(currentText);
        bar.Children.Add(slider);
        bar.Children.Add(totalText);

        Grid.SetRow(bar, 1);
        root.Children.Add(bar);

        // 进度刷新定时器与播放状态
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.5) };
        // Duration stays null when the media reports no time span, which keeps every seek path
        // below inactive.
        TimeSpan? duration = null;
        bool isPlaying = false;
        bool isSeeking = false;
        // isTimerUpdate is true only while the timer writes slider.Value; lastSeekTick throttles
        // seeks during a drag.
        bool isTimerUpdate = false;
        DateTime lastSeekTick = DateTime.MinValue;

        media.Source = new Uri(path);

        media.MediaOpened += delegate
        {
            // Example: a 95-second clip sets Maximum to 95 and shows 01:35.
            if (media.NaturalDuration.HasTimeSpan)
            {
                duration = media.NaturalDuration.TimeSpan;
                slider.Maximum = duration.Value.TotalSeconds;
                totalText.Text = FormatTime(duration.Value);
            }

            // With LoadedBehavior set to Manual nothing plays until code calls Play, so playback
            // starts here once the media is open.
            media.Play();
            isPlaying = true;
            playIcon.Symbol = SymbolRegular.Pause24;
        };

        media.MediaEnded += delegate
        {
            // Rewinds and pauses so the next press of Play starts from the beginning.
            media.Position = TimeSpan.Zero;
            media.Pause();
            isPlaying = false;
            playIcon.Symbol = SymbolRegular.Play24;
            slider.Value = 0;
            currentText.Text = "00:00";
        };

        media.MediaFailed += delegate
        {
            timer.Stop();
            // Stopping the timer ends position polling, and the total shows a placeholder.
            totalText.Text = "--:--";
        };

        playButton.Click += delegate
        {
            if (isPlaying)
            {
                media.Pause();
                playIcon.Symbol = SymbolRegular.Play24;
            }
            else
            {
                media.Play();
                playIcon.Symbol = SymbolRegular.Pause24;
            }

            // The flag flips after the branch, so it records the state just set.
            isPlaying = !isPlaying;
        };

        // Thumb drag events bubble up from the slider's thumb, so they are caught with AddHandler;
        // while isSeeking is true the timer leaves the slider alone.
        slider.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler(delegate { isSeeking = true; }));
        slider.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler(delegate
        {
            isSeeking = false;
            if (duration.HasValue)
            {
                // A final seek to the exact release point, because throttled seeks during the drag
                // may have skipped the last value.
                media.Position = TimeSpan.FromSeconds(slider.Value);
            }
        }));

        slider.ValueChanged += delegate
        {
            // The timer also sets slider.Value; this guard keeps those updates from seeking the
            // media to where it already is. A click on the track or a key press seeks like a drag.
            if (isTimerUpdate || !duration.HasValue)
            {
                return;
            }

            currentText.Text = FormatTime(TimeSpan.FromSeconds(slider.Value));

            DateTime now = DateTime.UtcNow;
            // During a drag, a change within 120 ms of the last seek only updates the clock.
            // Example: changes at 0, 50, 130 and 200 ms seek at 0 and 130 ms.
            if (isSeeking && (now - lastSeekTick).TotalMilliseconds < 120)
            {
                return;
            }

            lastSeekTick = now;
            media.Position = TimeSpan.FromSeconds(slider.Value);
        };

        timer.Tick += delegate
        {
            // No polling while paused or while the user drags.
            if (!isPlaying || isSeeking)
            {
                return;
            }

            // Setting slider.Value raises ValueChanged synchronously, so the flag is set around
            // the assignment.
            isTimerUpdate = true;
            slider.Value = media.Position.TotalSeconds;
            isTimerUpdate = false;
            currentText.Text = FormatTime(media.Position);
        };

        timer.Start();

        root.Unloaded += delegate
        {
            // Stops polling and releases the media when the preview leaves the visual tree.
            timer.Stop();
            media.Close();
        };

        return Task.FromResult<FrameworkElement>(root);
    }

    private static TextBlock MakeTimeText(string initial)
    {
        // MinWidth keeps the bar's layout steady as the digits change.
        var tb = new TextBlock
        {
            Text = initial,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 44
        };
        tb.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        return tb;
    }

    /// <summary>将 TimeSpan 按时长选择 mm:ss 或 h:mm:ss，与主流播放器的时间显示习惯一致。</summary>
    private static string FormatTime(TimeSpan value)
    {
        // Example: 3725 seconds gives 1:02:05 with unpadded hours; 125 seconds gives 02:05.
        if (value.TotalHours >= 1)
        {
            return $"{(int)value.TotalHours}:{value.Minutes:D2}:{value.Seconds:D2}";
        }

        return $"{value.Minutes:D2}:{value.Seconds:D2}";
    }
}
