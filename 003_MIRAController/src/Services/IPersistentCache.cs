/*
 * Stores objects as JSON files and reads them back. A cache layer on top turns each key into a
 * file name under the temporary folder. Each ObjectFileStorage runs its loads and saves one at a
 * time through a single semaphore, in both the sync and async methods. A load returns null for a
 * missing file and for most parse failures, but malformed JSON raises an exception naming the file
 * and the target type.
 */
using GalaSoft.MvvmLight.Ioc;
using Newtonsoft.Json;
using System;
using System.Threading;
using System.Threading.Tasks;
using MIRAController.ViewModels.Utils;

namespace MIRAController.Services
{
    public interface IPersistentCache
    {
        Task<T> GetAsync<T>(string key) where T: class;
        Task SetAsync(string key, object data);
    }


    /// <summary>
    /// 
    /// High level <see cref="System.IO.File"/> interface to simplify and centralise the logic of reading and writing to persistent storage.
    /// Ensures minimal file locks occur by using streaming and inbuilt throttling of accesses.
    /// 
    /// Keeping the focus in this implementation of the cache as simple as possible i.e. does not support expiration times etc.
    /// Important to note that it is low level storage mechanism and it has not been designed as a way to store data relation.
    /// </summary>
    public class ObjectFileStorage
    {
        /// <summary>
        /// One permit is shared by all four public methods, so a Save and a LoadAsync on the same
        /// instance never overlap. Separate instances do not block each other.
        /// </summary>
        protected readonly SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1, 1);
		
        public async Task<T> LoadAsync<T>(string filePath) where T : class
        {
            // Absence returns null without waiting for the lock.
            if (!System.IO.File.Exists(filePath))
            {
                return null;
            }

            await _semaphoreSlim.WaitAsync();
			

            try
            {
                using (var reader = System.IO.File.OpenText(filePath))
                {
                    // Only the first line is read, which holds a whole object because
                    // JsonConvert.SerializeObject with default settings writes no line breaks. An
                    // empty file gives a null line, which Deserialize turns into null.
                    string fileContent = await reader.ReadLineAsync();
                    return Deserialize<T>(fileContent, filePath);
                }
            }
            finally
            {
                _semaphoreSlim.Release();
            }
        }

        public T Load<T>(string filePath) where T : class
        {
            if (!System.IO.File.Exists(filePath))
            {
                return null;
            }

            _semaphoreSlim.Wait();
			
            try
            {
				// Reads the whole file, unlike LoadAsync, which reads only the first line.
				var fileContent = System.IO.File.ReadAllText(filePath);
                return Deserialize<T>(fileContent, filePath);
            }
            finally
            {
                _semaphoreSlim.Release();
            }
        }

        public async Task SaveAsync(string filePath, object data)
        {
            await _semaphoreSlim.WaitAsync();
			
            try
            {
                string serialized = JsonConvert.SerializeObject(data);
                await FileUtils.TryCreateOrOverwriteFileAsync(filePath, serialized);
            }
            finally
            {
                _semaphoreSlim.Release();
            }
        }

        public void Save(string filePath, object data)
        {
            _semaphoreSlim.Wait();
			
            try
            {
                string serialized = JsonConvert.SerializeObject(data);
                FileUtils.TryCreateOrOverwriteFile(filePath, serialized);
            }
            finally
            {
                _semaphoreSlim.Release();
            }
        }

        /// <summary>
        /// A JsonReaderException (malformed JSON) is rethrown, wrapped with the file path and
        /// target type. Any other failure, such as null content or a JSON shape that does not fit
        /// T, returns default, which is null for class types.
        /// </summary>
        private T Deserialize<T>(string content, string filePath)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(content);
            }
            catch (JsonReaderException e)
            {
                throw new Exception(string.Format("Unable to parse object stored in file {0} into type {1}", filePath, typeof(T)), e);
            }
            catch
            {
                return default(T);
            }
        }
    }



    public class PersistentCache : IPersistentCache
    {
	    /// <summary>
	    /// Each cache owns its own storage and therefore its own semaphore.
	    /// </summary>
	    private readonly ObjectFileStorage _storage;
	    private readonly string _cachePrefix = "";

	    /// <summary>
	    /// Marks the constructor the IoC container uses, which leaves the prefix empty.
	    /// </summary>
	    [PreferredConstructor]
	    public PersistentCache()
	    {
		    _storage = new ObjectFileStorage();
	    }
	    public PersistentCache(string cachePrefix)
	    {
		    _cachePrefix = cachePrefix;
		    _storage = new ObjectFileStorage();
	    }
        public async Task<T> GetAsync<T>(string key) where T : class
        {
            string cacheFilePath = ResolveCacheFilePath(key);
            return await _storage.LoadAsync<T>(cacheFilePath);
        }

        public async Task SetAsync(string key, object data)
        {
            string cacheFilePath = ResolveCacheFilePath(key);
        
            await _storage.SaveAsync(cacheFilePath, data);
        }

        private string ResolveCacheFilePath(string cacheKey)
        {
			string tempFilepath = System.IO.Path.GetTempPath();
            // Example: with an empty prefix and key "settings", this gives the temp path, a slash,
            // then miracontroller.cache.settings.json. A prefix keeps separate caches in distinct
            // files.
            var path = tempFilepath + "/" + _cachePrefix + "miracontroller.cache." + cacheKey + ".json";
			
            return path;
        }
        
    }
}
