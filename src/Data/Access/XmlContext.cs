/*
 * Persists objects of type T in one XML file as Row elements under a Document root, each public
 * property stored as a text attribute and read or written through reflection. A constructor fixes
 * the path, either from configuration or given directly, and creates an empty document if the file
 * is missing. Every access takes a mutex from MutexManager keyed by the path, loads the whole
 * document and releases the mutex in finally; writes save the full document back before releasing
 * it. Queries go through GetAllAsync and filter in memory, throwing on failure, while writes log
 * errors and return false.
 */
using System.Reflection;
using System.Xml.Linq;
using iDeal.Api.Common.Exceptions;
using iDeal.Api.Common.Utils;
using Serilog;
using ILogger = Serilog.ILogger;

namespace iDeal.Api.Data.Access;

public class XmlContext<T> : IDataContext<T> where T : class
{
    /// <summary>
    /// Full path of the backing XML file, also passed as the key to every MutexManager.GetMutex
    /// call.
    /// </summary>
    private readonly string _fileName;
    private readonly ILogger _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="XmlContext{T}"/> class with a logger and configuration.
    /// </summary>
    /// <param name="logger">The logger instance for logging purposes.</param>
    /// <param name="configuration">The configuration containing file path information.</param>
    public XmlContext(ILogger logger, Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        // Tags every log event from this instance with the XmlContext<T> source context.
        _logger = logger.ForContext<XmlContext<T>>();
        var repositoryPath = configuration["RepositoryPath"];
        var databasePath = configuration["XmlDataBasePath"];
        if (string.IsNullOrEmpty(repositoryPath) || string.IsNullOrEmpty(databasePath))
        {
            // Either key missing or empty stops construction, so no instance exists without a file
            // path.
            throw new NullValueException("EXCP_REPOSITORY_PATH_NOT_FOUND");
        }

        var baseDir = Path.Combine(repositoryPath, databasePath);
        // The file name is appended to the combined directory by plain concatenation, so
        // XmlDataBasePath must end with a directory separator: RepositoryPath "/data" and
        // XmlDataBasePath "xml/" give "/data/xml/XML_User.xml" for T = User, while "xml" would
        // give "/data/xmlXML_User.xml".
        _fileName = baseDir + "XML_" + typeof(T).Name + ".xml";
        EnsureFileExists();
    }

    /// <summary>
    /// Uses the given path as is; it must contain a directory part, because EnsureFileExists
    /// rejects a bare file name.
    /// </summary>
    public XmlContext(ILogger logger, string fileName)
    {
        _logger = logger.ForContext<XmlContext<T>>();
        _fileName = fileName;
        EnsureFileExists();
    }

    /// <summary>
    /// Ensures that the XML file exists, creating it if necessary.
    /// </summary>
    private void EnsureFileExists()
    {
        // A bare file name yields an empty directory, and a root path yields null, which is mapped
        // to empty; Directory.Exists on an empty string is false, so both cases end in
        // FileAccessException.
        var folderPath = Path.GetDirectoryName(_fileName) ?? string.Empty;
        // Only the file is created on demand; the folder must already exist.
        if (!Directory.Exists(folderPath))
        {
            _logger.Error("Folder not found at path: {TenantFolderPath}", folderPath);
            throw new FileAccessException("EXCP_FOLDER_NOT_FOUND");
        }

        if (!File.Exists(_fileName))
        {
            // A new file holds only the declaration and an empty Document root, which is the shape
            // the Row readers and Append work on.
            var xdoc = new XDocument(
                new XDeclaration("1.0", "UTF-8", null),
                new XElement("Document"));
            xdoc.Save(_fileName);
            _logger.Information("File {FileName} created successfully", _fileName);
        }
    }

