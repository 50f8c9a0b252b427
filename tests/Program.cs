/*
 * Starts one of the built .exe files under mono with quoted arguments and optional environment
 * variables, writes the given input to its standard input, and collects exit code, raw output
 * bytes, decoded output and standard error. ReadDump turns the output of a successful run into
 * messages through a temp file and DumpReader.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using MailMigrator.Core.Dumps;
using MailMigrator.Core.Entities;

namespace Tests
{
	// Runs a built program under Mono as a user does, feeding standard input and reading its output.
	public class Program
	{
		public int ExitCode;
		public string Output;
		public byte[] OutputBytes;
		public string Error;

		/// <summary>
		/// The test assembly's folder, where the tested programs and the test data are expected to
		/// sit.
		/// </summary>
		public static string Dir => Path.GetDirectoryName(new System.Uri(typeof(Program).Assembly.CodeBase).LocalPath);

		public static Program Run(string exe, string[] args, string input, Encoding encoding = null, IDictionary<string, string> env = null)
		{
			var info = new ProcessStartInfo("mono", string.Join(" ", new[] { Path.Combine(Dir, exe) }.Concat(args).Select(Quote))) {
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
			};
			foreach (var pair in env ?? new Dictionary<string, string>())
				info.EnvironmentVariables[pair.Key] = pair.Value;
			using (var process = Process.Start(info)) {
				// Both output pipes are drained in the background before input is written, so a
				// child that fills one pipe cannot stall while the test is still writing.
				var error = process.StandardError.ReadToEndAsync();
				var output = new MemoryStream();
				// Output is copied as raw bytes because dumps are binary; Output is decoded later
				// from the same bytes.
				var copy = process.StandardOutput.BaseStream.CopyToAsync(output);
				if (input != null) {
					byte[] bytes = (encoding ?? Encoding.UTF8).GetBytes(input);
					process.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
				}
				// Standard input is closed even when there is no input, so a program reading to
				// end of input can continue.
				process.StandardInput.Close();
				// Waiting for the copy before WaitForExit makes OutputBytes complete.
				copy.Wait();
				process.WaitForExit();
				var result = new Program { ExitCode = process.ExitCode, OutputBytes = output.ToArray(), Error = error.Result };
				result.Output = (encoding ?? Encoding.UTF8).GetString(result.OutputBytes);
				return result;
			}
		}

		// The messages of the dump that a successful run wrote to standard output.
		public List<MailMessage> ReadDump()
		{
			Xunit.Assert.True(ExitCode == 0, Error);
			// DumpReader takes a file path, hence the temp file.
			string file = Path.GetTempFileName();
			File.WriteAllBytes(file, OutputBytes);
			var reader = new DumpReader(file);
			var messages = new List<MailMessage>();
			for (MailMessage message; (message = reader.ReadMessage()) != null;) {
				messages.Add(message);
			}
			reader.Close();
			File.Delete(file);
			return messages;
		}

		/// <summary>
		/// Wraps each argument in double quotes, doubling backslashes and escaping quotes, so that
		/// an argument with spaces stays one argument; for example C:\x becomes "C:\\x".
		/// </summary>
		static string Quote(string arg) => "\"" + arg.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
	}
}
