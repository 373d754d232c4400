/*
 * Maps an entity class onto a SQL Server table of the same name. Reads turn rows into new
 * instances by reflection, and writes send instances back as parameterized INSERT, UPDATE and
 * DELETE statements. Each public method opens its own SqlConnection from the stored connection
 * string, builds its SQL from typeof(T).Name and the property names, and disposes the connection
 * before it returns, so calls share no database state. Reads convert each column to its property's
 * type, and bool columns are read as the text "1". Writes send bool properties as "1" or "0" to
 * match. A SqlException is logged and replaced by a DatabaseAccessException that carries a message
 * key.
 */
using Serilog;
using System.Data.SqlClient;
using System.Reflection;
using iDeal.Api.Common.Exceptions;

namespace iDeal.Api.Data.Access
{
    /// <summary>
    /// T must have a public parameterless constructor, because rows are built with
    /// Activator.CreateInstance&lt;T&gt;. Its public properties are used as the column list, so the
    /// reads and inserts need a column named after each property.
    /// </summary>
    public class MsSqlContext<T>: IDataContext<T> where T : class
    {
        /// <summary>
        /// Each method opens a new connection from this string, and no connection is kept between
        /// calls.
        /// </summary>
        private readonly string _connectionString;
        private readonly ILogger _logger;

        /// <summary>
        /// Stores the connection string as given. Nothing connects until a method is called.
        /// </summary>
        public MsSqlContext(ILogger logger, string connectionString)
        {
            _connectionString = connectionString;
            // ForContext tags every event from this instance with the closed generic type as its
            // source context.
            _logger = logger.ForContext<MsSqlContext<T>>();
        }