    /// <summary>
    /// Loads the whole document into memory while holding the file's mutex, so callers work on the
    /// returned XDocument after the lock is released.
    /// </summary>
    private XDocument ReadFileContent()
    {
        Mutex? mutex = null;

        try
        {
            mutex = MutexManager.GetMutex(_fileName, 60);
            // A null mutex means access was not granted; it surfaces as FileAccessException, which
            // GetAllAsync logs and rethrows.
            if (mutex != null)
            {
                return XDocument.Load(_fileName);
            }

            _logger.Warning("ReadXmlFileContent(): Unable to get access to file {FileName}, mutex is null.",
                _fileName);
            throw new FileAccessException("EXCP_FILLE_NOT_ACCESSIBLE");
        }
        finally
        {
            MutexManager.ReleaseMutex(mutex);
        }
    }

    /// <summary>
    /// Returns all the items from an XML database file. 
    /// </summary>
    /// <returns>List of items of type T</returns>
    public async Task<List<T>> GetAllAsync()
    {
        _logger.Verbose("Inside GetAllAsync() method.");
        var items = new List<T>();

        try
        {
            // Task.Run moves the mutex wait and the synchronous file load off the caller's thread.
            var contents = await Task.Run(ReadFileContent);

            // Extract all Row elements of the document
            var rowNodes = contents.Descendants("Row");

            // Deserialize each row node into an instance of T
            items = rowNodes.Select(rowNode =>
            {
                // T needs a public parameterless constructor; properties with no matching
                // attribute keep the values that constructor gives them.
                var item = Activator.CreateInstance<T>();
                foreach (var prop in typeof(T).GetProperties())
                {
                    var attr = rowNode.Attribute(prop.Name);
                    if (attr != null)
                    {
                        // Convert.ChangeType turns the attribute text into the property type, e.g.
                        // "42" into 42 for an int property; a value that cannot convert throws,
                        // and the catch below fails the whole read rather than skipping the row.
                        var convertedValue = Convert.ChangeType(attr.Value, prop.PropertyType);
                        prop.SetValue(item, convertedValue ?? null);
                    }
                }

                return item;
            }).ToList();
        }
        catch (Exception ex)
        {
            // Passed on, so that a failed read is never taken for an empty store.
            _logger.Error(ex, "Error while parsing the XML file = {FileName}", _fileName);
            throw;
        }

        return items;
    }

    /// <summary>
    /// Returns the single item whose idName property, matched ignoring case, converts to id; an
    /// empty store and a missing match both throw ItemNotFoundException, so a normal return is
    /// never null.
    /// </summary>
    public async Task<T?> GetByIdAsync(int id, string idName)
    {
        var items = await GetAllAsync();
        // An empty list is reported as item not found.
        if (items == null || items.Count == 0)
        {
            throw new ItemNotFoundException("EXCP_ITEM_NOT_FOUND");
        }

        var idProperty = typeof(T)
            .GetProperty(idName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        // Convert.ToInt32 lets non-int id properties match, e.g. a string "7" equals id 7;
        // SingleOrDefault throws InvalidOperationException if two items share the id.
        var result = items.SingleOrDefault(i =>
            Convert.ToInt32(idProperty!.GetValue(i)) == id);

        if (result == null)
        {
            _logger.Error("Class {0} does not contain an item with Id = {1}.", typeof(T).Name, id);
            throw new ItemNotFoundException("EXCP_ITEM_NOT_FOUND");
        }

        return result;
    }
    
    /// <summary>
    /// Matches name against property names ignoring case, then keeps items whose property text
    /// equals value ignoring case, e.g. value "true" matches a bool true, whose text is "True";
    /// null property values never match. An unknown property name throws ItemNotFoundException even
    /// for an empty store.
    /// </summary>
    public async Task<List<T>> GetByAttributeAsync(string name, string value)
    {
        var items = await GetAllAsync();

        var prop = Array.Find(typeof(T).GetProperties(),
            prop => prop.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));

        if (prop == null)
        {
            _logger.Error("Class {0} does not have a property named {1}.", typeof(T).Name, name);
            throw new ItemNotFoundException("EXCP_ITEM_NOT_FOUND");
        }

        var matchingItems = items.Where(item =>
            prop.GetValue(item)?.ToString()?.Equals(value, StringComparison.InvariantCultureIgnoreCase) == true);

        return matchingItems.ToList();
    }
    
