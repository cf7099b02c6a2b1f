/*
 * Runs one non-query T-SQL statement or stored procedure against a connection string kept in the
 * shell session, then logs the affected row count and the elapsed time. The statement is taken
 * from the first of these that is given: the file named by -f, then -q, then the raw command text
 * or the first argument key. -n picks the session entry and defaults to DbConnection. Failures are
 * logged, not thrown, and the method returns early when the file, the statement or the connection
 * is missing.
 */
using Microsoft.Data.SqlClient;

using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Ixvivan.Shell.Abstractions;

namespace Ixvivan.Shell.Sqlserver
{
    public class ExecuteShellCommand : ShellCommandAsync
    {
        public override async Task ExecuteAsync(ShellContext context)
        {
            ReadOnlyDictionary<string, object> args = context.Parameters;

            var q = args.GetString("-q");
            var n = args.GetString("-n") ?? "DbConnection";

            var t = args.GetString("-t");
            var filename = args.GetString("-f");

            if (!string.IsNullOrEmpty(filename))
            {
                string filepath = filename;
                if (!Path.IsPathRooted(filename))
                {
                    // A relative -f is resolved against the shell's working directory, not the
                    // process directory.
                    filepath = Path.Combine(context.CurrentDirectory, filename);
                }
                if (!File.Exists(filepath))
                {
                    context.Log("文件不存在:" + filename, LogLeve.Error);
                    return;
                }
                using var fs = new FileStream(filepath, FileMode.Open, FileAccess.Read);
                using var reader = new StreamReader(fs);
                // The whole file becomes the statement and replaces any -q value.
                q = reader.ReadToEnd();
            }

            if (string.IsNullOrEmpty(q))
            {
                // Without -t, the statement is the command text after its key: TrimStart removes
                // any leading run of the characters e, x and c, so exc "select 1" becomes select 1
                // once spaces and quotes are trimmed. With -t set, the first parameter key is used
                // instead.
                if (string.IsNullOrEmpty(t))
                    q = context.CurrentCommandString.TrimStart("exc".ToCharArray()).Trim().TrimStart('"').TrimEnd('"');
                else
                    q = args.Keys.First().Trim().TrimStart('"').TrimEnd('"');
            }

            if (string.IsNullOrEmpty(q))
            {
                context.Log("缺少参数:-q", LogLeve.Error); return;
            }

            var connStr = context.Sessions.GetString(n);

            if (string.IsNullOrEmpty(connStr))
            {
                context.Log("连接:" + n + ",不存在", LogLeve.Error);
                return;
            }

            try
            {
                // A null or unparsable -t leaves cmt at its default, text. Numeric strings also
                // parse, so "1" gives proc, and any value other than text, even an undefined one
                // such as "7", selects a stored procedure below.
                _ = Enum.TryParse(t, out CommandType cmt);

                // The timer starts before the connection opens, so the logged time includes
                // opening it as well as running the statement.
                var stopwatch = new Stopwatch(); 
                stopwatch.Start();

                using var conn = new SqlConnection(connStr);
                using var cmd = new SqlCommand(q, conn)
                {
                    CommandType = cmt == CommandType.text ? System.Data.CommandType.Text : System.Data.CommandType.StoredProcedure,
                };

                conn.Open();

                var result = await cmd.ExecuteNonQueryAsync();
                context.Log(string.Format("Execute.Rows: {0} Rows", result), LogLeve.Info, true); // int rows

                stopwatch.Stop();
                context.Log(string.Format("Sqlserver.Execute.Timer: {0} ms", stopwatch.ElapsedMilliseconds), LogLeve.Info);
            }
            catch (Exception err)
            {
                context.Log(err.Message, LogLeve.Error, true);
            }
        }
    }
}
