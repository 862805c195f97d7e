using AutoMapper;

namespace Soldevel.BackEnd.Infrastructures.DTO
{
    /// <summary>
    /// The MapTo half of MappingExtensions: every part's profile extensions call it, so it stands
    /// apart from the per-domain wrappers that need every part's types.
    /// </summary>
    public static partial class MappingExtensions
    {
        public static MapperConfiguration MapperConfiguration;

        /// <summary>
        /// AutoMapper private to call from an instance
        /// </summary>
        /// <typeparam name="TSource">Source model</typeparam>
        /// <typeparam name="TDestination">Destination model</typeparam>
        /// <param name="source">Source instance</param>
        /// <returns></returns>
        public static TDestination MapTo<TSource, TDestination>(this TSource source)
        {
            // Every MapTo call goes through the single shared AutoMapperConfig.Mapper. A type pair
            // with no map configured there throws at run time, not at compile time.
            return AutoMapperConfig.Mapper.Map<TSource, TDestination>(source);
        }

        /// <summary>
        /// AutoMapper private to call from an instance
        /// </summary>
        /// <typeparam name="TSource">Source model</typeparam>
        /// <typeparam name="TDestination">Destination model</typeparam>
        /// <param name="source">Source instance</param>
        /// <param name="destination">Destination instance</param>
        /// <returns></returns>
        public static TDestination MapTo<TSource, TDestination>(this TSource source, TDestination destination)
        {
            // Maps onto an existing destination instance and returns it. Used for in-place
            // updates, so members the profile maps overwrite the values already on destination.
            return AutoMapperConfig.Mapper.Map<TSource, TDestination>(source, destination);
        }
    }
}
