using AutoMapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Settings;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks;
using Soldevel.BackEnd.Infrastructures.DTO.Items.FuelCards;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Rewards;
using Entity = Lada.Framework.Data.Domains.Training;

namespace Soldevel.BackEnd.Infrastructures.DTO
{
    /// <summary>
    /// Model Extensions for maping models
    /// </summary>
    public static partial class MappingExtensions
    {

    }
}
