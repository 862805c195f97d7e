/*
 * Holds the configuration key strings for the maintenance AI slip-reading feature, and an enum
 * classifying slip files by kind.
 */
using System.Text.Json;
using Lada.Framework.Data.Domains.Trucks;
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Trucks;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks
{
    public static class MaintenanceAiConfigKeys
    {
        /// <summary>
        /// These are const strings, so their values are compiled into every referencing assembly,
        /// and changing one means rebuilding those callers.
        /// </summary>
        public const string Enabled = "TruckMaintenance.Ai.Enabled";
        public const string ProviderId = "TruckMaintenance.Ai.ProviderId";
        public const string Model = "TruckMaintenance.Ai.Model";
        public const string MaxReadsPerDay = "TruckMaintenance.Ai.MaxReadsPerDay";
        public const string MaxReadsPerUserPerDay = "TruckMaintenance.Ai.MaxReadsPerUserPerDay";
        public const string MaxImageEdge = "TruckMaintenance.Ai.MaxImageEdge";
    }

    public enum SlipFileKind
    {
        /// <summary>
        /// Unknown is the first member and so the enum's default value, zero; Heic is a separate
        /// kind from Image.
        /// </summary>
        Unknown,
        Pdf,
        Image,
        Heic
    }
}
