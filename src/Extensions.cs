/*
 * Writes every row of a data reader as fixed-width text, either to the console or appended to a
 * text or CSV file, with a synchronous and an asynchronous variant that follow the same steps.
 * Output carries the working directory, target name and format that both variants use to choose
 * the destination; a name that is empty or "0" means the console. Each cell, header included, is
 * cut or padded to 20 characters and followed by the separator, so every line also ends with one.
 */
using System.Data.Common;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Ixvivan.Shell.Sqlserver
{
    public static class Extensions
    {
        /// <summary>
        /// Consumes the reader to its end; the header line is written even when the result has no
        /// rows.
        /// </summary>
        public static void ReadTo(this DbDataReader reader, Output output)
        {
            TextWriter writer = System.Console.Out;
            var separator = "   ";
            if (!string.IsNullOrEmpty(output.name) && !output.name.Equals("0"))
            {
                var path = output.name;
                // A missing or unparsable ext leaves tf at text, and "1" or "csv" gives csv. An
                // undefined number such as "2" gets the .csv extension but keeps the three-space
                // separator, because only csv switches it.
                _ = System.Enum.TryParse(output.ext, out ToFormat tf);

                var ext = tf == ToFormat.text ? "txt" : "csv";

                if (tf == ToFormat.csv)
                    separator = ",";

                // Only a relative name is combined with the working directory, and it gets .txt or
                // .csv only when it has no extension: "out" with csv becomes out.csv under
                // current. An absolute path is used exactly as given.
                if (!Path.IsPathRooted(output.name))
                    path = Path.Combine(output.current, output.name + (string.IsNullOrEmpty(Path.GetExtension(output.name)) ? "." + ext : ""));

                // The file is opened for appending, so repeated queries add to its end, each with
                // its own header line.
                writer = new StreamWriter(path, true, Encoding.UTF8);
            }
            // Only a file writer is disposed, also when a read or write throws; Console.Out stays
            // open.
            using var file = writer == System.Console.Out ? null : writer;

            for (int i = 0; i < reader.FieldCount; i++)
            {
                var value = reader.GetName(i);
                value = value.Length > 20 ? value.Substring(0, 20) : value;

                writer.Write(value.PadRight(20, ' '));
                writer.Write(separator);
            }
            writer.WriteLine();

            while (reader.Read())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    // A database null turns into an empty string here, so it prints as 20 spaces.
                    var value = reader.GetValue(i).ToString();
                    value = value.Length > 20 ? value.Substring(0, 20) : value;

                    writer.Write(value.PadRight(20, ' '));
                    writer.Write(separator);
                }

                writer.WriteLine();
            }
            writer.Flush();
        }
        /// <summary>
        /// Follows the same steps as ReadTo, but reads rows, writes text and disposes the file
        /// writer asynchronously.
        /// </summary>
        public static async Task ReadToAsync(this DbDataReader reader, Output output)
        {
            TextWriter writer = System.Console.Out;
            var separator = "   ";

            if (!string.IsNullOrEmpty(output.name) && !output.name.Equals("0"))
            {
                var path = output.name;
                _ = System.Enum.TryParse(output.ext, out ToFormat tf);

                var ext = tf == ToFormat.text ? "txt" : "csv";

                if (tf == ToFormat.csv)
                    separator = ",";

                if (!Path.IsPathRooted(output.name))
                    path = Path.Combine(output.current, output.name + (string.IsNullOrEmpty(Path.GetExtension(output.name)) ? "." + ext : ""));

                writer = new StreamWriter(path, true, Encoding.UTF8);
            }
            await using var file = writer == System.Console.Out ? null : writer;

            for (int i = 0; i < reader.FieldCount; i++)
            {
                var value = reader.GetName(i);
                value = value.Length > 20 ? value.Substring(0, 20) : value;

                await writer.WriteAsync(value.PadRight(20, ' '));
                await writer.WriteAsync(separator);

            }
            await writer.WriteLineAsync();

            while (await reader.ReadAsync())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    var value = reader.GetValue(i).ToString();
                    value = value.Length > 20 ? value.Substring(0, 20) : value;

                    await writer.WriteAsync(value.PadRight(20, ' '));
                    await writer.WriteAsync(separator);
                }

                await writer.WriteLineAsync();
            }

            await writer.FlushAsync();

        }
    }
    /// <summary>
    /// Holds the destination settings: current is the base directory for relative names, name is
    /// the file path or "0" for the console, and ext is the format name or number.
    /// </summary>
    public class Output
    {
        public Output(string workDirectory, string name, string ext)
        {
            this.current = workDirectory;
            this.name = name;
            this.ext = ext;
        }
        public string name { get; set; }
        public string current { get; set; }
        public string ext { get; set; }
    }
}
