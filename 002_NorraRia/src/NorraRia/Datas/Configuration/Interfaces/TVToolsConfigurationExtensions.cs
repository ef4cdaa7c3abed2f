/*
 * Extension methods over ITVToolsConfiguration: the cache size limit lives in one static field
 * shared by every configuration instance, whatever the receiver, and MediaPath simply returns
 * MediasDir.
 */
namespace NorraRia.Datas.Configuration.Interfaces
{
    public static class TVToolsConfigurationExtensions
    {
        private static long? _cacheSizeLimit;

        public static long? CacheSizeLimit(this ITVToolsConfiguration configuration)
        {
            return _cacheSizeLimit;
        }

        public static void SetCacheSizeLimit(this ITVToolsConfiguration configuration, long? limit)
        {
            _cacheSizeLimit = limit;
        }

        public static string MediaPath(this ITVToolsConfiguration configuration)
        {
            return configuration.MediasDir;
        }
    }
}
