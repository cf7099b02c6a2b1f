/*
 * Runs one non-query SQL statement or stored procedure against a SQL Server connection string
 * stored in the shell session, then logs the affected row count and the elapsed time. The SQL
 * comes from -q, from a file named by -f, or from the raw command line. The connection name comes
 * from -n and defaults to DbConnection. Exceptions from opening or executing are caught and
 * logged, not rethrown.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.Common;
using System.IO;
using Microsoft.Data.SqlClient;
using System.Diagnostics;
using Ixvivan.Shell.Abstractions;

namespace Ixvivan.Shell.Sqlserver
{
    public class execute : IShellCommand, IDisposable
    {
        public void Dispose()
        {

        }

        public void Execute(ShellContext context)
        {
            var Parameters = context.Parameters;
            string Query = Parameters.GetString("-q");
            string Connection = Parameters.GetString("-n") ?? "DbConnection";
            string CommandType = Parameters.GetString("-t");
            string FilePath = Parameters.GetString("-f");
            // A -f path overrides -q, and the whole file replaces Query. Relative paths resolve
            // against the shell's current directory.
            if (!string.IsNullOrEmpty(FilePath))
            {
                var filePath = FilePath;
                if (!System.IO.Path.IsPathRooted(FilePath))
                {
                    filePath = System.IO.Path.Combine(context.CurrentDirectory, FilePath);
                }

                // A missing file logs an error naming the path as given and stops before any
                // database work.
                if (!System.IO.File.Exists(filePath))
                {
                    context.Log($"文件不存在:{FilePath}", LogLeve.Error);
                    return;
                }

                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    using (var sr = new StreamReader(fs))
                    {
                        Query = sr.ReadToEnd();
                    }
                }
            }

            if (string.IsNullOrEmpty(Query))
            {
                // Without -t, the SQL is cut from the raw command string. TrimStart with a char
                // array strips any leading run of the characters e, x and c, and then whitespace
                // and outer double quotes are removed. With -t, the first parameter key is used
                // instead.
                if (string.IsNullOrEmpty(CommandType))
                {
                    Query = context.CurrentCommandString.TrimStart("exc".ToArray()).Trim().TrimStart('"').TrimEnd('"');
                }
                else
                {
                    Query = Parameters.Keys.First().Trim().TrimStart('"').TrimEnd('"');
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
                //计时器
                var stopwatch = new Stopwatch();
                stopwatch.Start();
                // If -t is missing or doesn't parse, cmt keeps the enum default. Only the text
                // member selects CommandType.Text; any other value runs Query as a stored
                // procedure name.
                using (var connection = new SqlConnection(conStr))
                {
                    //构造参数
                    using (var cmd = new SqlCommand(Query, connection)
                    {
                        CommandType = cmt == Sqlserver.CommandType.text ? System.Data.CommandType.Text : System.Data.CommandType.StoredProcedure
                    })
                    {
                        //执行
                        connection.Open();
                        // The timer stops after the row count is logged, so the reported time also
                        // covers opening the connection.
                        int result = cmd.ExecuteNonQuery();
                        context.Log($"Execute.Rows: {result} Rows", LogLeve.Info, true);
                        stopwatch.Stop();
                        context.Log($"Sqlserver.Execute.Timer: {stopwatch.ElapsedMilliseconds} ms", LogLeve.Info);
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
