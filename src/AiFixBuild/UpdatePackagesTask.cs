/*
 * Updates package references in a working directory by running the external dnx tool with
 * lr-nuget-update. Only if that exits with code 0 does it build a FixBuildTask with the same
 * directory, agent type and CLI path, and return that task's result. The tool's output is streamed
 * to the console as it arrives. A launch failure, cancellation or nonzero exit stops before the
 * build step and returns false.
 */
using CliWrap;

namespace AiFixBuild;

public sealed class UpdatePackagesTask
{
    private readonly string _working_directory;
    /// <summary>
    /// These two values are not used here; they are only passed on to FixBuildTask.
    /// </summary>
    private readonly string? _agent_type;
    private readonly string? _cli_path;

    public UpdatePackagesTask(string working_directory, string? agent_type = null, string? cli_path = null)
    {
        _working_directory = working_directory;
        _agent_type = agent_type;
        _cli_path = cli_path;
    }

    /// <summary>
    /// A null filter leaves out the --filter option, so every package is left to the tool's default
    /// selection.
    /// </summary>
    public async Task<bool> ExecuteAsync(string? filter, CancellationToken cancellation_token = default)
    {
        Console.ForegroundColor = ConsoleColor.Magenta;
        Console.WriteLine($"Updating packages in {_working_directory}");
        if (filter is not null)
        {
            Console.WriteLine($"   Filter: {filter}");
        }
        Console.ResetColor();
        Console.WriteLine();

        var update_ok = await RunNugetUpdateAsync(filter, cancellation_token);

        if (!update_ok)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine("Package update failed.");
            Console.ResetColor();
            return false;
        }

        Console.WriteLine();
        Console.ForegroundColor = ConsoleColor.Cyan;
        Console.WriteLine("Packages updated. Now attempting to build...");
        Console.ResetColor();
        Console.WriteLine();

        // A new FixBuildTask is created per run, after the update has finished successfully.
        var fix_build = new FixBuildTask(_working_directory, _agent_type, _cli_path);
        return await fix_build.ExecuteAsync(cancellation_token);
    }

    private async Task<bool> RunNugetUpdateAsync(string? filter, CancellationToken cancellation_token)
    {
        // Example: directory "/src/app" with filter "Foo" → dnx -y lr-nuget-update /src/app
        // --filter Foo.
        var arguments = new List<string>
        {
            "-y",
            "lr-nuget-update",
            _working_directory,
        };

        if (filter is not null)
        {
            arguments.Add("--filter");
            arguments.Add(filter);
        }

        Console.ForegroundColor = ConsoleColor.DarkGray;
        // This echo joins the arguments with plain spaces only for display; the real call passes
        // them as a list, which CliWrap escapes one by one.
        Console.WriteLine($"  > dnx {string.Join(' ', arguments)}");
        Console.ResetColor();

        try
        {
            var result = await Cli.Wrap("dnx")
                .WithArguments(arguments)
                .WithWorkingDirectory(_working_directory)
                .WithValidation(CommandResultValidation.None)
                .WithStandardOutputPipe(PipeTarget.ToDelegate((string line) =>
                {
                    Console.WriteLine(line);
                    return Task.CompletedTask;
                }))
                .WithStandardErrorPipe(PipeTarget.ToDelegate((string line) =>
                {
                    // Blank stderr lines are skipped. The colour is reset before the newline so
                    // the next output starts in the default colour.
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        Console.ForegroundColor = ConsoleColor.DarkYellow;
                        Console.Write(line);
                        Console.ResetColor();
                        Console.WriteLine();
                    }
                    return Task.CompletedTask;
                }))
                .ExecuteAsync(cancellation_token);

            // Only exit code 0 lets ExecuteAsync continue to the build step.
            return result.ExitCode == 0;
        }
        catch (OperationCanceledException)
        {
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine("Operation cancelled.");
            Console.ResetColor();
            return false;
        }
        catch (Exception ex)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine($"Error running lr-nuget-update: {ex.Message}");
            Console.ResetColor();
            return false;
        }
    }
}
