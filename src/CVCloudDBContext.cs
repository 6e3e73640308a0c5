using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;

namespace GALLANIX.WebServer.Services
{
    public interface IBillingCVCloudDbContext
    {
        /// <summary>
        /// Runs the SQL, each public property of parameters bound as the named parameter
        /// @property, and returns the rows of every statement, a dictionary of column to value each.
        /// </summary>
        List<Dictionary<string, object>> Query(string sql, object parameters = null);
    }

    /// <summary>
    /// The billing database, reached through the connection string CVCloud.
    /// </summary>
    public class CVCloudDBContext : IBillingCVCloudDbContext
    {
        private readonly string connectionString;

        public CVCloudDBContext(IServiceProvider provider)
        {
            connectionString = provider.GetRequiredService<IConfiguration>()
                .GetConnectionString("CVCloud");
        }

        public List<Dictionary<string, object>> Query(string sql, object parameters = null)
        {
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            using var command = new SqliteCommand(sql, connection);
            foreach (var property in parameters?.GetType().GetProperties() ?? [])
            {
                command.Parameters.AddWithValue("@" + property.Name,
                    property.GetValue(parameters) ?? DBNull.Value);
            }
            var rows = new List<Dictionary<string, object>>();
            using var reader = command.ExecuteReader();
            do
            {
                while (reader.Read())
                {
                    var row = new Dictionary<string, object>();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    }
                    rows.Add(row);
                }
            } while (reader.NextResult());
            return rows;
        }
    }
}
