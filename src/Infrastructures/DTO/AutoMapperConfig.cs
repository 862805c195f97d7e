using AutoMapper;

namespace Soldevel.BackEnd.Infrastructures.DTO
{
    /// <summary>
    /// The one mapper MapTo uses, built from every AutoMapper profile of this assembly.
    /// </summary>
    public static class AutoMapperConfig
    {
        private static readonly object _sync = new();
        private static IMapper _mapper;

        /// <summary>
        /// Built on first use when Init has not run yet (jobs and tests that map before the app
        /// pipeline is configured).
        /// </summary>
        public static IMapper Mapper => _mapper ?? Init();

        public static IMapper Init()
        {
            lock (_sync)
            {
                if (_mapper != null)
                    return _mapper;

                var configuration = new MapperConfiguration(
                    cfg => cfg.AddMaps(typeof(AutoMapperConfig).Assembly));
                MappingExtensions.MapperConfiguration = configuration;
                _mapper = configuration.CreateMapper();
                return _mapper;
            }
        }
    }
}
