/*
 * Runs a prompt through the copilot command-line tool as a child process and prints its JSON
 * output to the console in color. PromptAsync clears the shared text buffer and success flag,
 * starts the process, and routes each stdout line to HandleOutputLine, which dispatches system,
 * assistant and result messages to their handlers. Unlike the claude agent, each run is
 * independent: no model, session id or resume argument is passed, and only the cost total carries
 * over between calls.
 */
using System.Text;
using System.Text.Json;
using CliWrap;

namespace AiFixBuild;

/// <summary>
/// Executes prompts using the GitHub Copilot CLI in non-interactive mode.
/// </summary>
public sealed class CopilotAgent : ICodingAgent
{
	private readonly string _copilot_cli;
	private readonly StringBuilder _current_text;
	private bool _success;
	/// <summary>
	/// Sum of total_cost_usd from every result message that carries one; stays 0 when the output
	/// never reports a cost.
	/// </summary>
	private double _total_cost_usd;

	/// <summary>
	/// Initializes a new instance of the <see cref="CopilotAgent"/> class.
	/// </summary>
	/// <param name="working_directory">The working directory for Copilot (project path).</param>
	/// <param name="cli_path">Optional path to the copilot CLI executable.</param>
	public CopilotAgent(string working_directory, string? cli_path = null)
	{
		WorkingDirectory = working_directory;
		_copilot_cli = cli_path ?? ResolveCopilot();
		_current_text = new StringBuilder();
	}

	/// <summary>
	/// Gets the working directory the agent runs in.
	/// </summary>
	public string WorkingDirectory { get; }

	/// <summary>
	/// Gets the total cost in USD across all executions (if reported).
	/// </summary>
	public double TotalCostUsd => _total_cost_usd;

	private static string ResolveCopilot()
	{
		var user_home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
		var candidates = new[]
		{
			Path.Combine(user_home, ".local", "bin", "copilot"),
			"/usr/local/bin/copilot",
			"/opt/homebrew/bin/copilot",
		};

		foreach (var candidate in candidates)
		{
			if (File.Exists(candidate))
				return candidate;
		}

		// Bare name as fallback, so the process start searches the PATH.
		return "copilot";
	}

	/// <inheritdoc />
	public async Task<bool> PromptAsync(string prompt, CancellationToken cancellation_token = default)
	{
		// Every prompt is a fresh invocation with all tools allowed; no model or session argument
		// is added.
		var arguments = new List<string>
		{
			"-p", prompt,
			"--output-format", "json",
			"--allow-all-tools",
		};

		_current_text.Clear();
		_success = false;

		// With validation off a non-zero exit code does not throw; each stdout and stderr line is
		// handed to its handler as it arrives.
		var command = Cli.Wrap(_copilot_cli)
			.WithArguments(arguments)
			.WithWorkingDirectory(WorkingDirectory)
			.WithValidation(CommandResultValidation.None)
			.WithStandardOutputPipe(PipeTarget.ToDelegate(HandleOutputLine))
			.WithStandardErrorPipe(PipeTarget.ToDelegate(HandleErrorLine));

		try
		{
			var result = await command.ExecuteAsync(cancellation_token);

			// Exit code 0 sets success regardless of the result message; otherwise the subtype of
			// the last result message decides, and without one the run counts as failed.
			if (result.ExitCode == 0)
			{
				_success = true;
			}
		}
		catch (OperationCanceledException)
		{
			WriteColored("\nOperation cancelled.", ConsoleColor.Yellow);
			return false;
		}
		catch (Exception ex)
		{
			WriteColored($"\nError executing copilot: {ex.Message}", ConsoleColor.Red);
			return false;
		}

		Console.WriteLine();
		return _success;
	}

	private Task HandleOutputLine(string line, CancellationToken _)
	{
		if (string.IsNullOrWhiteSpace(line))
			return Task.CompletedTask;

		try
		{
			using var document = JsonDocument.Parse(line);
			var root = document.RootElement;

			if (!root.TryGetProperty("type", out var type_element))
				return Task.CompletedTask;

			var message_type = type_element.GetString();

			switch (message_type)
			{
				case "system":
					HandleSystemMessage(root);
					break;
				case "assistant":
					HandleAssistantMessage(root);
					break;
				case "result":
					_success = HandleResultMessage(root);
					break;
			}
		}
		catch (JsonException)
		{
			// Not JSON — might be plain text output, just display it
			WriteColored(line, ConsoleColor.DarkGray);
			Console.WriteLine();
		}

		return Task.CompletedTask;
	}