        /// <summary>
        /// Wraps a caller-given column name in square brackets and doubles any closing bracket
        /// inside it, so the server reads it as one identifier. For example, Order]Id becomes
        /// [Order]]Id]. The table name from typeof(T).Name is bracketed inline and does not pass
        /// through this step.
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Reads every row of the table into a list, filling each new item property by property. An
        /// empty table gives an empty list, and the whole result is held in memory before it is
        /// returned.
        /// </summary>
        public async Task<List<T>> GetAllAsync()
        {
            _logger.Debug("Entering GetAllAsync for {EntityType}", typeof(T).Name);
            var items = new List<T>();

            try
            {
                using (var connection = new SqlConnection(_connectionString))
                {
                    _logger.Debug("Attempting to open SQL connection.");
                    await connection.OpenAsync();
                    _logger.Debug("SQL connection opened successfully.");
                    // The table name is the simple class name, so an entity class Customer reads
                    // table [Customer].
                    var query = $"SELECT * FROM [{typeof(T).Name}]";
                    _logger.Debug("Executing query: {Query}", query);

                    using (var command = new SqlCommand(query, connection))
                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // A fresh instance is made for each row, so no values carry over from
                            // the previous row.
                            var item = Activator.CreateInstance<T>();
                            foreach (var prop in typeof(T).GetProperties())
                            {
                                // The reader indexer throws IndexOutOfRangeException when no
                                // column has this name. That is not a SqlException, so the handler
                                // below does not catch it and it reaches the caller unchanged.
                                var value = reader[prop.Name];
                                if (value == DBNull.Value)
                                {
                                    _logger.Debug("Property {PropertyName} is null.", prop.Name);
                                    // A NULL column sets the property to null. For a non-nullable
                                    // value-type property, reflection stores that type's default
                                    // instead.
                                    prop.SetValue(item, null);
                                }
                                else if (prop.PropertyType == typeof(bool) || prop.PropertyType == typeof(bool?))
                                {
                                    // Only text values are mapped here: "1" gives true, and any
                                    // other text, "0" included, gives false.
                                    if (value is string s)
                                    {
                                        var boolValue = s == "1";
                                        prop.SetValue(item, boolValue);
                                    }
                                }
                                else
                                {
                                    // ChangeType cannot target Nullable<T> itself, so an int?
                                    // property uses int as the target. For example, an INT column
                                    // holding 5 read into a long? property becomes 5L before it is
                                    // assigned.
                                    var convertedValue = Convert.ChangeType(value, Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType);
                                    _logger.Debug("Setting property {PropertyName} to {Value}.", prop.Name, convertedValue);
                                    prop.SetValue(item, convertedValue);
                                }
                            }
                            _logger.Debug("Adding item of type {EntityType} to list.", typeof(T).Name);
                            items.Add(item);
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                _logger.Error(ex, "SQL error occurred while trying to retrieve items for {EntityType}.", typeof(T).Name);
                // The SqlException appears only in the log. Callers get the message key, with no
                // inner exception attached.
                throw new DatabaseAccessException("EXCP_DATABASE_ACCESS_ERROR");
            }

            return items;
        }

        /// <summary>
        /// Returns the row whose idName column equals id, or throws ItemNotFoundException when no
        /// row matches.
        /// </summary>
        public async Task<T> GetByIdAsync(int id, string idName)
        {
            _logger.Debug("Entering GetByIdAsync method to retrieve {EntityType} with Id: {Id}", typeof(T).Name, id);

            // Created before the query. If no row matches, it is set to null and reported as
            // ItemNotFoundException below.
            var item = Activator.CreateInstance<T>();

            try
            {
                using (var connection = new SqlConnection(_connectionString))
                {
                    _logger.Debug("Opening database connection for {EntityType}.", typeof(T).Name);
                    await connection.OpenAsync();

                    // The table comes from the type, the column comes from idName through
                    // QuoteIdentifier, and the id travels as a parameter. For example, idName Id
                    // with id 7 runs WHERE [Id] = @Id with @Id set to 7.
                    var query = $"SELECT * FROM [{typeof(T).Name}] WHERE {QuoteIdentifier(idName)} = @Id";
                    _logger.Debug("Executing query: {Query} with parameter @Id = {Id}", query, id);

                    using (var command = new SqlCommand(query, connection))
                    {

                        command.Parameters.Add(new SqlParameter("@Id", id));
                        using var reader = await command.ExecuteReaderAsync();

                        _logger.Debug("Query executed successfully for {EntityType} with Id: {Id}.", typeof(T).Name, id);

                        // The reader is advanced once, so if several rows match, only the first
                        // one read fills the item.
                        bool hasRow = await reader.ReadAsync();

                        if (hasRow)
                        {
                            _logger.Debug("Record found for {EntityType} with Id: {Id}.", typeof(T).Name, id);
                            foreach (var prop in typeof(T).GetProperties())
                            {
                                // This uses the same column-to-property mapping as GetAllAsync,
                                // including the "1" text rule for bool properties.
                                var value = reader[prop.Name];
                                if (value == DBNull.Value)
                                    prop.SetValue(item, null);
                                else if (prop.PropertyType == typeof(bool) || prop.PropertyType == typeof(bool?))
                                {
                                    if (value is string s)
                                    {
                                        var boolValue = s == "1";
                                        prop.SetValue(item, boolValue);
                                    }
                                }
                                else
                                {
                                    var convertedValue = Convert.ChangeType(value, Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType);
                                    prop.SetValue(item, convertedValue);
                                }
                            }
                        }
                        else
                        {
                            _logger.Warning("No record found for {EntityType} with Id: {Id}.", typeof(T).Name, id);
                            item = null;
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                _logger.Error(ex, "SQL error occurred while retrieving {EntityType} with Id: {Id}.", typeof(T).Name, id);
                throw new DatabaseAccessException("EXCP_DATABASE_ACCESS_ERROR");
            }

            // This check sits after the try block, so ItemNotFoundException reaches the caller
            // directly and is never reported as a database error.
            if (item == null)
                throw new ItemNotFoundException("EXCP_ITEM_NOT_FOUND");

            return item;
        }

        /// <summary>
        /// Returns every row whose column equals the value, with the value sent as a string
        /// parameter. An empty result gives an empty list, as GetAllAsync does.
        /// </summary>
        public async Task<List<T>> GetByAttributeAsync(string name, string value)
        {
            var items = new List<T>();

            try
            {
                using (var connection = new SqlConnection(_connectionString))
                {
                    _logger.Debug("Opening database connection for GetByAttributeAsync with {Name} = {Value}", name, value);
                    await connection.OpenAsync();

                    // @Value is a string parameter, and SQL Server converts it when the column has
                    // another type. A value the server cannot convert fails as a SqlException and
                    // ends as a DatabaseAccessException.
                    var query = $"SELECT * FROM [{typeof(T).Name}] WHERE {QuoteIdentifier(name)} = @Value";

                    using (var command = new SqlCommand(query, connection))
                    {
                        command.Parameters.Add(new SqlParameter("@Value", value));
                        using var reader = await command.ExecuteReaderAsync();

                        while (await reader.ReadAsync())
                        {
                            var item = Activator.CreateInstance<T>();

                            foreach (var prop in typeof(T).GetProperties())
                            {
                                // This uses the same column-to-property mapping as GetAllAsync, so
                                // every property still needs a column of its name in the result.
                                var val = reader[prop.Name];
                                if (val == DBNull.Value)
                                {
                                    prop.SetValue(item, null);
                                }
                                else if (prop.PropertyType == typeof(bool) || prop.PropertyType == typeof(bool?))
                                {
                                    if (val is string s)
                                    {
                                        var boolValue = s == "1";
                                        prop.SetValue(item, boolValue);
                                    }
                                }
                                else
                                {
                                    val = Convert.ChangeType(val, Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType);
                                    prop.SetValue(item, val);
                                }
                            }

                            items.Add(item);
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                _logger.Error(ex, "Database access error occurred while executing GetByAttributeAsync with {Name} = {Value}", name, value);
                throw new DatabaseAccessException("EXCP_DATABASE_ACCESS_ERROR");
            }

            return items;
        }

        /// <summary>
        /// Returns every row that matches all the pairs in attributes at once, joined with AND.
        /// Each value is sent as a string parameter, and no matches give an empty list.
        /// </summary>
        public async Task<List<T>> GetByAttributesAsync(Dictionary<string, string> attributes)
        {
            var items = new List<T>();

            try
            {
                using (var connection = new SqlConnection(_connectionString))
                {
                    _logger.Debug("Opening database connection for GetByAttributesAsync with attributes: {@Attributes}", attributes);
                    await connection.OpenAsync();

                    // Keys are numbered by position, so Name = Ann and City = Oslo give [Name] =
                    // @p0 AND [City] = @p1. An empty dictionary leaves WHERE with no condition,
                    // which the server rejects as a SqlException, so it ends as a
                    // DatabaseAccessException.
                    var whereClause = string.Join(" AND ", attributes.Keys.Select((key, index) => $"{QuoteIdentifier(key)} = @p{index}"));
                    var query = $"SELECT * FROM [{typeof(T).Name}] WHERE {whereClause}";

                    using (var command = new SqlCommand(query, connection))
                    {
                        // Values are numbered by a counter over the same dictionary, so @p0 here
                        // pairs with the first key used in the WHERE text. Both walks must see the
                        // dictionary unchanged to stay aligned.
                        var parameterIndex = 0;
                        foreach (var attribute in attributes)
                        {
                            command.Parameters.Add(new SqlParameter($"@p{parameterIndex++}", attribute.Value));
                        }

                        using var reader = await command.ExecuteReaderAsync();

                        while (await reader.ReadAsync())
                        {
                            var item = Activator.CreateInstance<T>();

                            foreach (var prop in typeof(T).GetProperties())
                            {
                                var val = reader[prop.Name];
                                if (val == DBNull.Value)
                                {
                                    prop.SetValue(item, null);
                                }
                                else if (prop.PropertyType == typeof(bool) || prop.PropertyType == typeof(bool?))
                                {
                                    if (val is string s)
                                    {
                                        var boolValue = s == "1";
                                        prop.SetValue(item, boolValue);
                                    }
                                }
                                else
                                {
                                    val = Convert.ChangeType(val, Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType);
                                    prop.SetValue(item, val);
                                }
                            }

                            items.Add(item);
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                _logger.Error(ex, "Database access error occurred while executing GetByAttributesAsync with attributes: {@Attributes}", attributes);
                throw new DatabaseAccessException("EXCP_DATABASE_ACCESS_ERROR");
            }

            return items;
        }

        /// <summary>
        /// Inserts one row with a column for every public property. Returns true when the server
        /// reports at least one affected row.
        /// </summary>
        public async Task<bool> AppendAsync(T item)
        {
            try
            {
                using (var connection = new SqlConnection(_connectionString))
                {
                    _logger.Debug("Opening database connection to append item: {@Item}", item);
                    await connection.OpenAsync();

                    // Columns and parameter names both come from the property names, so each
                    // property Name pairs with a parameter @Name. For example, a Customer with Id
                    // and Name gives INSERT INTO [Customer] ([Id], [Name]) VALUES (@Id, @Name).
                    var columns = string.Join(", ", typeof(T).GetProperties().Select(p => $"[{p.Name}]"));
                    var values = string.Join(", ", typeof(T).GetProperties().Select(p => $"@{p.Name}"));
                    var query = $"INSERT INTO [{typeof(T).Name}] ({columns}) VALUES ({values})";

                    using (var command = new SqlCommand(query, connection))
                    {
                        foreach (var prop in typeof(T).GetProperties())
                        {
                            var value = prop.GetValue(item);
                            if (value == null)
                            {
                                // A null property is sent as DBNull.Value, because SqlClient
                                // treats a parameter whose value is null as not supplied and the
                                // insert would then fail.
                                command.Parameters.Add(new SqlParameter($"@{prop.Name}", DBNull.Value));
                            }
                            else if (prop.PropertyType == typeof(bool))
                            {
                                // Written as the text "1" or "0" (SqlClient has no mapping for a
                                // char) to match the read side, which compares against "1". Only properties declared as bool
                                // take this path.
                                command.Parameters.Add(new SqlParameter($"@{prop.Name}", (bool)value ? "1" : "0"));
                            }
                            else
                            {
                                command.Parameters.Add(new SqlParameter($"@{prop.Name}", value));
                            }
                        }

                        var result = await command.ExecuteNonQueryAsync();
                        // ExecuteNonQueryAsync returns the affected row count, or -1 when SET
                        // NOCOUNT ON is in effect, and in that case this method returns false.
                        return result > 0;
                    }
                }
            }
            catch (SqlException ex)
            {
                _logger.Error(ex, "Database access error occurred while appending item: {@Item}", item);
                throw new DatabaseAccessException("EXCP_DATABASE_ACCESS_ERROR");
            }
        }

        /// <summary>
        /// Inserts the items one at a time over a single connection, reusing one command, and
        /// returns false at the first insert that affects no row. No transaction is used, so rows
        /// inserted before that point stay in the table. An empty sequence inserts nothing and
        /// returns true.
        /// </summary>
        public async Task<bool> AppendAllAsync(IEnumerable<T> items)
        {
            _logger.Debug("Entering AppendAllAsync for {EntityType} with {ItemCount} items.", typeof(T).Name, items.Count());
            try
            {
                using (var connection = new SqlConnection(_connectionString))
                {
                    await connection.OpenAsync();
                    _logger.Debug("SQL Server connection opened successfully for AppendAllAsync.");
                    var columns = string.Join(", ", typeof(T).GetProperties().Select(p => $"[{p.Name}]"));
                    var values = string.Join(", ", typeof(T).GetProperties().Select(p => $"@{p.Name}"));
                    var query = $"INSERT INTO [{typeof(T).Name}] ({columns}) VALUES ({values})";

                    using (var command = new SqlCommand(query, connection))
                    {
                        foreach (var item in items)
                        {
                            // The command is reused, so the previous item's parameters are removed
                            // first. Without this, the second item would add parameter names
                            // already present.
                            command.Parameters.Clear();
                            foreach (var prop in typeof(T).GetProperties())
                            {
                                var value = prop.GetValue(item);
                                if (value == null)
                                {
                                    command.Parameters.Add(new SqlParameter($"@{prop.Name}", DBNull.Value));
                                }
                                else if (prop.PropertyType == typeof(bool))
                                {
                                    // This uses the same "1"/"0" text form as AppendAsync, so
                                    // these rows read back through the bool branch of the read
                                    // methods.
                                    command.Parameters.Add(new SqlParameter($"@{prop.Name}", (bool)value ? "1" : "0"));
                                }
                                else
                                {
                                    command.Parameters.Add(new SqlParameter($"@{prop.Name}", value));
                                }
                            }

                            var result = await command.ExecuteNonQueryAsync();
                            _logger.Debug("AppendAllAsync executed for item, affected rows: {AffectedRows}.", result);
                            if (result <= 0)
                            {
                                _logger.Warning("Failed to append an item during AppendAllAsync for {EntityType}.", typeof(T).Name);
                                return false;
                            }
                        }
                    }
                    _logger.Information("All items appended successfully for {EntityType}.", typeof(T).Name);
                    return true;
                }
            }
            catch (SqlException ex)
            {
                _logger.Error(ex, "Database access error occurred while appending items.");
                throw new DatabaseAccessException("EXCP_DATABASE_ACCESS_ERROR");
            }
        }

        /// <summary>
        /// Replaces the whole table by truncating it and then inserting the items one by one, as
        /// AppendAllAsync does. No transaction wraps the two steps. If an insert fails or affects
        /// no row, the truncate stays in effect and the table keeps only the items inserted before
        /// it. An empty sequence leaves the table empty and returns true.
        /// </summary>
        public async Task<bool> WriteAllAsync(IEnumerable<T> items)
        {
            _logger.Debug("Entering WriteAllAsync for {EntityType} with {ItemCount} items.", typeof(T).Name, items.Count());
            try
            {
                using (var connection = new SqlConnection(_connectionString))
                {
                    await connection.OpenAsync();
                    _logger.Debug("SQL Server connection opened successfully for WriteAllAsync.");

                    // TRUNCATE removes every row before the first insert runs, and it runs even
                    // when items is empty.
                    var truncateQuery = $"TRUNCATE TABLE [{typeof(T).Name}]";
                    using (var truncateCommand = new SqlCommand(truncateQuery, connection))
                    {
                        await truncateCommand.ExecuteNonQueryAsync();
                        _logger.Debug("Table truncated successfully in WriteAllAsync for {EntityType}.", typeof(T).Name);
                    }

                    var columns = string.Join(", ", typeof(T).GetProperties().Select(p => $"[{p.Name}]"));
                    var values = string.Join(", ", typeof(T).GetProperties().Select(p => $"@{p.Name}"));
                    var insertQuery = $"INSERT INTO [{typeof(T).Name}] ({columns}) VALUES ({values})";

                    using (var insertCommand = new SqlCommand(insertQuery, connection))
                    {
                        foreach (var item in items)
                        {
                            // The parameters are cleared for each item, because the same command
                            // object carries every insert.
                            insertCommand.Parameters.Clear();
                            foreach (var prop in typeof(T).GetProperties())
                            {
                                var value = prop.GetValue(item);
                                if (value == null)
                                {
                                    insertCommand.Parameters.Add(new SqlParameter($"@{prop.Name}", DBNull.Value));
                                }
                                else if (prop.PropertyType == typeof(bool))
                                {
                                    insertCommand.Parameters.Add(new SqlParameter($"@{prop.Name}", (bool)value ? "1" : "0"));
                                }
                                else
                                {
                                    insertCommand.Parameters.Add(new SqlParameter($"@{prop.Name}", value));
                                }
                            }

                            var result = await insertCommand.ExecuteNonQueryAsync();
                            _logger.Debug("WriteAllAsync executed for item, affected rows: {AffectedRows}.", result);
                            if (result <= 0)
                            {
                                _logger.Warning("Failed to write an item during WriteAllAsync for {EntityType}.", typeof(T).Name);
                                return false;
                            }
                        }
                    }
                    _logger.Information("All items written successfully for {EntityType}.", typeof(T).Name);
                    return true;
                }
            }
            catch (SqlException ex)
            {
                _logger.Error(ex, "Database access error occurred while writing items.");
                throw new DatabaseAccessException("EXCP_DATABASE_ACCESS_ERROR");
            }
        }

        /// <summary>
        /// Matches the row on the property and column that idName names, and overwrites every other column,
        /// nulls included. Returns false when no row matched.
        /// </summary>
        public async Task<bool> UpdateAsync(T item, string idName)
        {
            try
            {
                using (var connection = new SqlConnection(_connectionString))
                {
                    _logger.Debug("Opening database connection to update item: {@Item}", item);
                    await connection.OpenAsync();

                    // If T has no property named idName, this is null and @Id becomes NULL. "= NULL"
                    // matches no row, so the update returns false.
                    var idProperty = typeof(T).GetProperty(idName, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);
                    // idValue is read from the key property before the SET list is built. The key
                    // property is left out of SET, so only the other columns are written.
                    var idValue = idProperty?.GetValue(item);
                    // PropertyInfo equality keeps the key out of SET. For example, with idName id
                    // and properties Id, Name and Active, the clause is [Name] = @Name, [Active] =
                    // @Active and the filter is WHERE [id] = @Id.
                    var setClause = string.Join(", ", typeof(T).GetProperties().Where(p => p != idProperty)
                        .Select(p => $"[{p.Name}] = @{p.Name}"));
                    var query = $"UPDATE [{typeof(T).Name}] SET {setClause} WHERE {QuoteIdentifier(idName)} = @Id";

                    using (var command = new SqlCommand(query, connection))
                    {
                        foreach (var prop in typeof(T).GetProperties())
                        {
                            // This is the same filter as the SET list, so each parameter added
                            // here has a placeholder in the statement.
                            if (prop != idProperty)
                            {
                                var value = prop.GetValue(item);
                                if (value == null)
                                {
                                    command.Parameters.Add(new SqlParameter($"@{prop.Name}", DBNull.Value));
                                }
                                else if (prop.PropertyType == typeof(bool))
                                {
                                    command.Parameters.Add(new SqlParameter($"@{prop.Name}", (bool)value ? "1" : "0"));
                                }
                                else
                                {
                                    command.Parameters.Add(new SqlParameter($"@{prop.Name}", value));
                                }
                            }
                        }

                        // The key value is always sent under the fixed name @Id, whatever idName
                        // is.
                        command.Parameters.Add(new SqlParameter("@Id", idValue ?? DBNull.Value));

                        var result = await command.ExecuteNonQueryAsync();
                        // Returns true when at least one row was updated. If the key column is not
                        // unique, more than one row can change.
                        return result > 0;
                    }
                }
            }
            catch (SqlException ex)
            {
                _logger.Error(ex, "Database access error occurred while updating item: {@Item}", item);
                throw new DatabaseAccessException("EXCP_DATABASE_ACCESS_ERROR");
            }
        }

        /// <summary>
        /// Deletes every row whose named column equals the value. Returns true when at least one
        /// row was removed.
        /// </summary>
        public async Task<bool> DeleteAsync(string attributeName, string attributeValue)
        {
            // A null or empty name or value returns false without opening a connection.
            if (string.IsNullOrEmpty(attributeName) || string.IsNullOrEmpty(attributeValue))
                return false;

            try
            {
                using (var connection = new SqlConnection(_connectionString))
                {
                    _logger.Debug("Opening database connection to delete item with {AttributeName} = {AttributeValue}", attributeName, attributeValue);
                    await connection.OpenAsync();

                    var query = $"DELETE FROM [{typeof(T).Name}] WHERE {QuoteIdentifier(attributeName)} = @Value";

                    using (var command = new SqlCommand(query, connection))
                    {
                        // The value is sent as a string, and the server converts it to compare
                        // with the column's type.
                        command.Parameters.Add(new SqlParameter("@Value", attributeValue));

                        var result = await command.ExecuteNonQueryAsync();
                        return result > 0;
                    }
                }
            }
            catch (SqlException ex)
            {
                _logger.Error(ex, "Database access error occurred while deleting item with {AttributeName} = {AttributeValue}", attributeName, attributeValue);
                throw new DatabaseAccessException("EXCP_DATABASE_ACCESS_ERROR");
            }
        }
    }
}
