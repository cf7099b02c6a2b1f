/*
 * Stores a connection string in the shell session under a name, DbConnection by default, where the
 * query and exc commands look it up. The value comes from -c, from the first bare argument, or
 * from the ConnectionStrings section of a JSON configuration file. With no arguments at all,
 * appsettings.json in the working directory is used. When a file is read, the built configuration
 * is also kept in the session.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

using Microsoft.Extensions.Configuration;

using Ixvivan.Shell.Abstractions;

namespace Ixvivan.Shell.Sqlserver
{
    public class SetShellCommand : IShellCommand
    {
        public void Dispose()
        {
        }
        public void Execute(ShellContext context)
        {
            ReadOnlyDictionary<string, object> args = context.Parameters;

            var (configFile, connectString, name) = (args.GetString("-f"), args.GetString("-c"), args.GetString("-n") ?? "DbConnection");

            // Without any argument the default file must exist in the working directory; its path
            // then goes to the configuration-file branch below.
            if (args.Count <= 0)
            {
                var config = Path.Combine(context.CurrentDirectory, "appsettings.json");
                if (!File.Exists(config))
                {
                    context.Log("不存在配置文件:appsettings.json", LogLeve.Error);
                    return;
                }

                configFile = config;
            }
            // The bare first argument is used only when neither -f nor -c is given, and -c takes
            // precedence over -f when both are present.
            if (string.IsNullOrEmpty(configFile) && string.IsNullOrEmpty(connectString))
            {
                var value = args.Keys.First();
                Add(context, name, value.Trim().TrimStart('"').TrimEnd('"'));
            }
            else if (!string.IsNullOrEmpty(connectString))
            {
                Add(context, name, connectString);
            }
            else if (!string.IsNullOrEmpty(configFile))
            {
                try
                {
                    if (!Path.IsPathRooted(configFile))
                        configFile = Path.Combine(context.CurrentDirectory, configFile);

                    var configuration = new ConfigurationBuilder()
                             .SetBasePath(context.CurrentDirectory)
                             .AddJsonFile(configFile, optional: false, reloadOnChange: true)
                             .Build();

                    // GetConnectionString reads ConnectionStrings:name from the file; if the file
                    // has no such entry, the stored value is null.
                    Add(context, name, configuration.GetConnectionString(name));

                    // The built configuration is kept in the session under "Configuration",
                    // replacing and disposing any earlier one, so its file watcher stops.
                    if (context.Sessions.ContainsKey("Configuration"))
                    {
                        (context.Sessions["Configuration"] as IDisposable)?.Dispose();
                        context.Sessions["Configuration"] = configuration;
                    }
                    else
                        context.Sessions.Add("Configuration", configuration);

                    context.Log("配置成功:" + context.Sessions.GetString(name), LogLeve.Success);
                }
                catch (Exception err)
                {
                    context.Log(err.Message, LogLeve.Error, true);
                }
            }

        }

        /// <summary>
        /// Inserts or overwrites the session entry, so setting the same name twice keeps only the
        /// latest value.
        /// </summary>
        private void Add(ShellContext context, string n, string c)
        {
            if (context.Sessions.ContainsKey(n))
                context.Sessions[n] = c;
            else
                context.Sessions.Add(n, c);
        }
    }
}
