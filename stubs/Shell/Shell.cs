// Stand-in for the command shell that loads the plug-in, which can't be had here: it starts the
// plug-in's Startup, and parses and dispatches command lines to the registered commands.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

using Ixvivan.Shell.Abstractions;

namespace Ixvivan.Shell.Host
{
    public class Shell
    {
        private readonly ShellHostBuilder builder = new ShellHostBuilder();

        public Dictionary<string, object> Sessions { get; } = new Dictionary<string, object>();
        public string CurrentDirectory { get; set; } = Directory.GetCurrentDirectory();

        public Shell(IStartup startup)
        {
            startup.ConfigureServices(new ConfigurationBuilder().Build(), new ServiceCollection());
            startup.Configure(builder);
        }

        /// <summary>
        /// Runs one command line: its first word is the command's key, the rest its parameters.
        /// </summary>
        public void Run(string line)
        {
            // Double quotes group words and are removed.
            var words = Regex.Matches(line, "(?:\"[^\"]*\"|[^\\s\"])+").Select(m => m.Value.Replace("\"", "")).ToList();
            if (words.Count == 0)
                return;

            // A word that starts with - is a key whose value is the next word; any other word is a
            // key with no value. A repeated word keeps its last value.
            var parameters = new Dictionary<string, object>();
            for (int i = 1; i < words.Count; i++)
                parameters[words[i]] = words[i].StartsWith('-') && i + 1 < words.Count ? words[++i] : null;

            var context = new ShellContext
            {
                Parameters = new ReadOnlyDictionary<string, object>(parameters),
                Sessions = Sessions,
                CurrentDirectory = CurrentDirectory,
                CurrentCommandString = line,
            };

            if (words[0] == "help")
            {
                foreach (var option in builder.Commands.Values)
                    Console.WriteLine(option.Key + option.Description);
            }
            else if (builder.Commands.TryGetValue(words[0], out var option))
            {
                using var command = (IShellCommand)Activator.CreateInstance(option.Type);
                command.Execute(context);
            }
            else
            {
                context.Log("unknown command: " + words[0], LogLeve.Error);
            }
        }
    }
}
