using Microsoft.Extensions.DependencyInjection;

namespace NorraRia.Data.Infrastructure
{
    /// <summary>
    /// Gives the application's services to code that is not built by dependency injection.
    /// The host sets Provider once it is built; until then Get returns null.
    /// </summary>
    public static class ServiceLocator
    {
        public static IServiceProvider? Provider { get; set; }

        public static T? Get<T>() where T : class
        {
            return Provider?.GetService<T>();
        }
    }
}
