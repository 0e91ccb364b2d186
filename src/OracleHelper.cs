/*
 * Runs SQL text and stored procedures against the Oracle schema for Interfacelib. The connection
 * string comes from the environment variable ORACLE_CONNECTION_STRING. Each call opens its own
 * connection and closes it when done. Every command binds its parameters by name.
 */
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections.Generic;
using System.Data;

namespace MesInterfacelib
{
    public class OracleHelper
    {
        /// <summary>
        /// Read once when the helper is constructed, so a later change to the environment variable
        /// is not seen by an existing instance.
        /// </summary>
        private readonly string connectionString = Environment.GetEnvironmentVariable("ORACLE_CONNECTION_STRING");

        public OracleParameter CreateInputParameter(string name, object value, OracleDbType type)
        {
            OracleParameter parameter = new OracleParameter(name, type);
            parameter.Direction = ParameterDirection.Input;
            // A null value is bound as DBNull.Value, which ADO.NET uses for SQL NULL.
            parameter.Value = value ?? DBNull.Value;
            return parameter;
        }

        /// <summary>
        /// The caller chooses the size, which sets how much room the output value gets, so it must
        /// be large enough for what the procedure writes.
        /// </summary>
        public OracleParameter CreateOutputParameter(string name, OracleDbType type, int size)
        {
            OracleParameter parameter = new OracleParameter(name, type, size);
            parameter.Direction = ParameterDirection.Output;
            return parameter;
        }

        public DataTable ExecuteQuery(string sql, OracleParameter[] parameters)
        {
            // Each call opens its own connection inside CreateCommand and disposes it at the end.
            // The returned DataTable holds its rows in memory, so it stays usable after the
            // connection is gone.
            using (OracleConnection connection = new OracleConnection(connectionString))
            using (OracleCommand command = CreateCommand(connection, sql, CommandType.Text, parameters))
            using (OracleDataAdapter adapter = new OracleDataAdapter(command))
            {
                DataTable table = new DataTable();
                adapter.Fill(table);
                return table;
            }
        }

        public int ExecuteNonQuery(string sql, OracleParameter[] parameters)
        {
            using (OracleConnection connection = new OracleConnection(connectionString))
            using (OracleCommand command = CreateCommand(connection, sql, CommandType.Text, parameters))
            {
                // Returns the driver's count of rows affected by the statement.
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Calls a stored procedure and returns the values of its output parameters, keyed by
        /// parameter name.
        /// </summary>
        public Dictionary<string, object> ExecuteStoredProcedure(string name, OracleParameter[] parameters)
        {
            using (OracleConnection connection = new OracleConnection(connectionString))
            using (OracleCommand command = CreateCommand(connection, name, CommandType.StoredProcedure, parameters))
            {
                // Output values are only available after execution, so they are collected here.
                // Every parameter that is not plain Input is included, so InputOutput and
                // ReturnValue parameters are returned as well. A repeated name keeps the last
                // value.
                command.ExecuteNonQuery();
                Dictionary<string, object> result = new Dictionary<string, object>();
                foreach (OracleParameter parameter in parameters)
                {
                    if (parameter.Direction != ParameterDirection.Input)
                        result[parameter.ParameterName] = parameter.Value;
                }
                return result;
            }
        }

        /// <summary>
        /// Opens the connection before building the command, so the caller's using blocks own both.
        /// Because BindByName is set, parameters match placeholders by name and not by array
        /// position, which lets one placeholder such as :P0 appear twice in the text.
        /// </summary>
        private static OracleCommand CreateCommand(OracleConnection connection, string text, CommandType type, OracleParameter[] parameters)
        {
            connection.Open();
            OracleCommand command = new OracleCommand(text, connection);
            command.CommandType = type;
            command.BindByName = true;
            command.Parameters.AddRange(parameters);
            return command;
        }
    }
}
