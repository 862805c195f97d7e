namespace Lada.Framework.Infrastructures.Services;

/// <summary>Kind of an uploaded file, as told from its content.</summary>
public enum MediaType
{
    Image = 1,
    Video = 2
}
