/*
 * Maps a class T onto an Oracle table with exactly the class's name and reads and writes its rows
 * by reflection, treating each public property as a column of the same name. Every method opens
 * its own connection from the stored connection string, builds SQL text from the type name and
 * property or caller-supplied names, binds values as parameters, and disposes everything before
 * returning. Reads create one T per row, turn DBNull into null, map the string "1" to true for
 * bool properties and convert other values with Convert.ChangeType; writes send null as DBNull and
 * bool as '1' or '0'. Caller-supplied column names must pass IsValidIdentifier before they reach
 * the SQL text, and an OracleException is logged and rethrown as a DatabaseAccessException
 * carrying one fixed message key.
 */
using System.Data.Common;
using System.Reflection;
using System.Text.RegularExpressions;
using iDeal.Api.Common.Exceptions;
using Oracle.ManagedDataAccess.Client;
using Activator = System.Activator;


namespace iDeal.Api.Data.Access
{
    /// <summary>
    /// Oracle context for Generic type data access
    /// </summary>
    public class OracleContext<T> : IDataContext<T> where T : class
    {
        /// <summary>
        /// Static fields of a generic class exist once per constructed type, so each T gets its own
        /// compiled copy, shared by all of its instances. The pattern accepts a letter or
        /// underscore followed by letters, digits, _, $ or #: Customer_Id and ROW$1 match, while
        /// 1Id fails on its first character and Id = 1 fails on its spaces.
        /// </summary>
        private static readonly Regex IdentifierPattern = new Regex("^[A-Za-z_][A-Za-z0-9_$#]*$", RegexOptions.Compiled);

        /// <summary>
        /// Used unchanged to open a fresh connection in every method; no connection is kept between
        /// calls.
        /// </summary>
        private readonly string _connectionString;

        private readonly Serilog.ILogger _logger;

        public OracleContext(Serilog.ILogger logger, string connectionString)
        {
            _connectionString = connectionString;
            // ForContext attaches this class as the source context of every event written through
            // _logger. The call is made on logger, so a null logger throws here.
            _logger = logger.ForContext<OracleContext<T>>();
        }

        private static bool IsValidIdentifier(string name)
        {
            // Null and empty are rejected before the regex runs, so IsMatch is never handed null.
            return !string.IsNullOrEmpty(name) && IdentifierPattern.IsMatch(name);
        }

        /// <summary>
        /// Retrieve all items asynchronously
        /// </summary>
        /// <returns></returns>
        public async Task<List<T>> GetAllAsync()
        {
            // Stays empty when the table has no rows, and that empty list is what gets returned.
            var items = new List<T>();
            _logger.Debug("Entering GetAllAsync for {EntityType}.", typeof(T).Name);

            try
            {
                // Each using block disposes its object on exit, even when an exception leaves the
                // block, so the connection is closed before the catch below runs.
                using (var connection = new OracleConnection(_connectionString))
                {
                    await connection.OpenAsync();
                    _logger.Debug("Oracle connection opened successfully for GetAllAsync.");

                    // The class name is put in double quotes, which makes Oracle match it
                    // case-sensitively: a class Customer reads table "Customer", not CUSTOMER.
                    // There is no WHERE clause, so every row is read, in whatever order Oracle
                    // returns them.
                    var query = "SELECT * FROM \"" + typeof(T).Name + "\"";

                    using (var command = new OracleCommand(query, connection))
                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // CreateInstance<T> needs a public parameterless constructor on T.
                            // Every public property is then looked up as a column by name, so the
                            // SELECT * result must hold a column for each one.
                            var item = Activator.CreateInstance<T>();
                            foreach (var property in typeof(T).GetProperties())
                            {
                                var value = reader[property.Name];
                                // A database NULL becomes null on the property; for a nullable
                                // property such as int? that leaves it without a value.
                                if (value == DBNull.Value)
                                {
                                    _logger.Debug("Property {PropertyName} is NULL in database.", property.Name);
                                    property.SetValue(item, null);
                                    continue;
                                }
                                // Both bool and bool? come here. Only a string is converted: "1"
                                // gives true and any other string, such as "0" or "Y", gives
                                // false. A non-string value is skipped, leaving the property at
                                // whatever the constructor set.
                                if (property.PropertyType == typeof(bool) || property.PropertyType == typeof(bool?))
                                {
                                    if (value is string boolValue)
                                    {
                                        var converted = boolValue == "1";
                                        _logger.Debug("Setting property {PropertyName} to boolean value: {BoolValue}", property.Name, converted);
                                        property.SetValue(item, converted);
                                    }
                                    continue;
                                }
                                // The target is the property type, or for a nullable property its
                                // underlying type: a decimal 42 read for an int? property is
                                // converted with target int and stored as 42. A value that Convert
                                // cannot turn into the target throws an exception that is not an
                                // OracleException, so it passes the catch below unchanged.
                                value = Convert.ChangeType(value, Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType);
                                _logger.Debug("Setting property {PropertyName} with value: {Value}", property.Name, value);
                                property.SetValue(item, value);
                            }
                            items.Add(item);
                        }
                    }
                }

