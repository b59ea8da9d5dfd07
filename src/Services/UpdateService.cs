using Velopack;

namespace TelviVo.Services;

public static class UpdateService
{
    /// <summary>
    /// Releases are published on the same office server as the photos.
    /// </summary>
    private const string ReleasesFolder = @"\\nas01.example\Fotos\_CA_Fotos_Actualizaciones";

    public static UpdateManager CreateManager() => new(ReleasesFolder);
}
