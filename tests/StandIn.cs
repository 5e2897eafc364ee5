using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Belrovik.Sybedor.Communication;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Belrovik.Sybedor.Communication.Tests
{
	/// <summary>
	/// A virtual serial line (socat) with the stand-in register of stubs/ on its far end, in a
	/// folder of its own; device 1 of Communic.cfg is pointed at the line.
	/// </summary>
	public sealed class StandIn : IDisposable
	{
		public static readonly string SettingsFile = Path.Combine(AppContext.BaseDirectory, "Communic.cfg");

		private readonly Process socat;
		private readonly Process register;

		public string Folder { get; } = Directory.CreateTempSubdirectory("sybedor-").FullName;
		public string Port => Path.Combine(Folder, "ecr");
		public string TablesFile => Path.Combine(Folder, "tables.txt");
		private string RegisterEnd => Path.Combine(Folder, "register");

		/// <summary>The line alone: nothing reads its far end.</summary>
		public StandIn()
		{
			socat = Process.Start("socat", $"pty,raw,echo=0,link={Port} pty,raw,echo=0,link={RegisterEnd}");
			WaitFor(() => File.Exists(Port) && File.Exists(RegisterEnd));
		}

		/// <param name="tables">the register's tables file (table;index;data lines), or null</param>
		public StandIn(string tables, params string[] options) : this()
		{
			if (tables != null) File.WriteAllText(TablesFile, tables);
			var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Folder };
			foreach (string argument in new[] { Path.Combine(AppContext.BaseDirectory, "SybedorRegister.dll"), "--port", RegisterEnd, "--tables", TablesFile }.Concat(options))
				start.ArgumentList.Add(argument);
			register = Process.Start(start);
			// Ready once the register holds its end of the line open.
			string terminal = new FileInfo(RegisterEnd).LinkTarget;
			WaitFor(() => Directory.GetFiles($"/proc/{register.Id}/fd").Any(fd => new FileInfo(fd).LinkTarget == terminal));

			Set("Devices/Device[@ID=\"1\"]/SerialPort/@Name", Port);
		}

		public static void WaitFor(Func<bool> condition)
		{
			for (int i = 0; i < 200 && !condition(); i++) Thread.Sleep(50);
			Assert.True(condition());
		}

		/// <summary>
		/// Runs a job on a provider, disposed afterwards: it holds the port exclusively.
		/// </summary>
		public static T Use<T>(SybedorProvider provider, Func<SybedorProvider, T> job)
		{
			try
			{
				return job(provider);
			}
			finally
			{
				provider.Dispose();
			}
		}

		/// <summary>Runs a job on a provider for device 1, which Communic.cfg points at this line.</summary>
		public T Use<T>(Func<SybedorProvider, T> job) => Use(new SybedorProvider("1"), job);

		public void Use(Action<SybedorProvider> job) => Use(provider => { job(provider); return 0; });

		/// <summary>Sets one value of the settings file that every provider reads.</summary>
		public static void Set(string path, string value)
		{
			var settings = new Configuration(SettingsFile);
			settings.SetSetting(path, value);
			settings.SaveConfirguration();
		}

		/// <summary>Runs a job with one setting changed, then puts back the value it had.</summary>
		public static void WithSetting(string path, string value, Action job)
		{
			string old = new Configuration(SettingsFile).GetSetting(path);
			Set(path, value);
			try
			{
				job();
			}
			finally
			{
				Set(path, old);
			}
		}

		public void Dispose()
		{
			foreach (Process process in new[] { register, socat }.Where(process => process != null))
			{
				try { process.Kill(); process.WaitForExit(); } catch (InvalidOperationException) { }
			}
			Directory.Delete(Folder, true);
		}
	}
}
