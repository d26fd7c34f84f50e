using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text.Json;

namespace Bridetia.Ralvovik.DeviceConnector.SQL
{
    /// <summary>
    /// SQL Executer
    /// </summary> 
    public class Executer
    {
        /// <summary>
        /// The messages of the current run; each run starts with none.
        /// </summary>
        private List<string> _sqlMessages;

        /// <summary>
        /// Create a new executer
        /// </summary>
        public Executer()
        {
            _sqlMessages = new List<string>();
        }

        /// <summary>
        /// Perform a SQL Query
        /// </summary>
        /// <param name="server">Server to connect</param>
        /// <param name="database">Database within the server</param>
        /// <param name="username">Username</param>
        /// <param name="password">Password</param>
        /// <param name="query">Query to execute</param>
        /// <returns>JSON structure describing the result and messages</returns>
        public string RunQuery(string server, string database, string username, string password, string query)
        {
            SqlConnection conn = null;

            Result result;

            _sqlMessages.Clear();

            try
            {
                conn = GetConnection(server, database, username, password);
                conn.Open();

                SqlCommand cmd = new SqlCommand() { CommandText = query, Connection = conn };
                // The scalar result is ignored; only success or failure and the messages are
                // returned.
                cmd.ExecuteScalar();               

                result = new Result(true, _sqlMessages);
            }
            catch (Exception ex)
            {
                // The messages of the whole chain of inner exceptions are recorded, outermost
                // first.
                do
                {
                    _sqlMessages.Add(String.Format("{0} - {1}", ex.GetType(), ex.Message));
                    ex = ex.InnerException;
                }
                while (ex != null);

                result = new Result(false, _sqlMessages);
            }
            finally
            {
                if (conn != null)
                {
                    conn.Close();
                }
            }

            return JsonSerializer.Serialize(result);
        }

        /// <summary>
        /// Get a connetion to a databse
        /// </summary>
        /// <param name="server">Server to connect</param>
        /// <param name="database">Database to use</param>
        /// <param name="username">Username</param>
        /// <param name="password">Password</param>
        /// <returns>SQL Server connection</returns>
        private SqlConnection GetConnection(string server, string database, string username, string password)
        {
            var sqlConnectionStringBuilder = new SqlConnectionStringBuilder();
            sqlConnectionStringBuilder.DataSource = server;
            // The connect timeout is 10 seconds.
            sqlConnectionStringBuilder.ConnectTimeout = 10;

            if (!String.IsNullOrEmpty(database))
            {
                sqlConnectionStringBuilder.InitialCatalog = database;
            }

            // With a username, SQL login is used. Without one, the Windows account of the process
            // is used and the password is ignored.
            if (!String.IsNullOrEmpty(username))
            {
                sqlConnectionStringBuilder.UserID = username;
                sqlConnectionStringBuilder.Password = password;
                sqlConnectionStringBuilder.IntegratedSecurity = false;
            }
            else
            {
                sqlConnectionStringBuilder.IntegratedSecurity = true;
            }

            var connection = new SqlConnection(sqlConnectionStringBuilder.ConnectionString);
            // Info messages from the server are collected for the result.
            connection.InfoMessage += new SqlInfoMessageEventHandler(SqlMessage);

            return connection;
        }

        /// <summary>
        /// Event handler for SQL messages
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="args">Event arguments</param>
        private void SqlMessage(object sender, SqlInfoMessageEventArgs args)
        {
            foreach (SqlError err in args.Errors)
            {
                _sqlMessages.Add(String.Format("{0} - {1}", args.Source, err.Message));
            }

            if (!string.IsNullOrEmpty(args.Message))
            {
                _sqlMessages.Add(String.Format("{0} - {1}", args.Source, args.Message));
            }
        }
    }
}
