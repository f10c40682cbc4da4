/*
 * Defines a command-line interface with fix-build and update-packages subcommands, parses the
 * arguments and runs the chosen action. Both subcommands share the same option objects for agent,
 * CLI path and working directory; only update-packages takes the filter. Each action builds its
 * task object, awaits it with the parser's cancellation token and sets a process exit code of 1
 * when the task reports failure.
 */
using System.CommandLine;
using AiFixBuild;

var agent_option = new Option<string>("--agent")
{
	Description =
		"Coding agent to use: claude, copilot, or gemini. Auto-detected if not specified (prefers claude > copilot > gemini).",
};

var cli_path_option = new Option<string>("--cli-path")
{
	Description = "Path to the coding agent CLI executable. Auto-detected if not specified.",
};

var working_dir_option = new Option<string>("--working-dir")
{
	Description = "The target project directory. Defaults to current directory.",
};

var filter_option = new Option<string>("--filter")
{
	Description =
		"Comma-separated glob patterns to filter packages (e.g. \"Microsoft*,Serilog*\"). Passed through to lr-nuget-update.",
};

var fix_build_command = new Command("fix-build", "Fix build errors using a coding agent CLI.");
// The same option instances are registered on both commands, so either action reads its values
// through the same objects.
fix_build_command.Add(agent_option);
fix_build_command.Add(cli_path_option);
fix_build_command.Add(working_dir_option);

var update_packages_command = new Command("update-packages", "Update NuGet packages and fix any resulting build errors.");
update_packages_command.Add(filter_option);
update_packages_command.Add(agent_option);
update_packages_command.Add(cli_path_option);
update_packages_command.Add(working_dir_option);

var root_command = new RootCommand("AI-powered .NET build fixer using coding agent CLIs (Claude Code, GitHub Copilot, Gemini).");
root_command.Add(fix_build_command);
root_command.Add(update_packages_command);


fix_build_command.SetAction(async (result, cancellation_token) =>
{
	var agent_type = result.GetValue(agent_option);
	var cli_path = result.GetValue(cli_path_option);
	// Without --working-dir the task runs in the current directory; agent and CLI path stay null
	// when omitted, which leaves detection to AgentFactory.
	var working_dir = result.GetValue(working_dir_option) ?? Directory.GetCurrentDirectory();

	var task = new FixBuildTask(working_dir, agent_type, cli_path);
	var success = await task.ExecuteAsync(cancellation_token);

	if (!success)
	{
		Environment.ExitCode = 1;
	}
});

update_packages_command.SetAction(async (result, cancellation_token) =>
{
	var agent_type = result.GetValue(agent_option);
	var cli_path = result.GetValue(cli_path_option);
	var working_dir = result.GetValue(working_dir_option) ?? Directory.GetCurrentDirectory();
	var filter = result.GetValue(filter_option);

	// The filter goes to ExecuteAsync rather than the constructor and is null when --filter is
	// omitted.
	var task = new UpdatePackagesTask(working_dir, agent_type, cli_path);
	var success = await task.ExecuteAsync(filter, cancellation_token);

	if (!success)
	{
		Environment.ExitCode = 1;
	}
});

// A completed action makes InvokeAsync return 0, so the value the actions set through
// Environment.ExitCode is returned then; a parse error or exception keeps its own code.
var exit_code = await root_command.Parse(args).InvokeAsync();
return exit_code != 0 ? exit_code : Environment.ExitCode;
