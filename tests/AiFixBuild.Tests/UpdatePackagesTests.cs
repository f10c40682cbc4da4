/*
 * Tests the update-packages command, which calls lr-nuget-update through dnx, with the stub packed
 * into a local folder feed. StandInFeed is a class fixture: its constructor starts one dotnet
 * pack, and each test awaits Packed, then writes a NuGet.Config into its target folder so the feed
 * sits beside nuget.org. Every run sets NUGET_PACKAGES to the fixture's own cache.
 */
using CliWrap;
using Xunit;

namespace AiFixBuild.Tests;

/// <summary>
/// Packs the lr-nuget-update stand-in into a folder feed once, with an empty package cache so dnx
/// takes the stand-in as it is now.
/// </summary>
public sealed class StandInFeed
{
	/// <summary>
	/// Static, so a single temporary root is made per test process.
	/// </summary>
	private static readonly string Root = Directory.CreateTempSubdirectory("aifixbuild-feed-").FullName;

	public readonly string FeedDirectory = Path.Combine(Root, "feed");

	public readonly string PackageCache = Path.Combine(Root, "packages");

	/// <summary>
	/// Started but not awaited in the constructor; a failed pack throws from each test's await.
	/// </summary>
	public readonly Task Packed;

	public StandInFeed()
	{
		Packed = Cli.Wrap("dotnet")
			.WithArguments(["pack", Path.Combine(ProgramRunner.StubsDirectory, "lr-nuget-update"), "-o", FeedDirectory])
			.ExecuteAsync();
	}

	/// <summary>
	/// Writes a NuGet.Config that adds the feed beside nuget.org into the target folder.
	/// </summary>
	public void Configure(string target_directory)
	{
		File.WriteAllText(Path.Combine(target_directory, "NuGet.Config"), $"""
			<configuration>
				<packageSources>
					<add key="lr-nuget-update stand-in" value="{FeedDirectory}" />
					<add key="nuget.org" value="https://api.nuget.org/v3/index.json" />
				</packageSources>
			</configuration>
			""");
	}
}

/// <summary>
/// xUnit builds one StandInFeed for all tests in this class and passes it in here.
/// </summary>
public class UpdatePackagesTests(StandInFeed feed) : IClassFixture<StandInFeed>
{
	[Fact]
	public async Task UpdatePackages_Filter_UpdatesMatchingPackageThenFixesBuild()
	{
		await feed.Packed;
		// Two outdated references, of which the filter selects only Newtonsoft.Json.
		var project = ProgramRunner.MakeProject("System.Console.WriteLine(\"ok\");", """
			<PackageReference Include="Newtonsoft.Json" Version="13.0.1" />
			<PackageReference Include="Serilog" Version="2.12.0" />
			""");
		feed.Configure(project);

		var (exit_code, output) = await RunAsync(["--working-dir", project, "--filter", "Newtonsoft*"]);

		Assert.Equal(0, exit_code);
		Assert.Contains("> dnx -y lr-nuget-update", output);
		Assert.Contains("Newtonsoft.Json: 13.0.1 -> ", output);
		Assert.Contains("Packages updated. Now attempting to build...", output);
		Assert.Contains("Build fixed successfully.", output);
		var project_file = File.ReadAllText(Path.Combine(project, "Target.csproj"));
		// Only the removal of the old version is checked, because the new one is whatever the
		// sources serve at run time; Serilog must keep 2.12.0.
		Assert.DoesNotContain("\"Newtonsoft.Json\" Version=\"13.0.1\"", project_file);
		Assert.Contains("\"Serilog\" Version=\"2.12.0\"", project_file);
	}

	[Fact]
	public async Task UpdatePackages_FolderWithoutProject_FailsWithoutStartingAgent()
	{
		await feed.Packed;
		// The folder holds only NuGet.Config, so the tool finds no project and exits with 1.
		var folder = Directory.CreateTempSubdirectory("aifixbuild-empty-").FullName;
		feed.Configure(folder);

		var (exit_code, output) = await RunAsync(["--working-dir", folder]);

		Assert.Equal(1, exit_code);
		Assert.Contains("No project found under", output);
		Assert.Contains("Package update failed.", output);
		Assert.DoesNotContain("Fixing build in", output);
	}

	/// <summary>
	/// Every run uses the claude stub and the fixture's package cache.
	/// </summary>
	private Task<(int ExitCode, string Output)> RunAsync(string[] options) =>
		ProgramRunner.RunAsync(
			["update-packages", "--agent", "claude", "--cli-path", Path.Combine(ProgramRunner.StubsDirectory, "claude"), .. options],
			new Dictionary<string, string?> { ["NUGET_PACKAGES"] = feed.PackageCache });
}
