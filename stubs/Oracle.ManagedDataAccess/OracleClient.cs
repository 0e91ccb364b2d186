/*
 * Stand-in for the Oracle client (Oracle.ManagedDataAccess.Client), holding only the types and
 * members that OracleHelper and Interfacelib use. It hands each call on to MySqlConnector and a
 * MariaDB server in Oracle mode (stubs/start-db.sh). The connection string keeps Oracle's form,
 * "User Id=..;Password=..;Data Source=host:port/database". Command text is adapted to MariaDB:
 * :NAME placeholders become @NAME, Oracle's ( + ) outer-join marks are dropped, and INSTR with
 * four arguments goes to the function SAJET.INSTR4 of stubs/procedures.sql.
 */
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Text.RegularExpressions;

namespace Oracle.ManagedDataAccess.Client
{
    /// <summary>
    /// Only NVarchar2 exists here, whereas Oracle's enum has many types. The stub binds every
    /// parameter to MySQL as VarChar whatever type is given.
    /// </summary>
    public enum OracleDbType
    {
        NVarchar2
    }

    public class OracleParameter
    {
        public OracleParameter(string parameterName, OracleDbType type) : this(parameterName, type, 0) { }

        public OracleParameter(string parameterName, OracleDbType type, int size)
        {
            ParameterName = parameterName;
            OracleDbType = type;
            Size = size;
        }

        public string ParameterName { get; set; }
        public OracleDbType OracleDbType { get; set; }
        public int Size { get; set; }
        public ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public object Value { get; set; }
    }

    public class OracleParameterCollection : List<OracleParameter> { }

    public class OracleConnection : IDisposable
    {
        internal readonly MySqlConnection Connection;

        public OracleConnection(string connectionString)
        {
            DbConnectionStringBuilder oracle = new DbConnectionStringBuilder { ConnectionString = connectionString };
            // Data Source is host:port/database.
            string[] source = oracle["Data Source"].ToString().Split('/');
            string[] hostPort = source[0].Split(':');
            MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder
            {
                Server = hostPort[0],
                Port = hostPort.Length > 1 ? uint.Parse(hostPort[1]) : 3306,
                Database = source.Length > 1 ? source[1] : "",
                UserID = oracle["User Id"].ToString(),
                Password = oracle["Password"].ToString()
            };
            Connection = new MySqlConnection(builder.ConnectionString);
        }

        public void Open()
        {
            Connection.Open();
            using (MySqlCommand command = new MySqlCommand("SET SESSION sql_mode=ORACLE", Connection))
                command.ExecuteNonQuery();
        }

        public void Dispose() => Connection.Dispose();
    }

    public class OracleCommand : IDisposable
    {
        private readonly OracleConnection connection;

        public OracleCommand(string commandText, OracleConnection connection)
        {
            CommandText = commandText;
            this.connection = connection;
        }

        public string CommandText { get; set; }
        public CommandType CommandType { get; set; } = CommandType.Text;
        /// <summary>
        /// The stub stores this value but never reads it, and MySqlConnector matches parameters by
        /// name either way. Oracle's client binds by position unless BindByName is true.
        /// </summary>
        public bool BindByName { get; set; }
        public OracleParameterCollection Parameters { get; } = new OracleParameterCollection();

        public int ExecuteNonQuery()
        {
            using (MySqlCommand command = ToMySql())
            {
                int rows = command.ExecuteNonQuery();
                foreach (OracleParameter parameter in Parameters)
                {
                    if (parameter.Direction != ParameterDirection.Input)
                        parameter.Value = command.Parameters[parameter.ParameterName].Value;
                }
                return rows;
            }
        }

        internal MySqlCommand ToMySql()
        {
            string text = CommandType == CommandType.Text ? Translate(CommandText) : CommandText;
            MySqlCommand command = new MySqlCommand(text, connection.Connection) { CommandType = CommandType };
            foreach (OracleParameter parameter in Parameters)
            {
                command.Parameters.Add(new MySqlParameter(parameter.ParameterName, MySqlDbType.VarChar, parameter.Size)
                {
                    Direction = parameter.Direction,
                    Value = parameter.Value ?? DBNull.Value
                });
            }
            return command;
        }

        private static readonly Regex OuterJoinMark = new Regex(@"\(\s*\+\s*\)");
        private static readonly Regex Instr = new Regex(@"\binstr\s*\(", RegexOptions.IgnoreCase);

        /// <summary>Adapts Oracle SQL text to MariaDB in Oracle mode.</summary>
        internal static string Translate(string sql)
        {
            StringBuilder text = new StringBuilder(sql.Length);
            bool literal = false;
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'')
                    literal = !literal;
                else if (!literal && c == ':' && i + 1 < sql.Length && (char.IsLetter(sql[i + 1]) || sql[i + 1] == '_'))
                    c = '@';
                text.Append(c);
            }
            sql = OuterJoinMark.Replace(text.ToString(), "");
            return Instr.Replace(sql, m => ArgumentCount(sql, m.Index + m.Length) == 4 ? "SAJET.INSTR4(" : m.Value);
        }

        /// <summary>Counts the arguments of a call whose opening parenthesis ends at start.</summary>
        private static int ArgumentCount(string sql, int start)
        {
            int depth = 1, count = 1;
            bool literal = false;
            for (int i = start; i < sql.Length && depth > 0; i++)
            {
                char c = sql[i];
                if (c == '\'')
                    literal = !literal;
                else if (literal)
                    continue;
                else if (c == '(')
                    depth++;
                else if (c == ')')
                    depth--;
                else if (c == ',' && depth == 1)
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Does nothing in this stub. Unlike Oracle's command, nothing is released here, because
        /// each MySqlCommand is created and disposed inside the call that uses it.
        /// </summary>
        public void Dispose() { }
    }

    public class OracleDataAdapter : IDisposable
    {
        private readonly OracleCommand command;

        public OracleDataAdapter(OracleCommand command)
        {
            this.command = command;
        }

        /// <summary>Fills the table; column names come back upper-case, as Oracle reports them.</summary>
        public int Fill(DataTable table)
        {
            using (MySqlCommand mySqlCommand = command.ToMySql())
            using (MySqlDataAdapter adapter = new MySqlDataAdapter(mySqlCommand))
            {
                int rows = adapter.Fill(table);
                foreach (DataColumn column in table.Columns)
                    column.ColumnName = column.ColumnName.ToUpperInvariant();
                return rows;
            }
        }

        public void Dispose() { }
    }
}
