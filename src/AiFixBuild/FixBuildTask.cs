namespace AiFixBuild;

/// <summary>
/// The core build-fixing agent loop, using any coding agent CLI.
/// </summary>
public sealed class FixBuildTask
{
	private readonly string _working_directory;
	private readonly string? _agent_type;
	private readonly string? _cli_path;

	/// <summary>
	/// Initializes a new instance of the <see cref="FixBuildTask"/> class.
	/// </summary>
	/// <param name="working_directory">Path to the project directory to fix.</param>
	/// <param name="agent_type">Agent type: "claude", "copilot", or "gemini". Pass null for auto-detection.</param>
	/// <param name="cli_path">Optional explicit CLI path. Pass null for auto-detection.</param>
	public FixBuildTask(string working_directory, string? agent_type = null, string? cli_path = null)
	{
		_working_directory = working_directory;
		_agent_type = agent_type;
		_cli_path = cli_path;
	}

	/// <summary>
	/// Execute the fix-build agent loop.
	/// </summary>
	/// <param name="cancellation_token">Cancellation token.</param>
	/// <returns>True if the build was successfully fixed.</returns>
	public async Task<bool> ExecuteAsync(CancellationToken cancellation_token = default)
	{
		Console.ForegroundColor = ConsoleColor.Magenta;
		Console.WriteLine($"Fixing build in {_working_directory}");
		Console.ResetColor();
		Console.WriteLine();

		// The prompt tells the agent to retry a failed build once before editing code, since the
		// first build after restore can fail transiently.
		var prompt = """
			You are a build-fixing agent. Your goal is to make this .NET project build successfully.

			IMPORTANT: The first `dotnet build` attempt after a restore sometimes fails spuriously (e.g. NuGet
			source generation or incremental build issues). If a build fails, ALWAYS retry once before
			investigating errors. Only start fixing code if the build fails TWICE in a row with the same errors.

			PROCEDURE:
			1. Run `dotnet restore` to restore packages.
			2. Run `dotnet build` to attempt a build.
			3. If the build fails, run `dotnet build` ONE MORE TIME (the first failure may be transient).
			4. If the build fails again with the same errors, analyze the error output carefully.
			5. Read the failing source files to understand the context.
			6. Fix the issues — common problems include:
			   - Missing using directives
			   - API changes after package updates (method signatures, renamed types, removed members)
			   - Nullable reference type warnings promoted to errors
			   - Obsolete API usage
			   - Breaking changes between package versions
			7. After fixing, run `dotnet build` again to verify.
			8. Repeat until the build succeeds or you've exhausted all reasonable fixes.

			RULES:
			- Do NOT change the project's target framework or remove package references to "fix" the build.
			- Prefer minimal, targeted fixes over large refactors.
			- If you must change an API call due to a breaking change, match the original intent as closely as possible.
			- If you cannot fix an issue, explain clearly what the problem is and what you tried.
			""";

		// Agent creation happens after the banner, so a missing CLI or model variable throws here
		// and is not turned into a false result.
		using var agent = AgentFactory.Create(_working_directory, _agent_type, _cli_path);

		// The whole fix loop runs inside one agent prompt; success is only what the agent's CLI
		// reports, not a build this class verifies.
		var result = await agent.PromptAsync(prompt, cancellation_token);

		Console.WriteLine();
		if (result)
		{
			Console.ForegroundColor = ConsoleColor.Green;
			Console.WriteLine("Build fixed successfully.");
		}
		else
		{
			Console.ForegroundColor = ConsoleColor.Red;
			Console.WriteLine("Failed to fix build.");
		}

		Console.ResetColor();

		Console.ForegroundColor = ConsoleColor.Magenta;
		// The total is printed whether the fix succeeded or failed, so spend is visible either
		// way.
		Console.WriteLine($"Total cost: ${agent.TotalCostUsd:F4}");
		Console.ResetColor();

		return result;
	}
}
