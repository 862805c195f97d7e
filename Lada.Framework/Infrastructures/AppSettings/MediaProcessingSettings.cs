namespace Lada.Framework.Infrastructures.AppSettings;

/// <summary>
/// Section "MediaProcessingSettings": where uploaded media is stored on the local disk and the
/// address it is served from. AppConfig keys "Media.RootPath" / "Media.Domain" override these.
/// </summary>
public class MediaProcessingSettings
{
    /// <summary>Folder that holds every stored file; relative paths are taken from the working directory.</summary>
    public string RootPath { get; set; } = "wwwroot/media";
    /// <summary>Base URL the root folder is served at; a stored file's URL is Domain + "/" + its system path.</summary>
    public string Domain { get; set; } = string.Empty;
    public long MaxFileSizeBytes { get; set; } = 20 * 1024 * 1024;
}
