using Serilog;
using System.Data.SQLite;
using System.Reflection;
using iDeal.Api.Common.Exceptions;

namespace iDeal.Api.Data.Access;

/// <summary>
/// Implements data access for SQLite databases.
/// </summary>
/// <typeparam name="T">The type of model to interact with.</typeparam>
public class SqliteContext<T> : IDataContext<T> where T : class
{
    /// <summary>
    /// Only the connection string is kept. Every method opens and disposes its own connection, so
    /// no connection or transaction carries over between calls.
    /// </summary>
    private readonly string _connectionString;
    private readonly ILogger _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="SqliteContext{T}"/> class.
    /// </summary>
    /// <param name="connectionString">The connection string for the SQLite database.</param>
    public SqliteContext(ILogger logger, string connectionString)
    {
        _connectionString = connectionString;
        _logger = logger.ForContext<SqliteContext<T>>();  // Crée un logger spécifique pour ce contexte
    }

    /// <summary>
    /// Retrieves all items from the SQLite database.
    /// </summary>
    /// <returns>A task that represents the asynchronous operation. The task result contains a list of items.</returns>
    /// <exception cref="DatabaseAccessException">Thrown when there is an error accessing the database.</exception>
    public async Task<List<T>> GetAllAsync()
    {
        _logger.Debug("Entering GetAllAsync for {EntityType}", typeof(T).Name);
        var items = new List<T>();

        try
        {
            using (var connection = new SQLiteConnection(_connectionString))
            {
                _logger.Debug("Attempting to open SQLite connection.");
                await connection.OpenAsync();
                _logger.Debug("SQLite connection opened successfully.");

                // The brackets quote the table name, so a model named after an SQL keyword, such
                // as Order, still forms a valid query.
                string query = $"SELECT * FROM [{typeof(T).Name}]";
                _logger.Debug("Executing query: {Query}", query);

                using (var command = connection.CreateCommand())
                {
                    command.CommandText = query;
                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // T needs a public parameterless constructor. A new instance is built
                            // for every row, so no two list entries share an object.
                            T item = Activator.CreateInstance<T>();

                            foreach (var prop in typeof(T).GetProperties())
                            {
                                // Each public property must have a column of the same name. A
                                // missing column makes this indexer throw an exception that is not
                                // a SQLiteException, so it passes the catch below without being
                                // wrapped.
                                var value = reader[prop.Name];

                                // Handle DBNull values
                                if (value == DBNull.Value)
                                {
                                    _logger.Debug("Property {PropertyName} is null.", prop.Name);
                                    prop.SetValue(item, null);
                                }
                                // Convert boolean databases values
                                else if (prop.PropertyType == typeof(bool) || prop.PropertyType == typeof(bool?))
                                {
                                    if (value is string dbValue)
                                    {
                                        // Only the exact string "1" gives true. Any other string,
                                        // such as "0", "true" or "", gives false.
                                        var boolValue = dbValue == "1";
                                        prop.SetValue(item, boolValue);
                                    }
                                }

                                // Convert to the property type
                                else
                                {
                                    // The column value is converted to the property's declared
                                    // type (int for int?) before it is assigned. For example, SQLite returns
                                    // integers as Int64, so an int property gets
                                    // Convert.ChangeType(5L, typeof(int)) = 5.
                                    var newValue = Convert.ChangeType(value, Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType);
                                    _logger.Debug("Setting property {PropertyName} to {Value}.", prop.Name, newValue);
                                    prop.SetValue(item, newValue);
                                }
                            }

                            _logger.Debug("Adding item of type {EntityType} to list.", typeof(T).Name);
                            items.Add(item);
                        }
                    }
                }
            }
        }
        catch (SQLiteException dbEx)
        {
            // Only the SQLite exception is logged here. Callers get just the code
            // EXCP_DATABASE_ACCESS_ERROR, with the original exception neither chained nor passed
            // on.
            _logger.Error(dbEx, "SQLite error occurred while trying to retrieve items for {EntityType}.", typeof(T).Name);
            throw new DatabaseAccessException("EXCP_DATABASE_ACCESS_ERROR");
        }

        // An empty table gives an empty list here, as nothing matching does in the attribute
        // lookups.
        return items;
    }

    /// <summary>
    /// Retrieves an item by its ID from the SQLite database.
    /// </summary>
    /// <param name="id">The ID of the item to retrieve.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the item if found.</returns>
    /// <exception cref="ItemNotFoundException">Thrown when the item is not found.</exception>
    /// <exception cref="DatabaseAccessException">Thrown when there is an error accessing the database.</exception>
    public async Task<T> GetByIdAsync(int id, string idName)
    {
        _logger.Debug("Entering GetByIdAsync for {EntityType} with ID {Id}", typeof(T).Name, id);
        // The instance is created up front and filled from the first row only. Any further rows
        // with the same id are ignored.
        T item = Activator.CreateInstance<T>();

        // idName is written into the query text, so it must name a model property.
        if (!IsKnownColumn(idName))
        {
            _logger.Warning("Unknown attribute {AttributeName} for {EntityType}.", idName, typeof(T).Name);
            throw new DatabaseAccessException("EXCP_DATABASE_ACCESS_ERROR");
        }

        try
        {
            using (var connection = new SQLiteConnection(_connectionString))
            {
                _logger.Debug("Attempting to open SQLite connection.");
                await connection.OpenAsync();
                _logger.Debug("SQLite connection opened successfully.");

                // Use parameterized query to avoid SQL injection
                string query = $"SELECT * FROM [{typeof(T).Name}] WHERE {idName} = @Id";
                _logger.Debug("Executing query: {Query} with parameter ID: {Id}", query, id);

                using (var command = connection.CreateCommand())
                {
                    command.CommandText = query;
                    // The id is always bound as a parameter, so only the table name is put into
                    // the text.
                    command.Parameters.AddWithValue("@Id", id);

                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        if (await reader.ReadAsync())
                        {
                            _logger.Debug("Item found for {EntityType} with ID {Id}", typeof(T).Name, id);

                            foreach (var prop in typeof(T).GetProperties())
                            {
                                var value = reader[prop.Name];

                                // Handle DBNull values
                                if (value == DBNull.Value)
                                {
                                    _logger.Debug("Property {PropertyName} is null.", prop.Name);
                                    prop.SetValue(item, null);
                                }

                                // Convert boolean databases values
                                else if (prop.PropertyType == typeof(bool) || prop.PropertyType == typeof(bool?))
                                {
                                    if (value is string dbValue)
                                    {
                                        var boolValue = dbValue == "1";
                                        prop.SetValue(item, boolValue);
                                    }
                                }

                                // Convert to the property type
                                else
                                {
                                    value = Convert.ChangeType(value, Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType);
                                    _logger.Debug("Setting property {PropertyName} to {Value}.", prop.Name, value);
                                    prop.SetValue(item, value);
                                }
                            }
                        }
                        else
                        {
                            // The null is kept as a signal until the connection is disposed. It is
                            // then turned into ItemNotFoundException outside the try, so it is
                            // never reported as a database error.
                            item = null;
                        }

                    }
                }
            }
        }
        catch (SQLiteException ex)
        {
            _logger.Error(ex, "SQLite error occurred while trying to retrieve item for {EntityType} with ID {Id}", typeof(T).Name, id);
            throw new DatabaseAccessException("EXCP_DATABASE_ACCESS_ERROR");
        }

        // This check sits after the catch, so a missing row and a database failure reach the
        // caller as different exception types.
        if (item == null)
        {
            throw new ItemNotFoundException("EXCP_ITEM_NOT_FOUND");
        }

        return item;
    }

    /// <summary>
    /// Retrieves a list of items based on a specific attribute and its value.
    /// </summary>
    /// <param name="name">The name of the attribute to filter by.</param>
    /// <param name="value">The value of the attribute to filter by.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the list of items.</returns>
    /// <exception cref="DatabaseAccessException">Thrown when there is an error accessing the database.</exception>
    public async Task<List<T>> GetByAttributeAsync(string name, string value)
    {
        _logger.Debug("Entering GetByAttributeAsync for {EntityType} with Attribute {AttributeName} and Value {AttributeValue}",
                      typeof(T).Name, name, value);

        // The column is checked before the try block. An unknown name therefore throws
        // DatabaseAccessException with the same code as a real SQLite failure, but no connection
        // is opened and only a warning is logged.
        if (!IsKnownColumn(name))
        {
            _logger.Warning("Unknown attribute {AttributeName} for {EntityType}.", name, typeof(T).Name);
            throw new DatabaseAccessException("EXCP_DATABASE_ACCESS_ERROR");
        }

        List<T> items = new List<T>();

        try
        {
            using (var connection = new SQLiteConnection(_connectionString))
            {
                _logger.Debug("Attempting to open SQLite connection.");
                await connection.OpenAsync();
                _logger.Debug("SQLite connection opened successfully.");

                // Use parameterized query to avoid SQL injection
                string query = $"SELECT * FROM [{typeof(T).Name}] WHERE {name} = @Value";
                _logger.Debug("Executing query: {Query} with parameter {AttributeName} = {AttributeValue}", query, name, value);

                using (var command = connection.CreateCommand())
                {
                    command.CommandText = query;
                    // Only the column name is written into the query text, and it has already been
                    // limited to property names. The value itself is always bound.
                    command.Parameters.AddWithValue("@Value", value);

                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            _logger.Debug("Item found for {EntityType} with {AttributeName} = {AttributeValue}", typeof(T).Name, name, value);
                            T item = Activator.CreateInstance<T>();

                            foreach (var prop in typeof(T).GetProperties())
                            {
                                var propValue = reader[prop.Name];

                                // Handle DBNull values
                                if (propValue == DBNull.Value)
                                {
                                    _logger.Debug("Property {PropertyName} is null.", prop.Name);
                                    prop.SetValue(item, null);
                                }
                                // Convert boolean databases values
                                else if (prop.PropertyType == typeof(bool) || prop.PropertyType == typeof(bool?))
                                {
                                    if (propValue is string dbValue)
                                    {
                                        var boolValue = dbValue == "1";
                                        _logger.Debug("Converting string '{DbString}' to bool and setting property {PropertyName}.", dbValue, prop.Name);
                                        prop.SetValue(item, boolValue);
                                    }
                                }
                                // Convert into the property type
                                else
                                {
                                    propValue = Convert.ChangeType(propValue, Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType);
                                    _logger.Debug("Setting property {PropertyName} to {Value}.", prop.Name, propValue);
                                    prop.SetValue(item, propValue);
                                }
                            }
                            items.Add(item); // Add the retrieved item to the list
                            _logger.Debug("Item added to the result list.");
                        }
                    }
                }
            }
        }
        catch (SQLiteException ex)
        {
            _logger.Error(ex, "SQLite error occurred while trying to retrieve items for {EntityType} with {AttributeName} = {AttributeValue}", typeof(T).Name, name, value);
            throw new DatabaseAccessException("EXCP_DATABASE_ACCESS_ERROR");
        }

        // A query that runs but matches nothing gives an empty list, which callers take as "none".
        return items;
    }

    /// <summary>
    /// Retrieves a list of items based on multiple attributes and their values.
    /// </summary>
    /// <param name="attributes">The attribute names and values to filter by.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the list of items.</returns>
    /// <exception cref="DatabaseAccessException">Thrown when there is an error accessing the database.</exception>
    public async Task<List<T>> GetByAttributesAsync(Dictionary<string, string> attributes)
    {
        _logger.Debug("Entering GetByAttributesAsync for {EntityType} with Attributes {@Attributes}", typeof(T).Name, attributes);

        // Every key must name a model property, because each key is written into both the WHERE
        // clause and a parameter name. An empty dictionary passes this check but builds "WHERE "
        // with nothing after it. SQLite rejects that, and it surfaces below as
        // DatabaseAccessException.
        if (attributes.Keys.Any(key => !IsKnownColumn(key)))
        {
            _logger.Warning("Unknown attribute in {@Attributes} for {EntityType}.", attributes, typeof(T).Name);
            throw new DatabaseAccessException("EXCP_DATABASE_ACCESS_ERROR");
        }

        var items = new List<T>();

        try
        {
            using (var connection = new SQLiteConnection(_connectionString))
            {
                _logger.Debug("Attempting to open SQLite connection.");
                await connection.OpenAsync();
                _logger.Debug("SQLite connection opened successfully.");

                // Build a dynamic parameterized query for multiple attributes
                string whereClause = string.Join(" AND ", attributes.Keys.Select(key => $"{key} = @{key}"));
                string query = $"SELECT * FROM [{typeof(T).Name}] WHERE {whereClause}";

                _logger.Debug("Executing query: {Query} with parameters {@Attributes}", query, attributes);

                using (var command = connection.CreateCommand())
                {
                    command.CommandText = query;

                    // Add parameters for each attribute
                    foreach (var attribute in attributes)
                    {
                        _logger.Debug("Adding parameter @{ParameterName} with value {ParameterValue}", attribute.Key, attribute.Value);
                        command.Parameters.AddWithValue($"@{attribute.Key}", attribute.Value);
                    }

                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            _logger.Debug("Item found for {EntityType} with matching attributes {@Attributes}", typeof(T).Name, attributes);
                            T item = Activator.CreateInstance<T>();

                            foreach (var prop in typeof(T).GetProperties())
                            {
                                var value = reader[prop.Name];

                                // Handle DBNull values
                                if (value == DBNull.Value)
                                {
                                    _logger.Debug("Property {PropertyName} is null.", prop.Name);
                                    prop.SetValue(item, null);
                                }
                                // Convert boolean databases values
                                else if (prop.PropertyType == typeof(bool) || prop.PropertyType == typeof(bool?))
                                {
                                    if (value is string dbValue)
                                    {
                                        var boolValue = dbValue == "1";
                                        _logger.Debug("Converting string '{DbString}' to bool and setting property {PropertyName}.", dbValue, prop.Name);
                                        prop.SetValue(item, boolValue);
                                    }
                                }
                                // Convert into the property type
                                else
                                {
                                    value = Convert.ChangeType(value, Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType);
                                    _logger.Debug("Setting property {PropertyName} to {Value}.", prop.Name, value);
                                    prop.SetValue(item, value);
                                }
                            }
                            items.Add(item); // Add the retrieved item to the list
                            _logger.Debug("Item added to the result list.");
                        }
                    }
                }
            }
        }
        catch (SQLiteException ex)
        {
            _logger.Error(ex, "SQLite error occurred while trying to retrieve items for {EntityType} with attributes {@Attributes}", typeof(T).Name, attributes);
            throw new DatabaseAccessException("EXCP_DATABASE_ACCESS_ERROR");
        }

        // As with the single attribute lookup, zero matches give an empty list.
        return items;
    }

    /// <summary>
    /// Appends a new item to the SQLite database.
    /// </summary>
    /// <param name="item">The item to append.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains true if the item was successfully appended; otherwise, false.</returns>
    public async Task<bool> AppendAsync(T item)
    {
        _logger.Debug("Entering AppendAsync for {EntityType}.", typeof(T).Name);
        try
        {
            using (var connection = new SQLiteConnection(_connectionString))
            {
                await connection.OpenAsync();
                _logger.Debug("SQLite connection opened successfully for AppendAsync.");

                // Every property becomes a column, including Id, so the key is inserted as given
                // by the item. For Id, Name and Active, this builds "INSERT INTO X (Id, Name,
                // Active) VALUES (@Id, @Name, @Active)". Values are bound by parameter name, so
                // the order of the two property lists does not have to line up.
                var columns = string.Join(", ", typeof(T).GetProperties().Select(p => p.Name));
                var parameters = string.Join(", ", typeof(T).GetProperties().Select(p => "@" + p.Name));
                var query = $"INSERT INTO [{typeof(T).Name}] ({columns}) VALUES ({parameters})";

                using (var command = connection.CreateCommand())
                {
                    command.CommandText = query;

                    foreach (var prop in typeof(T).GetProperties())
                    {
                        var value = prop.GetValue(item);

                        // Gestion des valeurs NULL
                        if (value == null)
                        {
                            _logger.Debug("Setting parameter @{ParameterName} to NULL", prop.Name);
                            command.Parameters.Add(new SQLiteParameter("@" + prop.Name, DBNull.Value));
                        }
                        // Gestion des valeurs booléennes
                        else if (prop.PropertyType == typeof(bool))
                        {
                            // Flags are stored as the one-character texts "1" and "0" (a char would
                            // be bound as its code, "49"). The readers map "1" back to true.
                            var charValue = (bool)value ? "1" : "0";
                            _logger.Debug("Setting parameter @{ParameterName} with boolean value: {BoolValue}", prop.Name, charValue);
                            command.Parameters.Add(new SQLiteParameter("@" + prop.Name, charValue));
                        }
                        else
                        {
                            _logger.Debug("Setting parameter @{ParameterName} with value: {Value}", prop.Name, value);
                            command.Parameters.Add(new SQLiteParameter("@" + prop.Name, value));
                        }
                    }

                    var rowsAffected = await command.ExecuteNonQueryAsync();
                    _logger.Debug("AppendAsync executed successfully, affected rows: {AffectedRows}.", rowsAffected);

                    // A single insert either adds one row or throws, so false here would only come
                    // from zero affected rows without an error.
                    return rowsAffected > 0;
                }
            }
        }
        catch (SQLiteException dbEx)
        {
            // Logging the whole item with {@Item} writes every property value of the model into
            // the log.
            _logger.Error(dbEx, "Database access error occurred while appending item: {@Item}", item);
            throw new DatabaseAccessException("EXCP_DATABASE_ACCESS_ERROR");
        }
    }

    /// <summary>
    /// Appends multiple items to the SQLite database.
    /// </summary>
    /// <param name="items">The items to append.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains true if all items were successfully appended; otherwise, false.</returns>
    public async Task<bool> AppendAllAsync(IEnumerable<T> items)
    {
        // Count() walks the sequence once just for this log line, and the loop below walks it
        // again. A lazily built sequence is therefore evaluated twice.
        _logger.Debug("Entering AppendAllAsync for {EntityType} with {ItemCount} items.", typeof(T).Name, items.Count());

        try
        {
            using (var connection = new SQLiteConnection(_connectionString))
            {
                await connection.OpenAsync();
                _logger.Debug("SQLite connection opened successfully for AppendAllAsync.");

                using (var transaction = await connection.BeginTransactionAsync())
                {
                    _logger.Debug("Transaction started for appending items.");

                    var columns = string.Join(", ", typeof(T).GetProperties().Select(p => p.Name));
                    var parameters = string.Join(", ", typeof(T).GetProperties().Select(p => "@" + p.Name));
                    var query = $"INSERT INTO [{typeof(T).Name}] ({columns}) VALUES ({parameters})";

                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = query;

                        foreach (var item in items)
                        {
                            // The parameters are added fresh for every item with Add. Clearing
                            // them first keeps one parameter per column instead of piling up
                            // copies from earlier items.
                            command.Parameters.Clear();

                            foreach (var prop in typeof(T).GetProperties())
                            {
                                var value = prop.GetValue(item);

                                // Gestion des valeurs NULL
                                if (value == null)
                                {
                                    command.Parameters.Add(new SQLiteParameter("@" + prop.Name, DBNull.Value));
                                    _logger.Debug("Setting parameter @{ParameterName} to NULL", prop.Name);
                                }
                                // Gestion des valeurs booléennes
                                else if (prop.PropertyType == typeof(bool))
                                {
                                    var charValue = (bool)value ? "1" : "0";
                                    command.Parameters.Add(new SQLiteParameter("@" + prop.Name, charValue));
                                    _logger.Debug("Setting parameter @{ParameterName} with boolean value: {BoolValue}", prop.Name, charValue);
                                }
                                else
                                {
                                    command.Parameters.Add(new SQLiteParameter("@" + prop.Name, value));
                                    _logger.Debug("Setting parameter @{ParameterName} with value: {Value}", prop.Name, value);
                                }
                            }

                            var rowsAffected = await command.ExecuteNonQueryAsync();
                            _logger.Debug("AppendAllAsync executed for item, affected rows: {AffectedRows}.", rowsAffected);
                            // If any insert reports no row, the whole batch is rolled back and
                            // false is returned, so either all items are stored or none are. An
                            // empty sequence runs no insert, commits, and returns true.
                            if (rowsAffected <= 0)
                            {
                                _logger.Warning("Failed to append an item during AppendAllAsync for {EntityType}.", typeof(T).Name);
                                await transaction.RollbackAsync();
                                return false;
                            }
                        }

                        // The commit happens only after every item has inserted a row. An
                        // exception before this point disposes the transaction uncommitted, and
                        // that rolls it back.
                        await transaction.CommitAsync();
                        _logger.Debug("Transaction committed successfully for AppendAllAsync.");
                    }

                    _logger.Information("All items appended successfully for {EntityType}.", typeof(T).Name);
                    return true;
                }
            }
        }
        catch (SQLiteException dbEx)
        {
            _logger.Error(dbEx, "Database access error occurred while appending items.");
            throw new DatabaseAccessException("EXCP_DATABASE_ACCESS_ERROR");
        }
    }

    /// <summary>
    /// Writes all items to the SQLite database, replacing existing items.
    /// </summary>
    /// <param name="items">The items to write.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains true if all items were successfully written; otherwise, false.</returns>
    public async Task<bool> WriteAllAsync(IEnumerable<T> items)
    {
        // As in AppendAllAsync, Count() evaluates the sequence here and again in the insert loop.
        _logger.Debug("Entering WriteAllAsync for {EntityType} with {ItemCount} items.", typeof(T).Name, items.Count());

        try
        {
            using (var connection = new SQLiteConnection(_connectionString))
            {
                await connection.OpenAsync();
                _logger.Debug("SQLite connection opened successfully for WriteAllAsync.");

                // The delete and all the inserts share one transaction, so the old rows are
                // removed only if every insert succeeds. If an insert throws, the transaction is
                // disposed without a commit, which rolls back and leaves the previous rows in
                // place. An empty sequence commits an empty table and returns true.
                using (var transaction = await connection.BeginTransactionAsync())
                {
                    _logger.Debug("Transaction started for bulk insert.");

                    // Delete all existing rows
                    var deleteQuery = $"DELETE FROM [{typeof(T).Name}]";
                    using (var deleteCommand = connection.CreateCommand())
                    {
                        deleteCommand.CommandText = deleteQuery;
                        await deleteCommand.ExecuteNonQueryAsync();
                        _logger.Debug("Table cleared successfully in WriteAllAsync for {EntityType}.", typeof(T).Name);
                    }

                    // Prepare the SQL insert command once
                    var columns = string.Join(", ", typeof(T).GetProperties().Select(p => p.Name));
                    var parameters = string.Join(", ", typeof(T).GetProperties().Select(p => "@" + p.Name));
                    var insertQuery = $"INSERT INTO [{typeof(T).Name}] ({columns}) VALUES ({parameters})";

                    using (var insertCommand = connection.CreateCommand())
                    {
                        insertCommand.CommandText = insertQuery;

                        // Create parameters for each property once
                        foreach (var prop in typeof(T).GetProperties())
                        {
                            var parameter = insertCommand.CreateParameter();
                            parameter.ParameterName = "@" + prop.Name;
                            insertCommand.Parameters.Add(parameter);
                        }

                        // Unlike AppendAllAsync, the affected row count is not checked, so the
                        // result is true whenever no exception escapes.
                        foreach (var item in items)
                        {
                            // Update the parameter values for each item
                            foreach (var prop in typeof(T).GetProperties())
                            {
                                var parameter = insertCommand.Parameters["@" + prop.Name];
                                var value = prop.GetValue(item);

                                // Handle NULL values
                                if (value == null)
                                {
                                    parameter.Value = DBNull.Value;
                                    _logger.Debug("Setting parameter @{ParameterName} to NULL", prop.Name);
                                }
                                // Handle boolean properties
                                else if (prop.PropertyType == typeof(bool))
                                {
                                    // Flags are bound as the texts "1" and "0", as in the
                                    // other write methods.
                                    var charValue = (bool)value ? "1" : "0";
                                    parameter.Value = charValue;
                                }
                                else
                                {
                                    parameter.Value = value;
                                }
                            }

                            // Execute insertion for each item
                            await insertCommand.ExecuteNonQueryAsync();
                        }

                        await transaction.CommitAsync();
                        _logger.Debug("Transaction committed successfully for WriteAllAsync.");
                    }

                    _logger.Information("All items written successfully for {EntityType}.", typeof(T).Name);
                    return true;
                }
            }
        }
        catch (SQLiteException dbEx)
        {
            _logger.Error(dbEx, "Database access error occurred while writing items.");
            throw new DatabaseAccessException("EXCP_DATABASE_ACCESS_ERROR");
        }
    }


    /// <summary>
    /// Updates an existing item in the SQLite database.
    /// </summary>
    /// <param name="item">The item to update.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains true if the item was successfully updated; otherwise, false.</returns>
    public async Task<bool> UpdateAsync(T item, string idName)
    {
        _logger.Debug("Entering UpdateAsync for {EntityType}.", typeof(T).Name);
        // idName is written into the query text, so it must name a model property.
        if (!IsKnownColumn(idName))
        {
            _logger.Warning("Unknown attribute {AttributeName} for {EntityType}.", idName, typeof(T).Name);
            throw new DatabaseAccessException("EXCP_DATABASE_ACCESS_ERROR");
        }
        try
        {
            using (var connection = new SQLiteConnection(_connectionString))
            {
                await connection.OpenAsync();
                _logger.Debug("SQLite connection opened successfully for UpdateAsync.");

                // The key is read from the property that idName names, ignoring case; the check
                // above makes sure there is one.
                var idProperty = typeof(T).GetProperty(idName, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance)!;
                var id = idProperty.GetValue(item);
                // The key is left out of SET, so an update never changes it. It is bound
                // separately below as the WHERE value. For a model with Id, Name and Active, this
                // gives "Name = @Name, Active = @Active".
                var setClause = string.Join(", ", typeof(T).GetProperties()
                    .Where(p => p != idProperty) // Exclude the key from update
                    .Select(p => $"{p.Name} = @{p.Name}"));

                var query = $"UPDATE [{typeof(T).Name}] SET {setClause} WHERE {idProperty.Name} = @Id";

                using (var command = connection.CreateCommand())
                {
                    command.CommandText = query;

                    foreach (var prop in typeof(T).GetProperties())
                    {
                        if (prop != idProperty)
                        {
                            var value = prop.GetValue(item);

                            // Gestion des valeurs NULL
                            if (value == null)
                            {
                                _logger.Debug("Setting parameter @{ParameterName} to NULL", prop.Name);
                                command.Parameters.Add(new SQLiteParameter("@" + prop.Name, DBNull.Value));
                            }
                            // Gestion des valeurs booléennes
                            else if (prop.PropertyType == typeof(bool))
                            {
                                var charValue = (bool)value ? "1" : "0";
                                _logger.Debug("Setting parameter @{ParameterName} with boolean value: {BoolValue}", prop.Name, charValue);
                                command.Parameters.Add(new SQLiteParameter("@" + prop.Name, charValue));
                            }
                            else
                            {
                                _logger.Debug("Setting parameter @{ParameterName} with value: {Value}", prop.Name, value);
                                command.Parameters.Add(new SQLiteParameter("@" + prop.Name, value));
                            }
                        }
                    }
                    // This is added after the loop because the loop skips the key. Without this
                    // line @Id would have no binding.
                    command.Parameters.AddWithValue("@Id", id ?? DBNull.Value);

                    var rowsAffected = await command.ExecuteNonQueryAsync();
                    _logger.Debug("UpdateAsync executed successfully, affected rows: {AffectedRows}.", rowsAffected);

                    // A false result means no row matched the key. A SQL failure throws instead.
                    return rowsAffected > 0;
                }
            }
        }
        catch (SQLiteException ex)
        {
            _logger.Error(ex, "Database access error occurred while appending item: {@Item}", item);
            throw new DatabaseAccessException("EXCP_DATABASE_ACCESS_ERROR");
        }

    }

    /// <summary>
    /// Deletes an item from the SQLite database using the specified attribute.
    /// </summary>
    /// <param name="attributeName">The name of the attribute to use for the deletion.</param>
    /// <param name="attributeValue">The value of the attribute to use for the deletion.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains true if the item was successfully deleted; otherwise, false.</returns>
    public async Task<bool> DeleteAsync(string attributeName, string attributeValue)
    {
        // A null or empty name or value returns false without touching the database. An empty
        // string can therefore never be used to match rows.
        if (string.IsNullOrEmpty(attributeName) || string.IsNullOrEmpty(attributeValue))
        {
            _logger.Warning("Attribute name or value is null or empty in DeleteAsync.");
            return false;
        }

        _logger.Debug("Entering DeleteAsync for {EntityType} where {AttributeName} = {AttributeValue}.", typeof(T).Name, attributeName, attributeValue);

        // This runs after the empty check above. An empty name returns false, while a non-empty
        // unknown name throws.
        if (!IsKnownColumn(attributeName))
        {
            _logger.Warning("Unknown attribute {AttributeName} for {EntityType}.", attributeName, typeof(T).Name);
            throw new DatabaseAccessException("EXCP_DATABASE_ACCESS_ERROR");
        }

        try
        {
            using (var connection = new SQLiteConnection(_connectionString))
            {
                await connection.OpenAsync();
                _logger.Debug("SQLite connection opened successfully for DeleteAsync.");

                // Every row whose column equals the value is removed, not just one. The result is
                // true when at least one row went.
                var query = $"DELETE FROM [{typeof(T).Name}] WHERE {attributeName} = @{attributeName}";

                using (var command = connection.CreateCommand())
                {
                    command.CommandText = query;
                    // The parameter name is built with the same "@" prefix as the query text. The
                    // two must stay identical for the value to bind.
                    command.Parameters.AddWithValue(String.Concat("@", attributeName), attributeValue);

                    var rowsAffected = await command.ExecuteNonQueryAsync();
                    _logger.Debug("DeleteAsync executed successfully, affected rows: {AffectedRows}.", rowsAffected);

                    return rowsAffected > 0;
                }
            }
        }
        catch (SQLiteException dbEx)
        {
            _logger.Error(dbEx, "Database access error occurred while deleting item with {AttributeName} = {AttributeValue}", attributeName, attributeValue);
            throw new DatabaseAccessException("EXCP_DATABASE_ACCESS_ERROR");
        }
    }

    /// <summary>
    /// Checks that a name matches a property of the model, so it can be used as a column name.
    /// </summary>
    /// <param name="name">The name to check.</param>
    /// <returns>True if the name is a property of the model; otherwise, false.</returns>
    private static bool IsKnownColumn(string name)
    {
        // This check is what lets the callers put a name straight into SQL text rather than bind
        // it. Only a name equal to a model property, ignoring case, gets through; null or empty is
        // rejected. A name that passes keeps the caller's casing, which SQLite accepts because
        // column names match without regard to case.
        return !string.IsNullOrEmpty(name)
            && typeof(T).GetProperties().Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
    }
}
