// Stand-in for EPPlus 5+'s ExcelPackage.SaveAsync, handed on to EPPlus 4.5.3.3's Save.
namespace OfficeOpenXml;

public static class ExcelPackageAsyncExtensions
{
    /// <summary>Saves the package to its file or stream, as ExcelPackage.SaveAsync in EPPlus 5+.</summary>
    public static Task SaveAsync(this ExcelPackage package, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        package.Save();
        return Task.CompletedTask;
    }
}