    /// <summary>
    /// Keeps items that match every pair, comparing names and values as GetByAttributeAsync does,
    /// except that empty property text never matches; an empty dictionary returns all items. An
    /// unknown key throws only when an item is tested against it, so no exception occurs for an
    /// empty store, or when All stops at an earlier failing pair for every item.
    /// </summary>
    public async Task<List<T>> GetByAttributesAsync(Dictionary<string, string> attributes)
    {
        var items = await GetAllAsync();

        var matchingItems = items.Where(item =>
            attributes.All(kvp =>
            {
                var prop = Array.Find(typeof(T).GetProperties(),
                    prop => prop.Name.Equals(kvp.Key, StringComparison.InvariantCultureIgnoreCase));
                if (prop == null)
                {
                    _logger.Error("Class {0} does not have a property named {1}.", typeof(T).Name, kvp.Key);
                    throw new ItemNotFoundException("EXCP_ITEM_NOT_FOUND");
                }

                var propValue = prop.GetValue(item)?.ToString();

                return !string.IsNullOrEmpty(propValue) &&
                       string.Equals(propValue, kvp.Value, StringComparison.InvariantCultureIgnoreCase);
            }));

        // ToList runs the deferred filter here, so the ItemNotFoundException from an unknown key
        // is raised inside this method.
        return matchingItems.ToList();
    }

    /// <summary>
    /// Never throws: failures from Append or Task.Run are logged and reported as false.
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
    /// Appends an item to the existing file.
    /// </summary>
    private bool Append(T item)
    {
        // A null item returns false before any mutex is requested.
        if (item == null)
        {
            _logger.Warning("Append(): received null value as item.");
            return false;
        }

        Mutex? mutex = null;
        try
        {
            mutex = MutexManager.GetMutex(_fileName, 60);
            if (mutex != null)
            {
                var doc = XDocument.Load(_fileName);
                var entity = new XElement("Row");
                // Each public property becomes an attribute named after it; null values are stored
                // as empty strings, which GetAllAsync reads back as "" for string properties
                // rather than null.
                foreach (var prop in typeof(T).GetProperties())
                {
                    var propertyValue = prop.GetValue(item);
                    entity.Add(new XAttribute(prop.Name, propertyValue?.ToString() ?? string.Empty));
                }

                // The new Row goes after any existing rows, so GetAllAsync returns items in
                // insertion order.
                doc.Root?.Add(entity);
                doc.Save(_fileName);
                _logger.Information("Append(): Item appended successfully to {FileName}.", _fileName);
                return true;
            }

            _logger.Warning("Append(): Unable to get access to file {FileName}, mutex is null.", _fileName);
            // Thrown inside the try so that the catch below turns it into false and finally still
            // runs.
            throw new FileAccessException("EXCP_FILLE_NOT_ACCESSIBLE");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error while appending to the XML file = {FileName}", _fileName);
            return false;
        }
        finally
        {
            MutexManager.ReleaseMutex(mutex);
        }
    }

    /// <summary>
    /// Appends all items to the existing file.
    /// </summary>
    /// <param name="items">The items to append</param>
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

    /// <summary>
    /// Appends all items to the existing file.
    /// </summary>
    private bool AppendAll(IEnumerable<T> items)
    {
        Mutex? mutex = null;
        try
        {
            mutex = MutexManager.GetMutex(_fileName, 60);
            if (mutex == null)
            {
                _logger.Warning("AppendAll(): Unable to get file access, {FileName}. Mutex is null.", _fileName);
                throw new FileAccessException("EXCP_FILLE_NOT_ACCESSIBLE");
            }

            // One load and one save cover all items, so an exception while building rows, such as
            // a null element in items or a null sequence, leaves the file unchanged and returns
            // false; an empty sequence saves the document as it was and returns true.
            var doc = XDocument.Load(_fileName);

            foreach (var item in items)
            {
                var entity = new XElement("Row");
                foreach (var prop in typeof(T).GetProperties())
                {
                    var propertyValue = prop.GetValue(item);
                    entity.Add(new XAttribute(prop.Name, propertyValue?.ToString() ?? string.Empty));
                }

                doc.Root?.Add(entity);
            }

            doc.Save(_fileName);
            _logger.Information("AppendAll(): Items written successfully to {FileName}.", _fileName);
            return true;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error while writing to the XML file = {FileName}", _fileName);
        }
        finally
        {
            MutexManager.ReleaseMutex(mutex);
        }

        // Reached only after the catch has logged an exception.
        return false;
    }

