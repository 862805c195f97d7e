/*
 * Result type pairing an ad creative suggestion with an optional creative identifier, extending
 * BaseResult.
 */
using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;
using System;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads
{
    public class AdsCreativeSuggestionResult : BaseResult
    {
        public AdsCreativeSuggestionItem Suggestion { get; set; }
        /// <summary>
        /// Nullable, so a result may hold no creative id.
        /// </summary>
        public Guid? CreativeId { get; set; }
    }
}
