using System.Windows;
using TelviVo.Services;
using Velopack;

namespace TelviVo;

public partial class App : Application
{
    public App()
    {
        // Velopack's bootstrap runs before any window, as its UpdateManager needs.
        VelopackApp.Build().Run();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        ThemeService.Apply(ConfigService.Load().Theme);
        base.OnStartup(e);
    }
}
