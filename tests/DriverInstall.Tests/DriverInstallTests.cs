/*
 * Runs DriverInstall as a child process under mono and checks its console output and what it
 * leaves in the driver store. Both tests go through Run, which points the program's setup library
 * at two fresh temporary folders through environment variables. One test seeds the expected INF
 * and the other leaves it out.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

public class DriverInstallTests : IDisposable
{
	/// <summary>
	/// xUnit builds a new instance for each test, so every test starts with empty folders of its
	/// own.
	/// </summary>
	readonly string programFiles = Directory.CreateTempSubdirectory().FullName;
	readonly string driverStore = Directory.CreateTempSubdirectory().FullName;

	public void Dispose()
	{
		Directory.Delete(programFiles, true);
		Directory.Delete(driverStore, true);
	}

	/// <summary>
	/// Single throws if the key is missing or repeated, so a badly configured test assembly fails
	/// every test.
	/// </summary>
	static string Setting(string key) =>
		typeof(DriverInstallTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value;

	// Starts DriverInstall as the README does: mono, the stand-in on LD_LIBRARY_PATH, its settings.
	string Run()
	{
		var start = new ProcessStartInfo("mono", "\"" + Setting("DriverInstall") + "\"") { RedirectStandardOutput = true };
		start.Environment["LD_LIBRARY_PATH"] = Setting("SetupApi");
		start.Environment["SETUPAPI_PROGRAMFILES"] = programFiles;
		start.Environment["SETUPAPI_INFDIR"] = driverStore;
		using var process = Process.Start(start);
		// Reading all output before WaitForExit keeps the child from blocking on a full output
		// pipe.
		string output = process.StandardOutput.ReadToEnd();
		process.WaitForExit();
		return output;
	}

	[Fact]
	public void StagesTheBootloaderInf()
	{
		// The INF where DriverInstall looks for it.
		string inf = "[Version]\nSignature=\"$Windows NT$\"\n";
		string drivers = Directory.CreateDirectory(Path.Combine(programFiles, "Syvevex Designs", "Melvanor", "Drivers")).FullName;
		File.WriteAllText(Path.Combine(drivers, "Bootloader.inf"), inf);

		Assert.Contains("Bootloader Driver installed successfully.", Run());
		// The first INF staged into the empty store is expected as oem0.inf, with its text
		// unchanged.
		Assert.Equal(inf, File.ReadAllText(Path.Combine(driverStore, "oem0.inf")));
	}

	[Fact]
	public void MissingInfPrintsTheFileNotFoundError()
	{
		// No INF is written, so the Drivers folder does not exist.
		string output = Run();

		Assert.Contains("Cannot find the specified file", output); // Mono's Win32Exception text for ENOENT (2)
		Assert.DoesNotContain("installed successfully", output);
		Assert.Empty(Directory.GetFiles(driverStore));
	}
}
