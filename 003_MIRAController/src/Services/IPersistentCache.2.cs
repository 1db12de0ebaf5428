using System.Threading.Tasks;

namespace MIRAController.Services
{
    public interface IPersistentCache
    {
        /// <summary>
        /// The class constraint lets a missing entry come back as null.
        /// </summary>
        Task<T> GetAsync<T>(string key) where T: class;
        Task SetAsync(string key, object data);
    }
}
