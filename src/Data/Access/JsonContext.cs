/*
 * Stores every T as one JSON array in a single file per type and implements the IDataContext<T>
 * operations by reading the whole array, filtering or changing it in memory, and writing the whole
 * array back. Each constructor fixes the file path and makes sure the file exists before any other
 * call. Every read and write takes a mutex from MutexManager keyed by the file name and releases
 * it in a finally block, so a read-modify-write such as Append or Update happens under one hold of
 * the lock. Queries build on GetAllAsync and match properties of T found by reflection, while the
 * async write methods run their synchronous counterparts on the thread pool.
 */
using System.Reflection;
using System.Text.Json;
using iDeal.Api.Common.Exceptions;
using iDeal.Api.Common.Utils;
using Microsoft.Extensions.Configuration;
using Serilog;

namespace iDeal.Api.Data.Access
{
    public class JsonContext<T> : IDataContext<T> where T : class
    {
        private readonly string _fileName;
        private readonly ILogger _logger;
        /// <summary>
        /// Used for every serialization so the file is written indented; WriteIndented has no
        /// effect when reading.
        /// </summary>
        private readonly JsonSerializerOptions _serializerOptions = new() { WriteIndented = true };

        /// <summary>
        /// Both RepositoryPath and XmlDataBasePath must be set and non-empty, otherwise
        /// NullValueException is thrown before any path is built.
        /// </summary>
        public JsonContext(ILogger logger, IConfiguration configuration)
        {
            _logger = logger.ForContext<JsonContext<T>>();
            string? repositoryPath = configuration["RepositoryPath"];
            string? xmlDataBasePath = configuration["XmlDataBasePath"];

            if (string.IsNullOrEmpty(repositoryPath) || string.IsNullOrEmpty(xmlDataBasePath))
                throw new NullValueException("EXCP_REPOSITORY_PATH_NOT_FOUND");

            string path = Path.Combine(repositoryPath, xmlDataBasePath);
            // This is plain concatenation, not Path.Combine, so XmlDataBasePath needs a trailing
            // separator: with C:\repo and data\ the file for T = User is C:\repo\data\User.json,
            // but with data it becomes C:\repo\dataUser.json.
            _fileName = path + typeof(T).Name + ".json";
            EnsureFileExists();
        }

        /// <summary>
        /// Takes the path as given and keeps the caller's logger without adding this class as
        /// context.
        /// </summary>
        public JsonContext(ILogger logger, string fileName)
        {
            _logger = logger;
            _fileName = fileName;
            EnsureFileExists();
        }

        /// <summary>
        /// The folder must already exist, otherwise FileAccessException is thrown. Only a missing
        /// file is created, holding [] so that later deserialization yields an empty list instead
        /// of failing on empty text.
        /// </summary>
        private void EnsureFileExists()
        {
            // A bare file name or a root path gives an empty or null folder, which fails
            // Directory.Exists and throws.
            string folderPath = Path.GetDirectoryName(_fileName) ?? string.Empty;

            if (!Directory.Exists(folderPath))
            {
                _logger.Error("Folder not found at path: {TenantFolderPath}", folderPath);
                throw new FileAccessException("EXCP_FOLDER_NOT_FOUND");
            }

            if (!File.Exists(_fileName))
            {
                File.WriteAllText(_fileName, "[]");
                _logger.Information("File {FileName} created successfully", _fileName);
            }
        }

        /// <summary>
        /// Reads the raw text while holding the file mutex and releases it before the caller
        /// deserializes. If no mutex is obtained, FileAccessException is thrown, and GetAllAsync
        /// does not catch it.
        /// </summary>
        private string ReadFileContent()
        {
            Mutex? mtx = null;
            try
            {
                mtx = MutexManager.GetMutex(_fileName, 60);

                if (mtx is not null)
                    return File.ReadAllText(_fileName);
                _logger.Warning("ReadFileContent(): Unable to get access to file {FileName}, mutex is null.", _fileName);
                throw new FileAccessException("EXCP_FILLE_NOT_ACCESSIBLE");
            }
            finally
            {
                MutexManager.ReleaseMutex(mtx);
            }
        }

        public async Task<List<T>> GetAllAsync()
        {
            _logger.Verbose("Inside GetAllAsync() method.");

            List<T> items = [];
            try
            {
                // The blocking read runs on the thread pool. FileAccessException and IO errors
                // pass to the caller; only JsonException is turned into an empty result.
                string fileContent = await Task.Run(ReadFileContent);
                IEnumerable<T>? storedItems = JsonSerializer.Deserialize<IEnumerable<T>>(fileContent, _serializerOptions);

                // A file holding the JSON literal null deserializes to null and also yields an
                // empty list.
                if (storedItems is not null)
                    items.AddRange(storedItems);
                else
                    _logger.Warning("GetAllAsync(): Deserialize file {FileName} returns null.", _fileName);
            }
            catch (JsonException ex)
            {
                _logger.Error(ex, "GetAllAsync(): Error while deserializing file = {FileName}", _fileName);
            }
            return items;
        }

