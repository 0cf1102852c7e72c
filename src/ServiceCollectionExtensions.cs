using Microsoft.Extensions.DependencyInjection;
using System.Data;
using System.Linq;

namespace GALREVAN.News.Business
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Removes every registration for service type T, so a different implementation can be
        /// registered without duplicates.
        /// </summary>
        public static IServiceCollection RemoveAllServiceByType<T>(this IServiceCollection services)
        {
            if (services.IsReadOnly)
            {
                throw new ReadOnlyException("services is read only");
            }

            var descriptors = services
                .Where(descriptor => descriptor.ServiceType == typeof(T)).ToList();

            if (descriptors.Any())
            {
                // Iterates a copy because removing from the collection while enumerating it would
                // throw.
                foreach (var descriptor in descriptors.ToArray())
                {
                    services.Remove(descriptor);
                }
            }

            return services;
        }
    }
}
