using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Ems;
using Xunit;

namespace Dalrivia.Test.Client.Api
{
	/// <summary>
	/// The built console as its users run it, with a stand-in eMS of its own on a free loopback port, in the folder
	/// that holds the sample order and request files.
	/// </summary>
	public sealed class ConsoleRun : IDisposable
	{
		public readonly EmsStandIn Ems;
		private readonly Process process;
		private readonly StringBuilder output = new StringBuilder();
		private int seen;

		/// <summary>
		/// Starts the console with these arguments, where {port} stands for the port of the given stand-in eMS, or of
		/// a new one.
		/// </summary>
		public ConsoleRun(string arguments = "c1 localhost {port}", EmsStandIn ems = null)
		{
			Ems = ems;
			if(Ems == null)
			{
				Ems = new EmsStandIn(Path.Combine(AppContext.BaseDirectory, "system.xml"));
				Ems.Start(0);
			}
			ProcessStartInfo start = new ProcessStartInfo("dotnet", "MApiTest.dll " + arguments.Replace("{port}", Ems.Port.ToString()));
			start.WorkingDirectory = AppContext.BaseDirectory;
			start.RedirectStandardInput = true;
			start.RedirectStandardOutput = true;
			process = Process.Start(start);
			new Thread(() =>
			{
				char[] buffer = new char[4096];
				int n;
				while((n = process.StandardOutput.Read(buffer, 0, buffer.Length)) > 0)
				{
					lock(output)
						output.Append(buffer, 0, n);
				}
			}) { IsBackground = true }.Start();
		}

		public ConsoleRun Type(params string[] lines)
		{
			foreach(string line in lines)
				process.StandardInput.WriteLine(line);
			return this;
		}

		/// <summary>Waits for the text after what was expected before, and returns the output up to its end.</summary>
		public string Expect(string text)
		{
			for(int waited = 0; waited < 20000; waited += 20)
			{
				lock(output)
				{
					string all = output.ToString();
					int at = all.IndexOf(text, seen);
					if(at >= 0)
					{
						string part = all.Substring(seen, at + text.Length - seen);
						seen = at + text.Length;
						return part;
					}
				}
				Thread.Sleep(20);
			}
			lock(output)
				Assert.Fail("Expected \"" + text + "\" after:\n" + output.ToString(seen, output.Length - seen));
			return null;
		}

		/// <summary>Types q with its options, waits for the console to end, and returns what it printed last.</summary>
		public string Quit(string line = "q")
		{
			string last = Type(line).Expect("Done.");
			WaitForExit();
			return last;
		}

		/// <summary>Ends the console's input, as at the end of a piped file.</summary>
		public ConsoleRun EndInput()
		{
			process.StandardInput.Close();
			return this;
		}

		public int WaitForExit()
		{
			Assert.True(process.WaitForExit(20000));
			return process.ExitCode;
		}

		/// <summary>Writes a copy of a sample file with one text replaced, for a case that the samples lack.</summary>
		public static string Variant(string file, string text, string replacement)
		{
			string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "-" + file);
			File.WriteAllText(path, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, file)).Replace(text, replacement));
			return path;
		}

		public void Dispose()
		{
			// A console that a failed test leaves running is killed.
			if(!process.HasExited)
				process.Kill();
			Ems.Stop();
		}
	}
}
