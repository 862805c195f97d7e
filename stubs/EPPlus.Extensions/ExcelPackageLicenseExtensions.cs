// Stand-in for EPPlus 8's static ExcelPackage.License, added to EPPlus 4.5.3.3's ExcelPackage.
namespace OfficeOpenXml;

public static class ExcelPackageLicenseExtensions
{
    private static readonly EPPlusLicense SharedLicense = new();

    extension(ExcelPackage)
    {
        /// <summary>The process-wide licence declaration, as ExcelPackage.License in EPPlus 8.</summary>
        public static EPPlusLicense License => SharedLicense;
    }
}
