/*
 * Keeps app data in a LiteDB file named app.db in the application's local folder. It holds two
 * collections: cached API responses keyed by name, and string values keyed by StorageServiceKeys.
 * The database is opened lazily on first use. Each operation runs on the thread pool under one
 * shared lock, so reads and writes from different callers never overlap.
 */
using LiteDB;
using LanriNia.Models;
using System;
using System.IO;
using System.Threading.Tasks;

namespace LanriNia.Services
{
    class StorageService
    {
        private const string _dbName = "app.db";
        /// <summary>
        /// The database file is opened only when a method first touches Value, not when the service
        /// is constructed.
        /// </summary>
        private Lazy<LiteDatabase> _db;
        private readonly string _databasePath;
        /// <summary>
        /// A single lock is shared by both collections, so every storage operation runs one at a
        /// time.
        /// </summary>
        private readonly object _locker = new object();

        public StorageService()
        {
            _databasePath = Path.Combine(GetStoragePath(), _dbName);

            CreateLazyDbObject();
        }

        string GetStoragePath()
        {
            // Returns null when no application data store is available.
            return Windows.Storage.ApplicationData.Current?.LocalFolder?.Path;
        }

        void CreateLazyDbObject()
        {
            _db = new Lazy<LiteDatabase>(() => new LiteDatabase(this._databasePath));
        }

        /// <summary>
        /// Deleting by name before inserting keeps at most one entry per name, and the lock makes
        /// the pair of steps atomic with respect to other calls on this service.
        /// </summary>
        public async Task CacheResponse(CachedResponse cachedRequest)
        {
            await Task.Run(() =>
            {
                lock (_locker)
                {
                    var cachedRequestsCollectionRef = _db.Value.GetCollection<CachedResponse>();
                    cachedRequestsCollectionRef.DeleteMany(x => x.Name == cachedRequest.Name);
                    cachedRequestsCollectionRef.Insert(cachedRequest);
                }
            });
        }

        public async Task<CachedResponse> GetResponseFromCache(string requestName)
        {
            return await Task.Run(() =>
            {
                lock (_locker)
                {
                    var cachedRequestsCollectionRef = _db.Value.GetCollection<CachedResponse>();
                    return cachedRequestsCollectionRef.FindOne(x => x.Name == requestName);
                }
            });
        }

        public async Task ClearResponsesCache()
        {
            await Task.Run(() =>
            {
                lock (_locker)
                {
                    var cachedRequestsCollectionRef = _db.Value.GetCollection<CachedResponse>();
                    cachedRequestsCollectionRef.DeleteMany(x => true);
                }
            });
        }

        /// <summary>
        /// The enum is stored as its int value, so renumbering StorageServiceKeys would orphan
        /// values that were already saved. Delete-then-insert keeps one value per key.
        /// </summary>
        public async Task SaveObject(string value, StorageServiceKeys key)
        {
            await Task.Run(() =>
            {
                lock (_locker)
                {
                    var intKey = (int)key;

                    var collection = _db.Value.GetCollection<KeyValueModel>();

                    collection.DeleteMany(x => x.Key == intKey);

                    collection.Insert(new KeyValueModel()
                    {
                        Key = intKey,
                        Value = value
                    });
                }
            });
        }

        /// <summary>
        /// Returns null when nothing has been saved under the key.
        /// </summary>
        public async Task<string?> GetObject(StorageServiceKeys key)
        {
            return await Task.Run(() =>
            {
                lock (_locker)
                {
                    var intKey = (int)key;

                    var keyValue = _db.Value.GetCollection<KeyValueModel>().FindOne(x => x.Key == intKey);

                    return keyValue?.Value;
                }
            });
        }
    }
}
