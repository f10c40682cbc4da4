using CliWrap;
using CliWrap.Buffered;

namespace AiFixBuild.Tests;

/// <summary>
/// Starts the built program as a user does, on target projects made in temporary folders, with the
/// agent stand-ins from stubs/.
/// </summary>
public static class ProgramRunner
{
	/// <summary>
	/// Gets the repository's stubs folder.
	/// </summary>
	public static readonly string StubsDirectory = FindStubs();

	/// <summary>
	/// The folder of the real dotnet executable, behind the link on PATH; dnx lies there.
	/// </summary>
	private static readonly string DotnetDirectory = FindDotnetDirectory();

	/// <summary>
	/// Runs the program with the given arguments and returns its exit code and all it printed.
	/// </summary>
	/// <param name="arguments">The command line.</param>
	/// <param name="environment">Variables to set for the program; a null value removes one.</param>
	public static async Task<(int ExitCode, string Output)> RunAsync(
		IEnumerable<string> arguments,
		IReadOnlyDictionary<string, string?>? environment = null)
	{
		var result = await Cli.Wrap("dotnet")
			.WithArguments([Path.Combine(AppContext.BaseDirectory, "AiFixBuild.dll"), .. arguments])
			.WithEnvironmentVariables(env =>
			{
				env.Set("ANTHROPIC_DEFAULT_OPUS_MODEL", "stand-in-model");
				env.Set("PATH", $"{Environment.GetEnvironmentVariable("PATH")}:{DotnetDirectory}");
				env.Set(environment ?? new Dictionary<string, string?>());
			})
			.WithValidation(CommandResultValidation.None)
			.ExecuteBufferedAsync();

		return (result.ExitCode, result.StandardOutput + result.StandardError);
	}

	/// <summary>
	/// Makes a console project in a new temporary folder and returns the folder.
	/// </summary>
	/// <param name="program_source">The contents of Program.cs.</param>
	/// <param name="package_references">PackageReference elements for the project file.</param>
	public static string MakeProject(string program_source, string package_references = "")
	{
		var directory = Directory.CreateTempSubdirectory("aifixbuild-target-").FullName;
		File.WriteAllText(Path.Combine(directory, "Target.csproj"), $"""
			<Project Sdk="Microsoft.NET.Sdk">
				<PropertyGroup>
					<OutputType>Exe</OutputType>
					<TargetFramework>net10.0</TargetFramework>
				</PropertyGroup>
				<ItemGroup>{package_references}</ItemGroup>
			</Project>
			""");
		File.WriteAllText(Path.Combine(directory, "Program.cs"), program_source);
		return directory;
	}

	private static string FindDotnetDirectory()
	{
		var dotnet = Environment.GetEnvironmentVariable("PATH")!.Split(':')
			.Select(directory => Path.Combine(directory, "dotnet"))
			.First(File.Exists);
		return Path.GetDirectoryName(new FileInfo(dotnet).ResolveLinkTarget(true)?.FullName ?? dotnet)!;
	}

	private static string FindStubs()
	{
		var directory = new DirectoryInfo(AppContext.BaseDirectory);
		while (!Directory.Exists(Path.Combine(directory.FullName, "stubs")))
		{
			directory = directory.Parent!;
		}

		return Path.Combine(directory.FullName, "stubs");
	}
}
