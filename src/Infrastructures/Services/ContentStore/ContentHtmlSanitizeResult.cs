namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore;

/// <summary>
/// Kết quả rà HTML. RemovedCount = 0 là sạch.
/// </summary>
public class ContentHtmlSanitizeResult
{
    public string Html
    {
        get;
        set;
    } = string.Empty;

    public List<string> Removed
    {
        get;
        set;
    } = new List<string>();

    public int RemovedCount
    {
        get;
        set;
    }

    /// <summary>
    /// Reads only RemovedCount, not the length of the Removed list.
    /// </summary>
    public bool Clean
    {
        get { return RemovedCount == 0; }
    }
}
