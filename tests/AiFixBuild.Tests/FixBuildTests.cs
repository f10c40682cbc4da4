/*
 * Runs the built program's fix-build command end to end through ProgramRunner, against console
 * projects made in temporary folders and the scripted agent CLIs under stubs/, and checks exit
 * codes and printed text. Most cases start a separate process, with environment changes passed per
 * run. The session-resume case instead builds ClaudeCodeAgent inside the test process and sets its
 * model variable there. The failure cases assert that a missing or unusable agent stops the run
 * before any prompt reaches a CLI.
 */
using Xunit;

namespace AiFixBuild.Tests;

public class FixBuildTests
{
	/// <summary>
	/// One top-level statement, enough for the project to compile; the compile-error case uses the
	/// same statement without its semicolon.
	/// </summary>
	private const string BuildingProgram = "System.Console.WriteLine(\"ok\");";

	/// <summary>
	/// Each row pairs an agent name, which is also its stub's file name under stubs/, with a
	/// session line and a tool-call line that this agent's output must contain.
	/// </summary>
	[Theory]
	[InlineData("claude", "🤖 Session started (model: stand-in-model)", "🔧 [Bash]")]
	[InlineData("copilot", "Session started (copilot,", "[shell]")]
	[InlineData("gemini", "Session started (gemini,", "[run_shell_command]")]
	public async Task FixBuild_ProjectThatBuilds_StreamsAgentOutputAndSucceeds(string agent, string session_line, string tool_line)
	{
		var project = ProgramRunner.MakeProject(BuildingProgram);

		// Passing --cli-path points the program straight at the stub, so nothing found on PATH or
		// in HOME picks the agent.
		var (exit_code, output) = await ProgramRunner.RunAsync(
			["fix-build", "--agent", agent, "--cli-path", Path.Combine(ProgramRunner.StubsDirectory, agent), "--working-dir", project]);

		Assert.Equal(0, exit_code);
		Assert.Contains(session_line, output);
		Assert.Contains(tool_line, output);
		// The stand-in resends the growing text a word at a time; only the new words are printed.
		Assert.Single(output.Split("Prompt received").Skip(1));
		Assert.Contains("`dotnet build` exited with code 0. Build succeeded.", output);
		Assert.Contains("Duration:", output);
		Assert.Contains("Build fixed successfully.", output);
		// Only the prefix is checked, so a cost of $0.00 or $0.05 both pass.
		Assert.Contains("Total cost: $0.0", output);
	}

	[Fact]
	public async Task FixBuild_ProjectWithCompileError_FailsWithExitCodeOne()
	{
		// The missing semicolon makes the C# compiler report CS1002.
		var project = ProgramRunner.MakeProject("System.Console.WriteLine(\"ok\")");

		var (exit_code, output) = await ProgramRunner.RunAsync(
			["fix-build", "--agent", "claude", "--cli-path", Path.Combine(ProgramRunner.StubsDirectory, "claude"), "--working-dir", project]);

		Assert.Equal(1, exit_code);
		Assert.Contains("error CS1002", output);
		Assert.Contains("Failed to fix build.", output);
		Assert.Contains("Total cost:", output);
	}

	[Fact]
	public async Task FixBuild_NoAgentOption_UsesFirstStandInFoundInHomeLocalBin()
	{
		// A fresh, empty HOME, so only the two copied files can be found.
		var home = Directory.CreateTempSubdirectory("aifixbuild-home-").FullName;
		var bin = Directory.CreateDirectory(Path.Combine(home, ".local", "bin")).FullName;
		// copilot is preferred to gemini when both are there.
		File.Copy(Path.Combine(ProgramRunner.StubsDirectory, "gemini"), Path.Combine(bin, "gemini"));
		File.Copy(Path.Combine(ProgramRunner.StubsDirectory, "copilot"), Path.Combine(bin, "copilot"));
		var project = ProgramRunner.MakeProject(BuildingProgram);

		var (exit_code, output) = await ProgramRunner.RunAsync(
			["fix-build", "--working-dir", project], new Dictionary<string, string?> { ["HOME"] = home });

		Assert.Equal(0, exit_code);
		Assert.Contains("Session started (copilot,", output);
		Assert.Contains("Build fixed successfully.", output);
	}

	[Fact]
	public async Task ClaudeAgent_SecondPromptAfterSuccess_ResumesSessionById()
	{
		// The agent is built in this process, so the variable is set here rather than through
		// RunAsync, and it stays set for later tests in the same process.
		Environment.SetEnvironmentVariable("ANTHROPIC_DEFAULT_OPUS_MODEL", "stand-in-model");
		using var agent = new ClaudeCodeAgent(ProgramRunner.MakeProject(BuildingProgram), Path.Combine(ProgramRunner.StubsDirectory, "claude"));

		Assert.True(await agent.PromptAsync("Build it."));
		// The stand-in, like the CLI, takes the session id only after --resume.
		Assert.True(await agent.PromptAsync("Build it again."));
	}

	/// <summary>
	/// Rows are an unknown agent name, claude with its model variable removed, and no --agent under
	/// an empty HOME; --cli-path is passed in every row, so the last row shows that a path alone
	/// does not pick an agent.
	/// </summary>
	[Theory]
	[InlineData("Unknown agent type: 'codex'. Valid types: claude, copilot, gemini", "--agent", "codex")]
	[InlineData("Environment variable ANTHROPIC_DEFAULT_OPUS_MODEL is not set.", "--agent", "claude")]
	[InlineData("No coding agent CLI found.")]
	public async Task FixBuild_AgentCannotBeMade_FailsBeforeAnyCliStarts(string message, params string[] options)
	{
		var home = Directory.CreateTempSubdirectory("aifixbuild-home-").FullName;
		var project = ProgramRunner.MakeProject(BuildingProgram);

		// The null entry removes ANTHROPIC_DEFAULT_OPUS_MODEL, overriding the value RunAsync sets
		// before applying these variables.
		var (exit_code, output) = await ProgramRunner.RunAsync(
			["fix-build", "--working-dir", project, "--cli-path", Path.Combine(ProgramRunner.StubsDirectory, "claude"), .. options],
			new Dictionary<string, string?> { ["HOME"] = home, ["ANTHROPIC_DEFAULT_OPUS_MODEL"] = null });

		Assert.NotEqual(0, exit_code);
		Assert.Contains(message, output);
		// The stubs print this phrase on each prompt, so its absence shows that no agent CLI was
		// prompted.
		Assert.DoesNotContain("Prompt received", output);
	}
}
