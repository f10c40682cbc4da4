// Stand-in for the lr-nuget-update .NET tool, which no registry here serves. Written from its one
// caller, UpdatePackagesTask: lr-nuget-update <directory> [--filter <comma-separated globs>].
// Each PackageReference of each project under the directory whose id matches a pattern (every one
// without a filter) is moved to the newest version that the configured NuGet sources serve. The
// NuGet work is handed to the SDK: `dotnet list package --outdated` and `dotnet add package`.
using System.Text.Json;
using System.Text.RegularExpressions;
using CliWrap;
using CliWrap.Buffered;

if (args.Length is not (1 or 3) || (args.Length == 3 && args[1] != "--filter"))
{
	WriteError("Usage: lr-nuget-update <directory> [--filter <comma-separated glob patterns>]");
	return 2;
}

var directory = Path.GetFullPath(args[0]);
// Example: "Microsoft*,Serilog*" matches Microsoft.Extensions.Logging and Serilog, not Newtonsoft.Json.
var patterns = args.Length == 3
	? args[2].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
		.Select(pattern => new Regex(
			"^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
			RegexOptions.IgnoreCase))
		.ToArray()
	: null;

string[] project_extensions = [".csproj", ".fsproj", ".vbproj"];
var projects = Directory.Exists(directory)
	? Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)
		.Where(path => project_extensions.Contains(Path.GetExtension(path)))
		.Order()
		.ToList()
	: [];

if (projects.Count == 0)
{
	WriteError($"No project found under {directory}.");
	return 1;
}

var change_count = 0;
foreach (var project in projects)
{
	var listing = await RunDotnetAsync("list", project, "package", "--outdated", "--format", "json");
	if (listing is null)
		return 1;

	// A package that several target frameworks share is listed once for each, but updated once.
	var updated_ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
	using var document = JsonDocument.Parse(listing);
	foreach (var listed_project in document.RootElement.GetProperty("projects").EnumerateArray())
	{
		if (!listed_project.TryGetProperty("frameworks", out var frameworks))
			continue;

		foreach (var framework in frameworks.EnumerateArray())
		{
			if (!framework.TryGetProperty("topLevelPackages", out var packages))
				continue;

			foreach (var package in packages.EnumerateArray())
			{
				var id = package.GetProperty("id").GetString()!;
				var old_version = package.GetProperty("requestedVersion").GetString();
				var new_version = package.GetProperty("latestVersion").GetString()!;

				if (patterns is not null && !patterns.Any(pattern => pattern.IsMatch(id)))
					continue;

				if (!updated_ids.Add(id))
					continue;

				if (await RunDotnetAsync("add", project, "package", id, "--version", new_version) is null)
					return 1;

				change_count++;
				Console.ForegroundColor = ConsoleColor.Green;
				Console.WriteLine($"  {id}: {old_version} -> {new_version} ({Path.GetRelativePath(directory, project)})");
				Console.ResetColor();
			}
		}
	}
}

Console.WriteLine(change_count == 0 ? "All matching packages are up to date." : $"{change_count} package(s) updated.");
return 0;

// Runs one SDK command and returns its output, or null after reporting its failure.
static async Task<string?> RunDotnetAsync(params string[] arguments)
{
	var result = await Cli.Wrap("dotnet")
		.WithArguments(arguments)
		.WithValidation(CommandResultValidation.None)
		.ExecuteBufferedAsync();

	if (result.ExitCode == 0)
		return result.StandardOutput;

	WriteError($"dotnet {string.Join(' ', arguments)} failed with exit code {result.ExitCode}:");
	Console.Error.WriteLine((result.StandardOutput + result.StandardError).Trim());
	return null;
}

static void WriteError(string message)
{
	Console.ForegroundColor = ConsoleColor.Red;
	Console.Error.WriteLine(message);
	Console.ResetColor();
}
