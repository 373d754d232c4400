/*
 * Picks one storage backend for T from configuration when constructed and passes every
 * IDataContext<T> call straight to it, so callers use SQLite, Oracle, SQL Server, XML or JSON
 * stores through the same methods. The backend is built once in the field initializer and kept for
 * the life of the instance, so a configuration change needs a new instance.
 */
using iDeal.Api.Common.Exceptions;
using Microsoft.Extensions.Configuration;
using Serilog;

namespace iDeal.Api.Data.Access
{
    public class DataContext<T>(ILogger logger, IConfiguration configuration) : IDataContext<T> where T : class
    {
        /// <summary>
        /// The backend gets the logger as passed in, not the copy enriched with this class as
        /// context.
        /// </summary>
        private readonly IDataContext<T> _context = CreateContext(logger, configuration);
        private readonly IConfiguration _configuration = configuration;
        private readonly ILogger _logger = logger.ForContext<DataContext<T>>();

        private static IDataContext<T> CreateContext(ILogger logger, IConfiguration configuration)
        {
            // A missing SourceType falls back to Xml. A missing ConnectionString becomes empty and
            // only matters to the database backends, since the file backends read their paths from
            // configuration themselves.
            string sourceType = configuration["SourceType"] ?? "Xml";
            string connectionString = configuration["ConnectionString"] ?? string.Empty;

            // Names must match exactly, including case, so a value such as sqlite or SQLITE falls
            // through to the default branch and throws NotSupportedException.
            switch (sourceType)
            {
                case "Sqlite":
                    return new SqliteContext<T>(logger, connectionString);

                case "Oracle":
                    return new OracleContext<T>(logger, connectionString);

                case "Mssql":
                    return new MsSqlContext<T>(logger, connectionString);

                case "Xml":
                    return new XmlContext<T>(logger, configuration);

                case "Json":
                    return new JsonContext<T>(logger, configuration);

                default:
                    throw new iDeal.Api.Common.Exceptions.NotSupportedException("EXCP_NOT_SUPPORTED");
            }
        }

        public async Task<List<T>> GetAllAsync()
        {
            return await _context.GetAllAsync();
        }

        public async Task<T> GetByIdAsync(int id, string idName)
        {
            return await _context.GetByIdAsync(id, idName);
        }

        public async Task<List<T>> GetByAttributeAsync(string name, string value)
        {
            return await _context.GetByAttributeAsync(name, value);
        }

        public async Task<List<T>> GetByAttributesAsync(Dictionary<string, string> attributes)
        {
            return await _context.GetByAttributesAsync(attributes);
        }

        public async Task<bool> AppendAsync(T item)
        {
            return await _context.AppendAsync(item);
        }

        public async Task<bool> AppendAllAsync(IEnumerable<T> items)
        {
            return await _context.AppendAllAsync(items);
        }

        public async Task<bool> WriteAllAsync(IEnumerable<T> items)
        {
            return await _context.WriteAllAsync(items);
        }

        public async Task<bool> UpdateAsync(T item, string idName)
        {
            return await _context.UpdateAsync(item, idName);
        }

        public async Task<bool> DeleteAsync(string attributeName, string attributeValue)
        {
            return await _context.DeleteAsync(attributeName, attributeValue);
        }
    }
}