    /// <summary>
    /// Writes all items to the existing file, replacing its content.
    /// </summary>
    /// <param name="items">The items to write</param>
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
    /// Writes items to the destination file.
    /// </summary>
    private bool WriteAll(IEnumerable<T> items)
    {
        Mutex? mutex = null;
        try
        {
            mutex = MutexManager.GetMutex(_fileName, 60);
            if (mutex == null)
            {
                _logger.Warning("WriteAll(): Unable to get file access, {FileName}. Mutex is null.", _fileName);
                throw new FileAccessException("EXCP_FILE_NOT_ACCESSIBLE");
            }

            // Starts from an empty Document root without loading the file, so every existing row
            // is discarded and an empty items sequence leaves a file with no rows; if building a
            // row throws, Save is never reached and the old file stays as it was.
            var doc = new XDocument(
                new XElement("Document"));

            foreach (var item in items)
            {
                var entity = new XElement("Row");
                foreach (var prop in typeof(T).GetProperties())
                {
                    var propertyValue = prop.GetValue(item);
                    entity.Add(new XAttribute(prop.Name, propertyValue?.ToString() ?? string.Empty));
                }

                doc.Root?.Add(entity);
            }

            doc.Save(_fileName);
            _logger.Information("WriteAll(): Items written successfully to {FileName}.", _fileName);
            return true;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "WriteAll(): Error while writing to the XML file = {FileName}", _fileName);
            return false;
        }
        finally
        {
            MutexManager.ReleaseMutex(mutex);
        }
    }

    /// <summary>
    /// Update handles its own errors, so this wrapper only moves the work onto the thread pool.
    /// </summary>
    public async Task<bool> UpdateAsync(T item, string idName)
    {
        return await Task.Run(() => Update(item, idName));
    }

    /// <summary>
    /// Update xml database file, if the item with same property exist
    /// </summary>
    /// <param name="item">The item that needs to be updated</param>
    /// <param name="idName">Name of the unique property in the data class which will be used as handling Id</param>
    /// <returns>True if success, else false</returns>
    public bool Update(T item, string idName)
    {
        if (item == null)
        {
            _logger.Error("UpdateXml(): input parameter item is null");
            return false;
        }

        // idName is matched ignoring case, e.g. "id" finds property Id, while the row attribute is
        // then looked up by the property's declared name; a missing property or empty id value
        // returns false before any lock is taken.
        var idPropInfo = typeof(T).GetProperty(idName, BindingFlags.Public | BindingFlags.Instance |
                                                       BindingFlags.IgnoreCase);
        var idPropInfoValue = idPropInfo?.GetValue(item)?.ToString();
        if (string.IsNullOrEmpty(idPropInfoValue))
        {
            _logger.Error("UpdateXml(): '{0}' property is not present or empty.", idName);
            return false;
        }

        Mutex? mutex = null;
        try
        {
            mutex = MutexManager.GetMutex(_fileName, 60);
            if (mutex == null)
            {
                _logger.Warning("UpdateXml(): Unable to get file access {FileName}. Mutex is null.", _fileName);
                throw new FileAccessException("EXCP_FILLE_NOT_ACCESSIBLE");
            }

            var xdoc = XDocument.Load(_fileName);
            var rows = xdoc.Descendants("Row").ToList();

            var itemUpdated = false;
            foreach (var rowElement in rows)
            {
                var currentElementValue = rowElement.Attribute(idPropInfo!.Name)?.Value;
                // Row ids are compared as exact, case-sensitive strings against the item's id
                // text.
                if (string.IsNullOrEmpty(currentElementValue) || !currentElementValue.Equals(idPropInfoValue))
                {
                    continue;
                }

                foreach (var propertyInfo in typeof(T).GetProperties())
                {
                    var propertyValue = propertyInfo.GetValue(item);
                    // Null or empty-text properties are skipped, so they keep the row's old values
                    // and cannot be cleared here, while value types always write: an item {Id=5,
                    // Name=null, Age=0} leaves Name alone but sets Age to "0".
                    if (propertyValue == null || string.IsNullOrEmpty(propertyValue.ToString()))
                    {
                        continue;
                    }

                    // SetAttributeValue also adds attributes the row did not have yet.
                    rowElement.SetAttributeValue(propertyInfo.Name, propertyValue.ToString());
                }

                itemUpdated = true;
                // Only the first row with the id is changed.
                break;
            }

            // The file is saved only when a row changed; otherwise it is left untouched and false
            // is returned.
            if (itemUpdated)
            {
                xdoc.Save(_fileName);
                return true;
            }

            _logger.Warning("UpdateXml(): Item with Id {0} not found.", idPropInfoValue);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "UpdateXml(): Error while updating file {FileName}", _fileName);
        }
        finally
        {
            MutexManager.ReleaseMutex(mutex);
        }

        return false;
    }

    public async Task<bool> DeleteAsync(string attributeName, string attributeValue)
    {
        return await Task.Run(() => Delete(attributeName, attributeValue));
    }

    /// <summary>
    /// Delete xml entry on the basis of attributeName and attributeValue from xml database file
    /// </summary>
    /// <param name="attributeName">Name of the attribute of the occurrence node</param>
    /// <param name="attributeValue">Value of the attribute of the object tag</param>
    /// <returns>True if success, false on error</returns>
    public bool Delete(string attributeName, string attributeValue)
    {
        // Both arguments must be non-empty, so rows cannot be selected by an empty attribute
        // value.
        if (string.IsNullOrEmpty(attributeName) || string.IsNullOrEmpty(attributeValue))
        {
            _logger.Error("DeleteXml(): attributeName or attributeValue is null or empty");
            return false;
        }

        Mutex? mutex = null;
        try
        {
            mutex = MutexManager.GetMutex(_fileName, 60);
            if (mutex == null)
            {
                _logger.Warning("DeleteXml(): Unable to get file access {FileName}. Mutex is null.", _fileName);
                throw new FileAccessException("EXCP_FILLE_NOT_ACCESSIBLE");
            }

            var xdoc = XDocument.Load(_fileName);
            // ToList snapshots the rows so that removing elements inside the loop does not disturb
            // the lazy Descendants enumeration.
            var rows = xdoc.Descendants("Row").ToList();

            var itemFound = false;
            foreach (var rowElement in rows)
            {
                // attributeName is used as the literal XML attribute name and values compare
                // exactly, both case-sensitive, unlike the case-insensitive lookups in the Get
                // methods.
                var currentElementValue = rowElement.Attribute(attributeName)?.Value;
                if (string.IsNullOrEmpty(currentElementValue) || !currentElementValue.Equals(attributeValue))
                {
                    continue;
                }

                // Every matching row is removed, not only the first as in Update.
                rowElement.Remove();
                itemFound = true;
            }

            if (itemFound)
            {
                xdoc.Save(_fileName);
                return true;
            }

            // No match returns false without saving, the same result as an error.
            _logger.Warning("DeleteXml(): No item with {0} = {1} found.", attributeName, attributeValue);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "DeleteXml(): Error while deleting from file {FileName}", _fileName);
        }
        finally
        {
            MutexManager.ReleaseMutex(mutex);
        }

        return false;
    }
}
