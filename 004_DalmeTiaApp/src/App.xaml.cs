/*
 * Starts the program. Main hands the PDF preview host mode straight to its runner; otherwise it
 * runs the WPF application. OnStartup then registers the legacy code pages and sets up Serilog
 * behind a shared level switch. It builds the service container and publishes it through Services,
 * then uses stored settings to set the log level and possibly relaunch elevated. Next it applies
 * the theme and list-row resources and configures the copy engine and its cache folder; showing
 * the main window is the last step. OnExit disposes the container before it flushes the log.
 */
using System.Text;
using System.Windows;
using DalmeTia.App.DependencyInjection;
using DalmeTia.App.Services;
using DalmeTia.App.Services.Background;
using DalmeTia.App.Services.Preview.PdfHost;
using DalmeTia.App.Services.Shell;
using DalmeTia.App.Services.Storage;
using DalmeTia.App.Services.SystemRegistration;
using DalmeTia.App.Views;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Wpf.Ui.Appearance;

namespace DalmeTia.App;

/// <summary>
/// 程序入口：PDF 预览宿主模式直接转交；否则配置日志与容器，按需提权重启，应用已保存的偏好，
/// 然后显示主窗口。
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Kept as the concrete type so OnExit can dispose it; Services exposes the same instance as an
    /// interface.
    /// </summary>
    private ServiceProvider? _provider;

    /// <summary>全局服务容器；在主窗口解析之前设置。</summary>
    public static IServiceProvider Services { get; private set; } = null!;

    /// <summary>运行时日志级别（设置页的"详细日志"切换它）。</summary>
    public static LoggingLevelSwitch LevelSwitch { get; } = new();

    /// <summary>
    /// WPF needs an STA thread. Main returns the exit code of whichever path runs, the host runner
    /// or the application.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // The PDF host is this same exe started by PdfHostClient; it must not open any window.
        if (PdfPreviewHostRunner.IsHostMode(args))
        {
            return PdfPreviewHostRunner.Run(args);
        }

        // InitializeComponent loads what App.xaml declares before Run starts the dispatcher loop
        // and raises Startup.
        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // GBK text previews and code page 936 archive names need the legacy code pages.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        // The minimum level is bound to LevelSwitch, so setting LevelSwitch.MinimumLevel later
        // takes effect without rebuilding the logger. Files roll daily, and at most 14 are kept.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.ControlledBy(LevelSwitch)
            .WriteTo.File(Path.Combine(AppPaths.LogDirectory, "dalmetia-.log"), rollingInterval: RollingInterval.Day, retainedFileCountLimit: 14)
            .CreateLogger();

        // Log.Logger is assigned first, so the Serilog provider added here writes to the file
        // sink.
        _provider = new ServiceCollection()
            .AddApp()
            .AddLogging(builder => builder.AddSerilog())
            .AddInfrastructure()
            .BuildServiceProvider();
        // This has to be set before MainWindow is resolved, because converters such as
        // FileTimeConverter read App.Services while they convert.
        Services = _provider;

        var storage = Services.GetRequiredService<IStorageManager>();
        // With detailed logging on, every event down to Verbose is written; otherwise only
        // Information and above.
        LevelSwitch.MinimumLevel = storage.DetailedLogging ? LogEventLevel.Verbose : LogEventLevel.Information;
        Log.Information("[启动] 执简启动，参数 {Args}", e.Args);

        // Startup only ends here when the process is not elevated and the relaunch reports
        // success. When the process is already elevated, or the relaunch fails, startup goes on in
        // this process.
        if (storage.RunAsAdministrator)
        {
            var elevation = new ElevationService();
            if (!elevation.IsRunningElevated() && elevation.RelaunchElevated())
            {
                Log.Information("[启动] 已以管理员身份重新启动");
                Shutdown();
                return;
            }
        }

        // The theme follows the system's light or dark setting at startup.
        ApplicationThemeManager.Apply(
            ApplicationThemeManager.GetSystemTheme() == SystemTheme.Dark ? ApplicationTheme.Dark : ApplicationTheme.Light);
        Resources["ItemFontSize"] = storage.ItemFontSize;
        // The same spacing is applied above and below each row, so a row grows by twice
        // ItemRowSpacing.
        Resources["ItemRowPadding"] = new Thickness(0, storage.ItemRowSpacing, 0, storage.ItemRowSpacing);
        Services.GetRequiredService<IParticleBackgroundService>().SetAnimationEnabled(storage.EnableAnimations);
        CopyEngineService.Preference = storage.PreferredCopyEngine;
        CopyEngineService.ConfigureCacheDirectory(storage.CacheDirectory);
        // Reapplies the folder whenever storage reports a cache change, so the copy engine keeps
        // using the current folder.
        storage.CacheChanged += () => CopyEngineService.ConfigureCacheDirectory(storage.CacheDirectory);
        CopyEngineService.CleanupLegacyTempLists();

        var window = Services.GetRequiredService<MainWindow>();
        MainWindow = window;
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Log.Information("[退出] 退出码 {Code}", e.ApplicationExitCode);
        _provider?.Dispose();
        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
