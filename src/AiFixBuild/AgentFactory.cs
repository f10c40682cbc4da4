namespace AiFixBuild;

/// <summary>
/// Creates the appropriate <see cref="ICodingAgent"/> based on agent type name.
/// </summary>
public static class AgentFactory
{
	/// <summary>
	/// Create a coding agent by type name.
	/// </summary>
	/// <param name="working_directory">Working directory for the agent.</param>
	/// <param name="agent_type">Agent type: "claude", "copilot", or "gemini". Pass null for auto-detection.</param>
	/// <param name="cli_path">Optional explicit CLI path override.</param>
	/// <returns>An <see cref="ICodingAgent"/> instance.</returns>
	/// <exception cref="InvalidOperationException">Thrown when the agent type is unknown or CLI is not found.</exception>
	public static ICodingAgent Create(string working_directory, string? agent_type, string? cli_path)
	{
		// An explicit agent type skips detection entirely, so an unknown name reaches the switch
		// and throws rather than falling back.
		var resolved_type = agent_type ?? AutoDetect();

		return resolved_type switch
		{
			"claude" => new ClaudeCodeAgent(working_directory, cli_path),
			"copilot" => new CopilotAgent(working_directory, cli_path),
			"gemini" => new GeminiAgent(working_directory, cli_path),
			_ => throw new InvalidOperationException(
				$"Unknown agent type: '{resolved_type}'. Valid types: claude, copilot, gemini"),
		};
	}

	/// <summary>
	/// Try to auto-detect an available coding agent CLI.
	/// </summary>
	private static string AutoDetect()
	{
		// Detection order sets the preference: claude first, then copilot, then gemini; the first
		// CLI found wins.
		if (CanResolve("claude"))
			return "claude";

		if (CanResolve("copilot"))
			return "copilot";

		if (CanResolve("gemini"))
			return "gemini";

		throw new InvalidOperationException(
			"No coding agent CLI found. Install one of: claude (Claude Code), copilot (GitHub Copilot), gemini (Gemini CLI). " +
			"Or specify --agent and --cli-path explicitly.");
	}

	/// <summary>
	/// Check if a CLI can be found.
	/// </summary>
	private static bool CanResolve(string name)
	{
		// Only these fixed install locations are checked, not PATH, so a CLI found solely on PATH
		// is not auto-detected.
		var user_home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
		var candidates = new[]
		{
			Path.Combine(user_home, ".local", "bin", name),
			$"/usr/local/bin/{name}",
			$"/opt/homebrew/bin/{name}",
		};

		foreach (var candidate in candidates)
		{
			if (File.Exists(candidate))
				return true;
		}

		return false;
	}
}