	private Task HandleErrorLine(string line, CancellationToken _)
	{
		if (!string.IsNullOrWhiteSpace(line))
		{
			WriteColored(line, ConsoleColor.DarkYellow);
		}

		return Task.CompletedTask;
	}

	/// <summary>
	/// Static because it reads no instance state; it prints a line only for the init subtype.
	/// </summary>
	private static void HandleSystemMessage(JsonElement root)
	{
		if (root.TryGetProperty("subtype", out var subtype_element))
		{
			var subtype = subtype_element.GetString();
			if (subtype == "init")
			{
				var model = root.TryGetProperty("model", out var model_element)
					? model_element.GetString()
					: "unknown";

				WriteColored($"  Session started (copilot, model: {model})", ConsoleColor.DarkGray);
				Console.WriteLine();
			}
		}
	}

	private void HandleAssistantMessage(JsonElement root)
	{
		if (!root.TryGetProperty("message", out var message))
			return;

		if (!message.TryGetProperty("content", out var content))
			return;

		if (content.ValueKind != JsonValueKind.Array)
			return;

		foreach (var block in content.EnumerateArray())
		{
			if (!block.TryGetProperty("type", out var block_type))
				continue;

			var type_string = block_type.GetString();

			if (type_string == "text" && block.TryGetProperty("text", out var text_element))
			{
				var text = text_element.GetString();
				if (text == null)
					continue;

				var previous = _current_text.ToString();
				// When text extends what is shown, only the new tail is printed, e.g. "Build" then
				// "Build ok" prints " ok"; equal text prints nothing, and unrelated text starts a
				// new line and is printed whole.
				if (text.Length > previous.Length && text.StartsWith(previous))
				{
					var new_chunk = text[previous.Length..];
					WriteStreamingText(new_chunk);
					_current_text.Clear();
					_current_text.Append(text);
				}
				else if (text != previous)
				{
					_current_text.Clear();
					_current_text.Append(text);
					Console.WriteLine();
					WriteStreamingText(text);
				}
			}
			else if (type_string == "tool_use")
			{
				var name = block.TryGetProperty("name", out var name_element)
					? name_element.GetString()
					: null;

				// Every tool_use block prints its name, with no suppression of repeats and no
				// input preview.
				if (name != null)
				{
					Console.WriteLine();
					WriteColored($"  [{name}]", ConsoleColor.Cyan);
					Console.WriteLine();
				}
			}
			else if (type_string == "tool_result")
			{
				// After clearing, the next text block is a delta of empty text, so it is printed
				// whole with no leading newline.
				_current_text.Clear();
			}
		}
	}

	private bool HandleResultMessage(JsonElement root)
	{
		var success = false;

		if (root.TryGetProperty("subtype", out var subtype_element))
		{
			// Only subtype "success" counts; this value is overridden when the process exits with
			// code 0.
			success = subtype_element.GetString() == "success";
		}

		if (root.TryGetProperty("total_cost_usd", out var cost_element))
		{
			var cost = cost_element.GetDouble();
			_total_cost_usd += cost;

			Console.WriteLine();
			WriteColored($"  Cost: ${cost:F4} (session total: ${_total_cost_usd:F4})", ConsoleColor.DarkGray);
			Console.WriteLine();
		}

		if (root.TryGetProperty("duration_ms", out var duration_element))
		{
			var duration_ms = duration_element.GetDouble();
			// Duration in milliseconds shown as seconds with one decimal, e.g. 2500 becomes
			// "2.5s".
			var duration_seconds = duration_ms / 1000.0;
			WriteColored($"  Duration: {duration_seconds:F1}s", ConsoleColor.DarkGray);
			Console.WriteLine();
		}

		return success;
	}

	private static void WriteStreamingText(string text)
	{
		var previous = Console.ForegroundColor;
		Console.ForegroundColor = ConsoleColor.White;
		Console.Write(text);
		Console.ForegroundColor = previous;
	}

	private static void WriteColored(string text, ConsoleColor color)
	{
		var previous = Console.ForegroundColor;
		Console.ForegroundColor = color;
		Console.Write(text);
		Console.ForegroundColor = previous;
	}

	/// <inheritdoc />
	public void Dispose()
	{
		// No resources to dispose — CliWrap handles process lifecycle
	}
}