                _logger.Debug("GetAllAsync executed successfully, {ItemCount} items retrieved for {EntityType}.", items.Count, typeof(T).Name);
            }
            catch (OracleException ex)
            {
                // Only OracleException is caught. The original exception goes to the log, and
                // callers get a DatabaseAccessException with just the message key and no inner
                // exception.
                _logger.Error(ex, "SQL error occurred while trying to retrieve items for {EntityType}.", typeof(T).Name);
                throw new DatabaseAccessException("EXCP_DATABASE_ACCESS_ERROR");
            }

            return items;
        }

        /// <summary>
        /// Asynchronously retrieves an item by its unique identifier.
        /// </summary>
        /// <param name="id">The unique identifier of the item.</param>
        /// <returns>The item with the specified ID.</returns>
        /// <exception cref="ItemNotFoundException">Thrown if no item is found with the specified ID.</exception>
        public async Task<T> GetByIdAsync(int id, string idName)
        {
            _logger.Debug("Entering GetByIdAsync for {EntityType} with Id: {Id}.", typeof(T).Name, id);
            // Created before the query so the row can be copied into it. It is replaced by null
            // when no row comes back, and that null drives the not-found check after the try
            // block.
            var item = Activator.CreateInstance<T>();
            try
            {
                using (var connection = new OracleConnection(_connectionString))
                {
                    await connection.OpenAsync();
                    _logger.Debug("Oracle connection opened successfully for GetByIdAsync.");

                    // idName is written into the query text, so it must be a plain identifier.
                    if (!IsValidIdentifier(idName))
                    {
                        _logger.Warning("Invalid attribute name {AttributeName} in GetByIdAsync.", idName);
                        // The check runs inside the try, after the connection is open.
                        // DatabaseAccessException is not an OracleException, so it leaves the
                        // method directly while the using block closes the connection.
                        throw new DatabaseAccessException("EXCP_DATABASE_ACCESS_ERROR");
                    }

                    // idName is placed unquoted, so Oracle folds it to upper case: Id, ID and id
                    // all name column ID. The id value itself travels only as the bound :Id
                    // parameter.
                    var query = "SELECT * FROM \"" + typeof(T).Name + "\" WHERE " + idName + " = :Id";

                    using (var command = new OracleCommand(query, connection))
                    {
                        // ODP.NET binds parameters by position unless BindByName is set on the
                        // command, so this single parameter fills :Id whatever name it carries.
                        command.Parameters.Add(new OracleParameter(":Id", id));
                        using var reader = await command.ExecuteReaderAsync();
                        // Only the first row is read; when idName is not unique, any further
                        // matching rows are ignored.
                        if (await reader.ReadAsync())
                        {
                            // Copies the row into item with the same steps as GetAllAsync: DBNull
                            // to null, a string "1" to true for bool and bool?, and
                            // Convert.ChangeType for every other type.
                            foreach (var property in typeof(T).GetProperties())
                            {
                                var value = reader[property.Name];
                                if (value == DBNull.Value)
                                {
                                    _logger.Debug("Property {PropertyName} is NULL in database.", property.Name);
                                    property.SetValue(item, null);
                                    continue;
                                }
                                if (property.PropertyType == typeof(bool) || property.PropertyType == typeof(bool?))
                                {
                                    if (value is string boolValue)
                                    {
                                        var converted = boolValue == "1";
                                        _logger.Debug("Setting property {PropertyName} to boolean value: {BoolValue}", property.Name, converted);
                                        property.SetValue(item, converted);
                                    }
                                    continue;
                                }
                                value = Convert.ChangeType(value, Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType);
                                _logger.Debug("Setting property {PropertyName} with value: {Value}", property.Name, value);
                                property.SetValue(item, value);
                            }


                            _logger.Debug("GetByIdAsync executed successfully for {EntityType} with Id: {Id}.", typeof(T).Name, id);
                        }
                        else
                        {
                            item = null;
                        }
                    }
                }
            }
            catch (OracleException ex)
            {
                _logger.Error(ex, "SQL error occurred while retrieving {EntityType} with Id: {Id}.", typeof(T).Name, id);
                throw new DatabaseAccessException("EXCP_DATABASE_ACCESS_ERROR");
            }

            // This check is outside the try block, so its ItemNotFoundException reaches the caller
            // as is. An id that matches no row ends here.
            if (item == null)
            {
                _logger.Warning("Item not found for {EntityType} with Id: {Id}.", typeof(T).Name, id);
                throw new ItemNotFoundException("EXCP_ITEM_NOT_FOUND");
            }

            return item;
        }

        /// <summary>
        /// Get items by attribute name and value asynchronously
        /// </summary>
        /// <param name="name">Attribute name</param>
        /// <param name="value">Attribute value</param>
        /// <returns></returns>
        public async Task<List<T>> GetByAttributeAsync(string name, string value)
        {
            // Empty when nothing matches, and returned empty rather than as an error.
            var items = new List<T>();
            _logger.Debug("Entering GetByAttributeAsync for {EntityType} with Attribute: {AttributeName} and Value: {Value}.", typeof(T).Name, name, value);
            try
            {
                using (var connection = new OracleConnection(_connectionString))
                {
                    await connection.OpenAsync();
                    _logger.Debug("Oracle connection opened successfully for GetByAttributeAsync.");

                    if (!IsValidIdentifier(name))
                    {
                        _logger.Warning("Invalid attribute name {AttributeName} in GetByAttributeAsync.", name);
                        throw new DatabaseAccessException("EXCP_DATABASE_ACCESS_ERROR");
                    }

                    // The attribute name is unquoted, as in GetByIdAsync, and the value is bound
                    // as a string, leaving any conversion to the column's type to Oracle. Example:
                    // name Status and value Open give WHERE Status = :Value with :Value bound to
                    // Open.
                    var query = $"SELECT * FROM \"{typeof(T).Name}\" WHERE {name} = :Value";

                    using (var command = new OracleCommand(query, connection))
                    {
                        command.Parameters.Add(new OracleParameter(":Value", value));
                        using var reader = await command.ExecuteReaderAsync();
                        while (await reader.ReadAsync())
                        {
                            var item = Activator.CreateInstance<T>();
                            foreach (var property in typeof(T).GetProperties())
                            {
                                // Named rValue because value is already the method's parameter;
                                // the mapping steps are the same as in GetAllAsync.
                                var rValue = reader[property.Name];
                                if (rValue == DBNull.Value)
                                {
                                    _logger.Debug("Property {PropertyName} is NULL in database.", property.Name);
                                    property.SetValue(item, null);
                                    continue;
                                }
                                if (property.PropertyType == typeof(bool) || property.PropertyType == typeof(bool?))
                                {
                                    if (rValue is string boolValue)
                                    {
                                        var converted = boolValue == "1";
                                        _logger.Debug("Setting property {PropertyName} to boolean value: {BoolValue}", property.Name, converted);
                                        property.SetValue(item, converted);
                                    }
                                    continue;
                                }
                                rValue = Convert.ChangeType(rValue, Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType);
                                _logger.Debug("Setting property {PropertyName} with value: {Value}", property.Name, rValue);
                                property.SetValue(item, rValue);
                            }
                            items.Add(item);
                        }
                    }
                }
                _logger.Debug("GetByAttributeAsync executed successfully, {ItemCount} items retrieved for {EntityType}.", items.Count, typeof(T).Name);
            }
            catch (OracleException ex)
            {
                // Logs the searched name and value together with the exception before rethrowing.
                _logger.Error(ex, "Database access error occurred while executing GetByAttributeAsync with {Name} = {Value}", name, value);
                throw new DatabaseAccessException("EXCP_DATABASE_ACCESS_ERROR");
            }

            // An empty result is returned as an empty list, as GetAllAsync does.
            return items;

        }

        /// <summary>
        /// Get items by multiple attributes asynchronously
        /// </summary>
        /// <param name="attributes">Dictionary of attribute names and values</param>
        /// <returns></returns>
        public async Task<List<T>> GetByAttributesAsync(Dictionary<string, string> attributes)
        {
            var items = new List<T>();
            // attributes is enumerated here for the log, before the try block, so a null
            // dictionary throws an ArgumentNullException from Select at this point.
            _logger.Debug("Entering GetByAttributesAsync for {EntityType} with Attributes: {Attributes}.", typeof(T).Name, string.Join(", ", attributes.Select(a => $"{a.Key}: {a.Value}")));
            try
            {
                using (var connection = new OracleConnection(_connectionString))
                {
                    await connection.OpenAsync();
                    _logger.Debug("Oracle connection opened successfully for GetByAttributesAsync.");

                    // Every key must pass, since each key is written into the SQL text twice: once
                    // as the column name and once as the placeholder name.
                    if (attributes.Keys.Any(key => !IsValidIdentifier(key)))
                    {
                        _logger.Warning("Invalid attribute name in GetByAttributesAsync.");
                        throw new DatabaseAccessException("EXCP_DATABASE_ACCESS_ERROR");
                    }

                    // Example: {Status: Open, Region: North} gives WHERE Status = :Status AND
                    // Region = :Region. An empty dictionary leaves nothing after WHERE, which
                    // Oracle rejects with an OracleException.
                    var conditions = string.Join(" AND ", attributes.Keys.Select(key => $"{key} = :{key}"));
                    var query = $"SELECT * FROM \"{typeof(T).Name}\" WHERE {conditions}";

                    using (var command = new OracleCommand(query, connection))
                    {
                        // Parameters come from enumerating the same unchanged dictionary as the
                        // condition list, so they arrive in the same order as the placeholders
                        // they fill by position.
                        foreach (var attribute in attributes)
                        {
                            command.Parameters.Add(new OracleParameter(":" + attribute.Key, attribute.Value));
                            _logger.Debug("Added parameter for {AttributeName} with Value: {Value}", attribute.Key, attribute.Value);
                        }

                        using var reader = await command.ExecuteReaderAsync();
                        while (await reader.ReadAsync())
                        {
                            var item = Activator.CreateInstance<T>();
                            foreach (var property in typeof(T).GetProperties())
                            {
                                var value = reader[property.Name];
                                if (value == DBNull.Value)
                                {
                                    _logger.Debug("Property {PropertyName} is NULL in database.", property.Name);
                                    property.SetValue(item, null);
                                    continue;
                                }
                                if (property.PropertyType == typeof(bool) || property.PropertyType == typeof(bool?))
                                {
                                    if (value is string boolValue)
                                    {
                                        var converted = boolValue == "1";
                                        _logger.Debug("Setting property {PropertyName} to boolean value: {BoolValue}", property.Name, converted);
                                        property.SetValue(item, converted);
                                    }
                                    continue;
                                }
                                value = Convert.ChangeType(value, Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType);
                                _logger.Debug("Setting property {PropertyName} with value: {Value}", property.Name, value);
                                property.SetValue(item, value);
                            }
                            items.Add(item);
                        }
                    }
                }
                _logger.Debug("GetByAttributesAsync executed successfully, {ItemCount} items retrieved for {EntityType}.", items.Count, typeof(T).Name);
            }
            catch (OracleException ex)
            {
                // The @ in {@Attributes} makes Serilog log the dictionary's contents as structured
                // data rather than its type name.
                _logger.Error(ex, "Database access error occurred while executing GetByAttributesAsync with attributes: {@Attributes}", attributes);
                throw new DatabaseAccessException("EXCP_DATABASE_ACCESS_ERROR");
            }

            // An empty result is returned as an empty list.
            return items;
        }

        /// <summary>
        /// Append an item asynchronously
        /// </summary>
        /// <param name="item">item to append</param>
        /// <returns></returns>
        public async Task<bool> AppendAsync(T item)
        {
            _logger.Debug("Entering AppendAsync for {EntityType}.", typeof(T).Name);
            try
            {
                using (var connection = new OracleConnection(_connectionString))
                {
                    await connection.OpenAsync();
                    _logger.Debug("Oracle connection opened successfully for AppendAsync.");

                    // Columns and placeholders are both built from T's public properties, so a
                    // class with Id, Name and Active yields INSERT INTO "Customer" (Id, Name,
                    // Active) VALUES (:Id, :Name, :Active). Every public property is inserted, the
                    // key included.
                    var columns = string.Join(", ", typeof(T).GetProperties().Select(p => p.Name));
                    var values = string.Join(", ", typeof(T).GetProperties().Select(p => $":{p.Name}"));
                    var insertQuery = $"INSERT INTO \"{typeof(T).Name}\" ({columns}) VALUES ({values})";

                    using (var command = new OracleCommand(insertQuery, connection))
                    {
                        // Parameters are added in the same property sequence that built the
                        // placeholders, which keeps each value at its column's position.
                        foreach (var property in typeof(T).GetProperties())
                        {
                            var value = property.GetValue(item);
                            // A null property value is sent as DBNull.Value, which Oracle stores
                            // as NULL.
                            if (value == null)
                            {
                                _logger.Debug("Setting parameter :{ParameterName} to NULL", property.Name);
                                command.Parameters.Add(new OracleParameter(":" + property.Name, DBNull.Value));
                                continue;
                            }
                            // Only a plain bool is written as the char '1' or '0'. A bool? holding
                            // a value does not match this type test and goes through the general
                            // path below as its bool value.
                            if (property.PropertyType == typeof(bool))
                            {
                                var booleanValue = (bool)value ? '1' : '0';
                                _logger.Debug("Setting parameter :{ParameterName} with boolean value: {BoolValue}", property.Name, booleanValue);
                                command.Parameters.Add(new OracleParameter(":" + property.Name, booleanValue));
                                continue;
                            }
                            _logger.Debug("Setting parameter :{ParameterName} with value: {Value}", property.Name, value);
                            command.Parameters.Add(new OracleParameter(":" + property.Name, value));
                        }

                        var result = await command.ExecuteNonQueryAsync();
                        _logger.Debug("AppendAsync executed successfully, affected rows: {AffectedRows}.", result);
                        // ExecuteNonQueryAsync returns the affected row count, 1 for a single
                        // inserted row, so true means a row went in.
                        return result > 0;
                    }
                }
            }
            catch (OracleException ex)
            {
                // The @ in {@Item} logs every property of the item, values included.
                _logger.Error(ex, "Database access error occurred while appending item: {@Item}", item);
                throw new DatabaseAccessException("EXCP_DATABASE_ACCESS_ERROR");
            }
        }

        /// <summary>
        /// Appends multiple items asynchronously to the database.
        /// </summary>
        /// <param name="items">The items to append.</param>
        /// <returns>True if items are appended successfully, otherwise false.</returns>
        public async Task<bool> AppendAllAsync(IEnumerable<T> items)
        {
            // Count() walks the sequence once for this log line and the loop below walks it again.
            // A null items throws here, before the try block.
            _logger.Debug("Entering AppendAllAsync for {EntityType} with {ItemCount} items.", typeof(T).Name, items.Count());
            try
            {
                using (var connection = new OracleConnection(_connectionString))
                {
                    await connection.OpenAsync();
                    _logger.Debug("Oracle connection opened successfully for AppendAllAsync.");

                    // The INSERT text is built once, and the same command is reused for every
                    // item.
                    var columns = string.Join(", ", typeof(T).GetProperties().Select(p => p.Name));
                    var values = string.Join(", ", typeof(T).GetProperties().Select(p => $":{p.Name}"));
                    var insertQuery = $"INSERT INTO \"{typeof(T).Name}\" ({columns}) VALUES ({values})";

                    using (var command = new OracleCommand(insertQuery, connection))
                    {
                        foreach (var item in items)
                        {
                            // Removes the previous item's parameters. Without this, the command
                            // would carry a second full set after the first item.
                            command.Parameters.Clear();
                            foreach (var property in typeof(T).GetProperties())
                            {
                                var value = property.GetValue(item);
                                if (value == null)
                                {
                                    _logger.Debug("Setting parameter :{ParameterName} to NULL", property.Name);
                                    command.Parameters.Add(new OracleParameter(":" + property.Name, DBNull.Value));
                                    continue;
                                }
                                if (property.PropertyType == typeof(bool))
                                {
                                    var booleanValue = (bool)value ? '1' : '0';
                                    _logger.Debug("Setting parameter :{ParameterName} with boolean value: {BoolValue}", property.Name, booleanValue);
                                    command.Parameters.Add(new OracleParameter(":" + property.Name, booleanValue));
                                    continue;
                                }
                                _logger.Debug("Setting parameter :{ParameterName} with value: {Value}", property.Name, value);
                                command.Parameters.Add(new OracleParameter(":" + property.Name, value));
                            }

                            var result = await command.ExecuteNonQueryAsync();
                            _logger.Debug("AppendAllAsync executed for item, affected rows: {AffectedRows}.", result);
                            // The first insert that reports no affected rows stops the loop and
                            // returns false, so later items are not attempted. Rows inserted
                            // before that point are not removed here.
                            if (result <= 0)
                            {
                                _logger.Warning("Failed to append an item during AppendAllAsync for {EntityType}.", typeof(T).Name);
                                return false;
                            }
                        }
                    }
                }
                // Reached only when every item was inserted; an empty items also ends here and
                // returns true without any insert.
                _logger.Information("All items appended successfully for {EntityType}.", typeof(T).Name);
                return true;
            }
            catch (OracleException ex)
            {
                _logger.Error(ex, "Database access error occurred while appending items.");
                throw new DatabaseAccessException("EXCP_DATABASE_ACCESS_ERROR");
            }
        }

        /// <summary>
        /// Write all items into table asynchronously
        /// </summary>
        /// <param name="items">The items to write</param>
        /// <returns></returns>
        public async Task<bool> WriteAllAsync(IEnumerable<T> items)
        {
            // As in AppendAllAsync, the count walks items once and the insert loop walks them
            // again.
            _logger.Debug("Entering WriteAllAsync for {EntityType} with {ItemCount} items.", typeof(T).Name, items.Count());
            try
            {
                using (var connection = new OracleConnection(_connectionString))
                {
                    await connection.OpenAsync();
                    _logger.Debug("Oracle connection opened successfully for WriteAllAsync.");

                    // Removes every row in the table before any insert. TRUNCATE is a DDL
                    // statement in Oracle, so it commits on its own and cannot be rolled back. If
                    // a later insert fails, the table holds only the items written before the
                    // failure.
                    var truncateQuery = "TRUNCATE TABLE \"" + typeof(T).Name + "\"";
                    using (var truncateCommand = new OracleCommand(truncateQuery, connection))
                    {
                        await truncateCommand.ExecuteNonQueryAsync();
                        _logger.Debug("Table truncated successfully in WriteAllAsync.");
                    }

                    // Same statement shape as AppendAsync, built once after the truncate and
                    // reused for each item.
                    var columns = string.Join(", ", typeof(T).GetProperties().Select(p => p.Name));
                    var values = string.Join(", ", typeof(T).GetProperties().Select(p => $":{p.Name}"));
                    var insertQuery = $"INSERT INTO \"{typeof(T).Name}\" ({columns}) VALUES ({values})";

                    using (var command = new OracleCommand(insertQuery, connection))
                    {
                        foreach (var item in items)
                        {
                            // Cleared for each item, for the same reason as in AppendAllAsync.
                            command.Parameters.Clear();
                            foreach (var property in typeof(T).GetProperties())
                            {
                                var value = property.GetValue(item);
                                if (value == null)
                                {
                                    _logger.Debug("Setting parameter :{ParameterName} to NULL", property.Name);
                                    command.Parameters.Add(new OracleParameter(":" + property.Name, DBNull.Value));
                                    continue;
                                }
                                if (property.PropertyType == typeof(bool))
                                {
                                    var booleanValue = (bool)value ? '1' : '0';
                                    _logger.Debug("Setting parameter :{ParameterName} with boolean value: {BoolValue}", property.Name, booleanValue);
                                    command.Parameters.Add(new OracleParameter(":" + property.Name, booleanValue));
                                    continue;
                                }
                                _logger.Debug("Setting parameter :{ParameterName} with value: {Value}", property.Name, value);
                                command.Parameters.Add(new OracleParameter(":" + property.Name, value));
                            }
                            // The affected row count is not checked here; only an OracleException
                            // stops the loop.
                            await command.ExecuteNonQueryAsync();
                        }
                    }
                }
                _logger.Information("WriteAllAsync(): All items written successfully for {EntityType}.", typeof(T).Name);
                // Returns true whenever nothing was thrown. An empty items therefore leaves an
                // empty table and still returns true.
                return true;
            }
            catch (OracleException ex)
            {
                _logger.Error(ex, "Database access error occurred while writing items.");
                throw new DatabaseAccessException("EXCP_DATABASE_ACCESS_ERROR");
            }
        }

        /// <summary>
        /// Update an item asynchronously
        /// </summary>
        /// <param name="item">item to update</param>
        /// <param name="idName">the Id name</param>
        /// <returns></returns>
        public async Task<bool> UpdateAsync(T item, string idName)
        {
            _logger.Debug("Entering UpdateAsync for {EntityType}.", typeof(T).Name);
            try
            {
                using (var connection = new OracleConnection(_connectionString))
                {
                    await connection.OpenAsync();
                    _logger.Debug("Oracle connection opened successfully for UpdateAsync.");

                    // idName is written into the query text, so it must be a plain identifier.
                    if (!IsValidIdentifier(idName))
                    {
                        _logger.Warning("Invalid attribute name {AttributeName} in UpdateAsync.", idName);
                        throw new DatabaseAccessException("EXCP_DATABASE_ACCESS_ERROR");
                    }

                    // The property is found case-insensitively, so idName ID matches a property
                    // named Id. When none matches, idProperty is null, no property is left out of
                    // SET, and idValue is null.
                    var idProperty = typeof(T).GetProperty(idName, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);
                    var idValue = idProperty?.GetValue(item);
                    var updates = string.Join(", ", typeof(T).GetProperties()
                                                             .Where(p => p != idProperty)
                                                             .Select(p => $"{p.Name} = :{p.Name}"));
                    // The key is left out of SET and its parameter is added last, matching its place
                    // at the end of the statement. Example: idName Id and properties Id, Name and Active
                    // give UPDATE "Customer" SET Name = :Name, Active = :Active WHERE Id = :Id.
                    var updateQuery = $"UPDATE \"{typeof(T).Name}\" SET {updates} WHERE {idName} = :Id";

                    using (var command = new OracleCommand(updateQuery, connection))
                    {
                        // Values are added in the same property order as the SET list and skip the
                        // key exactly as that list does, so each position lines up with its
                        // placeholder.
                        foreach (var property in typeof(T).GetProperties())
                        {
                            if (property == idProperty) continue; // Skip the key in SET clause
                            var value = property.GetValue(item);
                            if (value == null)
                            {
                                _logger.Debug("Setting parameter :{ParameterName} to NULL", property.Name);
                                command.Parameters.Add(new OracleParameter(":" + property.Name, DBNull.Value));
                                continue;
                            }
                            // Same encoding as AppendAsync: '1' for true and '0' for false.
                            if (property.PropertyType == typeof(bool))
                            {
                                var booleanValue = (bool)value ? '1' : '0';
                                _logger.Debug("Setting parameter :{ParameterName} with boolean value: {BoolValue}", property.Name, booleanValue);
                                command.Parameters.Add(new OracleParameter(":" + property.Name, booleanValue));
                                continue;
                            }
                            _logger.Debug("Setting parameter :{ParameterName} with value: {Value}", property.Name, value);
                            command.Parameters.Add(new OracleParameter(":" + property.Name, value));
                        }

                        // This must stay after the loop so that :Id is the final parameter. With
                        // no property named idName, this binds NULL, no row matches "= NULL", and
                        // the method returns false.
                        command.Parameters.Add(new OracleParameter(":Id", idValue ?? DBNull.Value));
                        var result = await command.ExecuteNonQueryAsync();
                        _logger.Debug("UpdateAsync executed successfully, affected rows: {AffectedRows}.", result);
                        // True when at least one row was updated. A key value shared by several
                        // rows updates all of them.
                        return result > 0;
                    }
                }
            }
            catch (OracleException ex)
            {
                _logger.Error(ex, "Database access error occurred while updating item: {@Item}", item);
                throw new DatabaseAccessException("EXCP_DATABASE_ACCESS_ERROR");
            }
        }

        /// <summary>
        /// Delete an item asynchronously
        /// </summary>
        /// <param name="attributeName">attribute name</param>
        /// <param name="attributeValue">attribute value</param>
        /// <returns></returns>
        public async Task<bool> DeleteAsync(string attributeName, string attributeValue)
        {
            // A null or empty name or value returns false before any connection is opened or the
            // entry message is logged; no exception is thrown in that case.
            if (string.IsNullOrEmpty(attributeName) || string.IsNullOrEmpty(attributeValue))
            {
                _logger.Warning("Attribute name or value is null or empty in DeleteAsync.");
                return false;
            }
            _logger.Debug("Entering DeleteAsync for {EntityType} where {AttributeName} = {AttributeValue}.", typeof(T).Name, attributeName, attributeValue);
            try
            {
                using (var connection = new OracleConnection(_connectionString))
                {
                    await connection.OpenAsync();
                    _logger.Debug("Oracle connection opened successfully for DeleteAsync.");

                    if (!IsValidIdentifier(attributeName))
                    {
                        _logger.Warning("Invalid attribute name {AttributeName} in DeleteAsync.", attributeName);
                        throw new DatabaseAccessException("EXCP_DATABASE_ACCESS_ERROR");
                    }

                    // Unlike the other methods, the column name is quoted here, so it must match
                    // the stored name's case exactly: Id finds a column created as "Id" but not
                    // one created as ID. The name also serves as the placeholder, e.g. WHERE
                    // "Status" = :Status.
                    var deleteQuery = $"DELETE FROM \"{typeof(T).Name}\" WHERE \"{attributeName}\" = :{attributeName}";

                    using (var command = new OracleCommand(deleteQuery, connection))
                    {
                        // The value is bound as a string, and every row whose column equals it is
                        // deleted.
                        command.Parameters.Add(new OracleParameter(":" + attributeName, attributeValue));
                        var result = await command.ExecuteNonQueryAsync();
                        _logger.Debug("DeleteAsync executed successfully, affected rows: {AffectedRows}.", result);
                        // True when any row was removed and false when nothing matched; an Oracle
                        // error is rethrown below instead.
                        return result > 0;
                    }
                }
            }
            catch (OracleException ex)
            {
                _logger.Error(ex, "Database access error occurred while deleting item with {AttributeName} = {AttributeValue}", attributeName, attributeValue);
                throw new DatabaseAccessException("EXCP_DATABASE_ACCESS_ERROR");
            }
        }
    }
}
