using System;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads
{
    /// <summary>
    /// Wrapper around Framework's EnumHelper.GetDescription.
    /// Returns the enum name when the description lookup fails.
    /// </summary>
    internal static class AdsEnumDescriptionExtensions
    {
        /// <summary>
        /// The bare catch swallows any exception from the lookup, so callers always get a string
        /// for a non-null value.
        /// </summary>
        internal static string GetDescriptionSafe(this Enum value)
        {
            try { return Lada.Framework.Infrastructures.Helpers.EnumHelper.GetDescription(value); }
            catch { return value.ToString(); }
        }
    }
}