        public async Task<T> GetByIdAsync(int id, string idName)
        {
            _logger.Verbose("Inside GetByIdAsync() method.");

            List<T> items = await GetAllAsync();

            // An empty store throws ItemNotFoundException before any reflection is done.
            if (items is null || items.Count == 0)
            {
                _logger.Warning("Class {0} does not contain an item with Id = {1}.", typeof(T).Name, id);
                throw new ItemNotFoundException($"EXCP_ITEM_NOT_FOUND");
            }

            // idName is matched case-insensitively against public instance properties and must
            // name one. Each value goes through Convert.ToInt32, so a string property holding 7
            // still matches id 7.
            PropertyInfo? idProperty = typeof(T).GetProperty(idName, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);

            // SingleOrDefault throws InvalidOperationException when two items share the id, so ids
            // must be unique within the file.
            T? item = items.SingleOrDefault(i => Convert.ToInt32(idProperty.GetValue(i)) == id);

            if (item is null)
            {
                _logger.Warning("Class {0} does not contain an item with Id = {1}.", typeof(T).Name, id);
                throw new ItemNotFoundException($"EXCP_ITEM_NOT_FOUND");
            }

            return item;
        }

        public async Task<List<T>> GetByAttributeAsync(string name, string value)
        {
            _logger.Verbose("Inside GetByAttributeAsync() method.");

            List<T> items = await GetAllAsync();

            // The name is matched ignoring case. An unknown name throws ItemNotFoundException even
            // when the store is empty, because the check runs after loading.
            PropertyInfo? pi = Array.Find(typeof(T).GetProperties(), prop => prop.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));

            if (pi is null)
            {
                _logger.Error("Class {0} does not have a property named {1}.", typeof(T).Name, name);
                throw new ItemNotFoundException($"EXCP_ITEM_NOT_FOUND");
            }

            // Values are compared through ToString ignoring case, so an int 5 matches the text 5,
            // and a null property never matches.
            return items.Where(item => pi.GetValue(item)?.ToString()?.Equals(value, StringComparison.InvariantCultureIgnoreCase) ?? false).ToList();
        }

        /// <summary>
        /// An item must match every pair, so the pairs act as a logical AND; an empty dictionary
        /// returns every item.
        /// </summary>
        public async Task<List<T>> GetByAttributesAsync(Dictionary<string, string> attributes)
        {
            List<T> items = await GetAllAsync();

            // LINQ query to filter items based on all attributes in the dictionary
            return items.Where(item => attributes.All(kvp =>
            {
                // The lookup runs per item and per pair inside the lazy Where. An unknown property
                // therefore throws only if at least one item exists; with an empty store the
                // result is just an empty list.
                var propertyInfo = Array.Find(typeof(T).GetProperties(), prop => prop.Name.Equals(kvp.Key, StringComparison.InvariantCultureIgnoreCase));

                if (propertyInfo is null)
                {
                    _logger.Error("Class {0} does not have a property named {1}.", typeof(T).Name, kvp.Key);
                    throw new ItemNotFoundException($"EXCP_ITEM_NOT_FOUND");
                }

                var itemValue = propertyInfo.GetValue(item)?.ToString();
                // A null or empty item value never matches, even when the requested value is also
                // empty.
                return !string.IsNullOrEmpty(itemValue) && string.Equals(itemValue, kvp.Value, StringComparison.InvariantCultureIgnoreCase);
            })).ToList();
        }

