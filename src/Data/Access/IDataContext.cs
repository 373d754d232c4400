namespace iDeal.Api.Data.Access;

/// <summary>
/// Storage contract for one entity type. Write methods report success as a bool, and the XML
/// implementation returns false on failure instead of throwing.
/// </summary>
public interface IDataContext<T> where T : class
{
    Task<List<T>> GetAllAsync();
    /// <summary>
    /// idName names the key property. The XML implementation throws rather than returning null when
    /// no row matches.
    /// </summary>
    Task<T?> GetByIdAsync(int id, string idName);
    Task<List<T>> GetByAttributeAsync(string name, string value);
    /// <summary>
    /// Property names and values are compared ignoring case in the XML implementation.
    /// </summary>
    Task<List<T>> GetByAttributesAsync(Dictionary<string, string> attributes);
    Task<bool> AppendAsync(T item);
    Task<bool> AppendAllAsync(IEnumerable<T> items);

    /// <summary>
    /// This method overwrites the entire file (existing content will be replaced).
    /// </summary>
    /// <param name="items">The items to write</param>
    Task<bool> WriteAllAsync(IEnumerable<T> items);

    /// <summary>
    /// Update xml database file, if the object with same id exist
    /// </summary>
    /// <param name="item">The object that needs to be updated</param>
    /// <param name="idName">Name of the unique property in the data class which will be used as handling Id</param>
    /// <returns>True if success, else false</returns>
    Task<bool> UpdateAsync(T item, string idName);

    /// <summary>
    /// Delete xml entry on the basis of attributeName and attributeValue from xml database file
    /// </summary>
    /// <param name="attributeName">Name of the attribute of the occurrence node</param>
    /// <param name="attributeValue">Value of the attribute of the object tag</param>
    /// <returns>True if success, false on error</returns>
    Task<bool> DeleteAsync(string attributeName, string attributeValue);
}
