// Stand-in for EPPlus 8's licence object: EPPlus 4.5.3.3 (LGPL) asks for no licence, so this only
// keeps what the code declares about its use.
namespace OfficeOpenXml;

/// <summary>How the workbook code declared its use of EPPlus.</summary>
public sealed class EPPlusLicense
{
    /// <summary>"NonCommercialOrganization" or "NonCommercialPersonal" once declared.</summary>
    public string? LicenseType { get; private set; }

    /// <summary>The organization or person named in the declaration.</summary>
    public string? LicenseHolder { get; private set; }

    public void SetNonCommercialOrganization(string organizationName)
    {
        LicenseType = "NonCommercialOrganization";
        LicenseHolder = organizationName;
    }

    public void SetNonCommercialPersonal(string personName)
    {
        LicenseType = "NonCommercialPersonal";
        LicenseHolder = personName;
    }
}
