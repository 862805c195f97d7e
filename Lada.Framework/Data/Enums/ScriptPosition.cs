namespace Lada.Framework.Data.Enums;

/// <summary>Where in the page a configured script goes.</summary>
public enum ScriptPosition
{
    Head = 1,
    BodyStart = 2,
    BodyEnd = 3
}