        /// <summary>
        /// Any exception from Append, including FileAccessException when the mutex is not obtained,
        /// is logged and reported as false.
        /// </summary>
        public async Task<bool> AppendAsync(T item)
        {
            try
            {
                return await Task.Run(() => Append(item));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "AppendAsync(): Error while appending item.");
                return false;
            }
        }

        /// <summary>
        /// The mutex is held across read, add and write, so no other holder of it can write in
        /// between. The new item goes at the end of the array.
        /// </summary>
        public bool Append(T item)
        {
            if (item == null)
            {
                _logger.Warning("Append(): Received null value as item.");
                return false;
            }

            var items = new List<T>();
            Mutex? mtx = null;
            try
            {
                mtx = MutexManager.GetMutex(_fileName, 60);
                if (mtx is null)
                {
                    _logger.Error("Append(): Unable to get file access, {FileName}. Mutex is null.", _fileName);
                    throw new FileAccessException("EXCP_FILLE_NOT_ACCESSIBLE");
                }
                string fileContent = File.ReadAllText(_fileName);
                IEnumerable<T>? existingItems = JsonSerializer.Deserialize<IEnumerable<T>>(fileContent, _serializerOptions);

                // A null result is logged and treated as empty, so the file is rewritten holding
                // only the new item.
                if (existingItems is not null)
                    items.AddRange(existingItems);
                else
                    _logger.Warning("Append(): Deserialize file {FileName} returns null.", _fileName);


                items.Add(item);
                string updatedJson = JsonSerializer.Serialize(items, _serializerOptions);
                File.WriteAllText(_fileName, updatedJson);

                _logger.Information("Append(): Item appended successfully to {FileName}.", _fileName);
                return true;
            }
            catch (JsonException ex)
            {
                // A malformed file yields false and is left unchanged, because the write comes
                // after deserialization.
                _logger.Error(ex, "Append(): Error while processing file = {FileName}", _fileName);
                return false;
            }
            finally
            {
                MutexManager.ReleaseMutex(mtx);
            }
        }

        /// <summary>
        /// Any exception from AppendAll is logged and reported as false, as in AppendAsync.
        /// </summary>
        public async Task<bool> AppendAllAsync(IEnumerable<T> items)
        {
            try
            {
                return await Task.Run(() => AppendAll(items));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "AppendAllAsync(): Error while appending items.");
                return false;
            }
        }

        public bool AppendAll(IEnumerable<T> items)
        {
            // Null or empty input returns false without taking the mutex or touching the file.
            if (items == null || !items.Any())
            {
                _logger.Warning("AppendAll(): Received null or empty collection.");
                return false;
            }

            var allItems = new List<T>();
            Mutex? mtx = null;

            try
            {
                mtx = MutexManager.GetMutex(_fileName, 60);
                if (mtx == null)
                {
                    _logger.Warning("AppendAll(): Unable to get file access, {FileName}. Mutex is null.", _fileName);
                    throw new FileAccessException("EXCP_FILLE_NOT_ACCESSIBLE");
                }

                string fileContent = File.ReadAllText(_fileName);
                IEnumerable<T>? existingItems = JsonSerializer.Deserialize<IEnumerable<T>>(fileContent, _serializerOptions);

                if (existingItems is not null)
                    allItems.AddRange(existingItems);
                else
                    _logger.Warning("AppendAll(): Deserialize file {FileName} returns null.", _fileName);

                // New items follow the existing ones in their given order; items already in the
                // file are not checked for duplicates.
                allItems.AddRange(items);

                string updatedJson = JsonSerializer.Serialize(allItems, _serializerOptions);
                File.WriteAllText(_fileName, updatedJson);

                _logger.Information("AppendAll(): Items appended successfully to {FileName}.", _fileName);
                return true;
            }
            catch (JsonException ex)
            {
                _logger.Error(ex, "AppendAll(): Error while processing file = {FileName}", _fileName);
                return false;
            }
            finally
            {
                MutexManager.ReleaseMutex(mtx);
            }
        }

        /// <summary>
        /// Exceptions from WriteAll are logged and reported as false.
        /// </summary>
        public async Task<bool> WriteAllAsync(IEnumerable<T> items)
        {
            try
            {
                return await Task.Run(() => WriteAll(items));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "WriteAllAsync(): Error while writing items.");
                return false;
            }
        }

        /// <summary>
        /// Replaces the whole file with items without reading it. An empty collection returns false
        /// and leaves the file as it was, so this method cannot empty the store.
        /// </summary>
        public bool WriteAll(IEnumerable<T> items)
        {
            if (items == null || !items.Any())
            {
                _logger.Warning("WriteAll(): Received null or empty collection.");
                return false;
            }

            Mutex? mtx = null;

            try
            {
                mtx = MutexManager.GetMutex(_fileName, 60);
                if (mtx == null)
                {
                    _logger.Warning("WriteAll(): Unable to get file access, {FileName}. Mutex is null.", _fileName);
                    throw new FileAccessException("EXCP_FILE_NOT_ACCESSIBLE");
                }

                string updatedJson = JsonSerializer.Serialize(items, _serializerOptions);
                File.WriteAllText(_fileName, updatedJson);

                _logger.Information("WriteAll(): Items written successfully to {FileName}.", _fileName);
                return true;
            }
            catch (JsonException ex)
            {
                _logger.Error(ex, "WriteAll(): Error while processing file = {FileName}", _fileName);
                return false;
            }
            finally
            {
                MutexManager.ReleaseMutex(mtx);
            }
        }

        /// <summary>
        /// There is no catch here, unlike the append methods, so a FileAccessException from Update
        /// reaches the caller.
        /// </summary>
        public async Task<bool> UpdateAsync(T item, string idName)
        {
            return await Task.Run(() => Update(item, idName));
        }

        public bool Update(T item, string idName)
        {
            if (item == null)
            {
                _logger.Error("Update(): input parameter item is null");
                return false;
            }

            // The key is found with the same case-insensitive lookup as GetByIdAsync and is
            // compared as text. A missing property or empty value returns false before the mutex
            // is taken.
            string? idValue = typeof(T).GetProperty(idName, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance)?.GetValue(item)?.ToString();

            if (string.IsNullOrEmpty(idValue))
            {
                _logger.Error("UpdateXml(): '{0}' property is not present or empty.", idName);
                return false;
            }

            Mutex? mtx = null;
            try
            {
                mtx = MutexManager.GetMutex(_fileName, 60);
                if (mtx is not null)
                {
                    string filecontent = File.ReadAllText(_fileName);
                    var items = JsonSerializer.Deserialize<IEnumerable<T>>(filecontent);
                    if (items is not null)
                    {
                        List<T> itemList = [.. items];
                        for (int i = 0; i < itemList.Count; i++)
                        {
                            string? itemId = typeof(T).GetProperty(idName, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance)?.GetValue(itemList[i])?.ToString();
                            // The comparison is ordinal and case-sensitive. Only the first item
                            // with a matching id is replaced, and the file is written at once, so
                            // a later item with the same id stays unchanged.
                            if (!string.IsNullOrEmpty(itemId) && itemId.Equals(idValue))
                            {
                                itemList[i] = item;
                                filecontent = JsonSerializer.Serialize(itemList, _serializerOptions);
                                File.WriteAllText(_fileName, filecontent);
                                return true;
                            }
                        }
                    }
                    else
                    {
                        _logger.Warning("Update(): Deserialize file {Fname} returns null.", _fileName);
                    }
                }
                else
                {
                    _logger.Warning("Update(): Unable to get file access {Fname}. Mutex is null.", _fileName);
                    throw new FileAccessException("EXCP_FILLE_NOT_ACCESSIBLE");
                }
            }
            catch (JsonException ex)
            {
                _logger.Error(ex, "Update(): Error while deserialize file = {Fname}", _fileName);
            }
            finally
            {
                MutexManager.ReleaseMutex(mtx);
            }
            // Reached when no id matches, when the file deserializes to null, or when it is
            // malformed; in each of these cases nothing is written.
            return false;
        }

        /// <summary>
        /// No catch wraps the call, so a FileAccessException from DeleteByAttribute reaches the
        /// caller.
        /// </summary>
        public async Task<bool> DeleteAsync(string attributeName, string attributeValue)
        {
            return await Task.Run(() => DeleteByAttribute(attributeName, attributeValue));
        }

        public bool DeleteByAttribute(string attributeName, string attributeValue)
        {
            if (string.IsNullOrEmpty(attributeName) || string.IsNullOrEmpty(attributeValue))
            {
                _logger.Error("DeleteByAttribute(): attributeName or attributeValue is null or empty");
                return false;
            }

            Mutex? mtx = null;
            try
            {
                mtx = MutexManager.GetMutex(_fileName, 60);
                if (mtx is not null)
                {
                    string filecontent = File.ReadAllText(_fileName);
                    // A null deserialization is treated as an empty list, so the file is then
                    // rewritten as [].
                    IEnumerable<T>? items = JsonSerializer.Deserialize<IEnumerable<T>>(filecontent) ?? [];

                    // Filter items where the attribute value doesn't match the given attributeValue
                    var filteredItems = items.Where(item =>
                    {
                        // Here the property name is case-sensitive. An unknown or differently
                        // cased name gives null for every item, so nothing is removed and the
                        // method still returns true.
                        string? value = typeof(T).GetProperty(attributeName)?.GetValue(item)?.ToString();
                        // This is an exact ordinal match on the text: with attributeName UserId
                        // and value 5, an item whose UserId is 5 is removed. Items whose property
                        // is null are kept.
                        return value == null || !value.Equals(attributeValue);
                    }).ToList();

                    filecontent = JsonSerializer.Serialize(filteredItems, _serializerOptions);
                    File.WriteAllText(_fileName, filecontent);
                    // True means the file was rewritten, not that any item was removed.
                    return true;
                }

                _logger.Warning("DeleteByAttribute(): Unable to get file access {Fname}. Mutex is null.", _fileName);
                throw new FileAccessException("EXCP_FILLE_NOT_ACCESSIBLE");
            }
            catch (JsonException ex)
            {
                _logger.Error(ex, "DeleteByAttribute(): Error while deserializing or serializing file = {Fname}", _fileName);
            }
            finally
            {
                MutexManager.ReleaseMutex(mtx);
            }
            return false;
        }
    }
}
