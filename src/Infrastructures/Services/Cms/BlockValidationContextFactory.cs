/*
 * Builds the validation context for a block host by pairing the host profile with a media domain.
 * The domain comes first from the app config key "Media.Domain", and from the bound media
 * processing settings only when that lookup returns null.
 */
using System.Threading.Tasks;
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Infrastructures.AppSettings;
using Lada.Framework.Infrastructures.Services;
using Microsoft.Extensions.Options;

namespace Soldevel.BackEnd.Infrastructures.Services.Cms
{
	public class BlockValidationContextFactory : IBlockValidationContextFactory
	{
		private readonly IAppConfigService _appConfigService;
		private readonly MediaProcessingSettings _mediaSettings;

		public BlockValidationContextFactory(
			IAppConfigService appConfigService,
			IOptions<MediaProcessingSettings> mediaSettings)
		{
			_appConfigService = appConfigService;
			// The options value is read once and kept, so later reads in this instance use that
			// same settings object.
			_mediaSettings = mediaSettings.Value;
		}

		public async Task<BlockValidationContext> CreateAsync(BlockHostProfile host)
		{
			// AppConfig "Media.Domain" thắng appsettings.
			var mediaDomain = await _appConfigService.GetConfigValueAsync("Media.Domain");
			mediaDomain ??= _mediaSettings.Domain;

			return new BlockValidationContext(host, mediaDomain);
		}
	}
}
