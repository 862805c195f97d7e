namespace Lada.Framework.Data.Enums;

/// <summary>Kind of file attached to internal news.</summary>
public enum InternalNewsFileKind
{
    Document = 1,
    Video = 2,
    Image = 3
}
