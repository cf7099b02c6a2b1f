/*
 * Runs a SQL query or stored procedure against a SQL Server connection string stored in the
 * session. It passes the resulting reader to an Output built from the current directory, the -o
 * file and the -f format, which defaults to "0". The SQL comes from -q, a parameter key or the raw
 * command line, and -n names the connection, defaulting to DbConnection. Errors are caught and
 * logged.
 */
using System;
using System.Linq;
using Microsoft.Data.SqlClient;
using System.Diagnostics;
using Ixvivan.Shell.Abstractions;

namespace Ixvivan.Shell.Sqlserver
{
    public class query : IShellCommand, IDisposable
    {
        public void Dispose()
        {

        }

        public void Execute(ShellContext context)
        {
            var Parameters = context.Parameters;
            string Query = Parameters.GetString("-q");
            string OutFile = Parameters.GetString("-o");
            string Connection = Parameters.GetString("-n") ?? "DbConnection";            
            string outType =Parameters.GetString("-f")??"0";
            string CommandType = Parameters.GetString("-t") ?? "0";

            if (string.IsNullOrEmpty(Query))
            {
                // When -q is absent and any key starts with '-', the first key becomes the SQL
                // text. Otherwise, leading characters from q, u, e, r and y are trimmed from the
                // command string, followed by whitespace and outer double quotes.
                if (Parameters.Keys.Where(t => t.StartsWith('-')).Any())
                {
                    Query = Parameters.Keys.First();
                }
                else
                {
                    Query = context.CurrentCommandString.TrimStart("query".ToArray()).Trim().TrimStart('"').TrimEnd('"');
                }
            }

            if (string.IsNullOrEmpty(Query))
            {
                context.Log("缺少参数:-q", LogLeve.Error);
                return;
            }

            //获取连接字符串,是否存在,
            var conStr = context.Sessions.GetString(Connection);
            if (string.IsNullOrEmpty(conStr))
            {
                context.Log($"连接:{Connection},不存在", LogLeve.Error);
                return;
            }

            try
            {
                //CommandType
                System.Enum.TryParse<CommandType>(CommandType, out var cmt);

                var stopwatch = new Stopwatch();
                stopwatch.Start();
                using (var connection = new SqlConnection(conStr))
                {
                    // Only the text enum member gives CommandType.Text; any other or unparsed -t
                    // value, including the default "0" when it doesn't match text, runs Query as a
                    // stored procedure.
                    using (var cmd = new SqlCommand(Query, connection) { 
                        CommandType = cmt == Sqlserver.CommandType.text ? System.Data.CommandType.Text : System.Data.CommandType.StoredProcedure
                    })
                    {
                        connection.Open();
                        // The logged time spans opening the connection and the whole ReadTo pass
                        // over the reader.
                        cmd.ExecuteReader().ReadTo(new Output(context.CurrentDirectory, OutFile, outType));
                        stopwatch.Stop();
                        context.Log($"Sqlserver.Query.Timer: {stopwatch.ElapsedMilliseconds} ms", LogLeve.Info);
                    }
                }
            }
            catch (Exception ex)
            {
                context.Log(ex.Message, LogLeve.Error, true);
            }
        }
    }
}
