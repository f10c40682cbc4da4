/*
 * Runs one prompt at a time through the claude command-line tool as a child process and echoes its
 * streamed JSON output to the console in color. PromptAsync builds the argument list, resets the
 * per-run streaming state and starts the process; each stdout line goes to HandleOutputLine, which
 * parses it and dispatches on its type to the system, assistant and result handlers. Those
 * handlers share mutable fields: the text shown so far, the last tool name, the success flag, the
 * session id and the running cost. After a run that counts as successful, the next PromptAsync
 * resumes the captured session until Reset clears it.
 */
using System.Text;
using System.Text.Json;
using CliWrap;

namespace AiFixBuild;

/// <summary>
/// Executes prompts using the Claude Code CLI in non-interactive mode.
/// </summary>
public sealed class ClaudeCodeAgent : ICodingAgent
{
	private readonly string _claude_cli;
	private readonly string _model;
	private readonly string[] _allowed_tools;
	/// <summary>
	/// Counts runs judged successful; together with _session_id it decides whether PromptAsync
	/// passes --resume. Reset sets it back to zero.
	/// </summary>
	private int _successful_executions;
	private string? _session_id;
	/// <summary>
	/// Summed from every result message across all runs; Reset leaves it untouched, so TotalCostUsd
	/// covers the agent's whole lifetime.
	/// </summary>
	private double _total_cost_usd;

	/// <summary>
	/// Default tools to allow in non-interactive mode.
	/// </summary>
	public static readonly string[] AllTools =
	[
		"Agent",
		"Bash",
		"Edit",
		"Glob",
		"Grep",
		"NotebookEdit",
		"Read",
		"WebFetch",
		"WebSearch",
		"Write",
	];

	/// <summary>
	/// Initializes a new instance of the <see cref="ClaudeCodeAgent"/> class.
	/// </summary>
	/// <param name="working_directory">The working directory for Claude (project path).</param>
	/// <param name="cli_path">Optional path to the claude CLI executable.</param>
	/// <param name="allowed_tools">Tools to allow. Defaults to <see cref="AllTools"/>.</param>
	public ClaudeCodeAgent(string working_directory, string? cli_path = null, string[]? allowed_tools = null)
	{
		WorkingDirectory = working_directory;
		_claude_cli = cli_path ?? ResolveClaude();
		// Throws InvalidOperationException when ANTHROPIC_DEFAULT_OPUS_MODEL is unset or blank, so
		// construction fails before any prompt runs.
		_model = ResolveModel();
		_allowed_tools = allowed_tools ?? AllTools;
		_current_text = new StringBuilder();
	}

	/// <summary>
	/// Gets the working directory the agent runs in.
	/// </summary>
	public string WorkingDirectory { get; }

	/// <summary>
	/// Gets the total cost in USD across all executions.
	/// </summary>
	public double TotalCostUsd => _total_cost_usd;

	private static string ResolveClaude()
	{
		var user_home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
		var candidates = new[]
		{
			Path.Combine(user_home, ".local", "bin", "claude"),
			"/usr/local/bin/claude",
			"/opt/homebrew/bin/claude",
		};

		foreach (var candidate in candidates)
		{
			if (File.Exists(candidate))
				return candidate;
		}

		// No candidate file exists: return the bare name so the process start looks it up on the
		// PATH.
		return "claude";
	}

	private static string ResolveModel()
	{
		var env_model = Environment.GetEnvironmentVariable("ANTHROPIC_DEFAULT_OPUS_MODEL");
		if (string.IsNullOrWhiteSpace(env_model))
		{
			throw new InvalidOperationException(
				"Environment variable ANTHROPIC_DEFAULT_OPUS_MODEL is not set. " +
				"Set it to the desired model identifier, e.g. 'claude-opus-4-6'.");
		}

		return env_model;
	}

	/// <inheritdoc />
	public void Reset()
	{
		_successful_executions = 0;
		_session_id = null;
	}

	/// <inheritdoc />
	public async Task<bool> PromptAsync(string prompt, CancellationToken cancellation_token = default)
	{
		var arguments = new List<string>
		{
			"-p", prompt,
			"--model", _model,
		};

		foreach (var tool in _allowed_tools)
		{
			arguments.Add("--allowedTools");
			arguments.Add(tool);
		}

		arguments.Add("--output-format");
		arguments.Add("stream-json");
		arguments.Add("--verbose");
		arguments.Add("--include-partial-messages");

		// Resume only after an earlier successful run that reported a session id; the id itself is
		// refreshed by system and result messages even on failed runs.
		if (_successful_executions > 0 && _session_id != null)
		{
			arguments.Add("--resume");
			arguments.Add(_session_id);
		}

		// Per-run streaming state is cleared so text and tool names from the previous prompt do
		// not suppress or skew this run's output.
		_current_text.Clear();
		_success = false;
		_last_tool_name = null;

		// Validation is off so a non-zero exit code returns a result instead of throwing; stdout
		// and stderr are delivered line by line to the two handlers while the process runs.
		var command = Cli.Wrap(_claude_cli)
			.WithArguments(arguments)
			.WithWorkingDirectory(WorkingDirectory)
			.WithEnvironmentVariables(env => env.Set("CLAUDECODE", null))
			.WithValidation(CommandResultValidation.None)
			.WithStandardOutputPipe(PipeTarget.ToDelegate(HandleOutputLine))
			.WithStandardErrorPipe(PipeTarget.ToDelegate(HandleErrorLine));

		try
		{
			var result = await command.ExecuteAsync(cancellation_token);

			// A zero exit code forces success even if the result message said otherwise; with a
			// non-zero code the value set by the last result message stands.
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
			WriteColored($"\nError executing claude: {ex.Message}", ConsoleColor.Red);
			return false;
		}

		if (_success)
		{
			_successful_executions++;
		}

		Console.WriteLine();
		return _success;
	}

	// Track state across the streaming session
	private readonly StringBuilder _current_text;
	private string? _last_tool_name;
	private bool _success;

	private Task HandleOutputLine(string line, CancellationToken _)
	{
		if (string.IsNullOrWhiteSpace(line))
			return Task.CompletedTask;

		try
		{
			using var document = JsonDocument.Parse(line);
			var root = document.RootElement;

			// Lines without a type field, and types other than system, assistant and result, are
			// skipped.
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
			// Not JSON — ignore the line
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

	private void HandleSystemMessage(JsonElement root)
	{
		if (root.TryGetProperty("session_id", out var session_element))
		{
			_session_id = session_element.GetString();
		}

		if (root.TryGetProperty("subtype", out var subtype_element))
		{
			var subtype = subtype_element.GetString();
			if (subtype == "init")
			{
				var model = root.TryGetProperty("model", out var model_element)
					? model_element.GetString()
					: "unknown";

				// Printed only for the init subtype; the model name falls back to "unknown" when
				// the message has none.
				WriteColored($"  🤖 Session started (model: {model})", ConsoleColor.DarkGray);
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
				// Streamed assistant messages repeat the accumulated text, so only the suffix past
				// what was already shown is printed: previous "Hel" and text "Hello" write "lo".
				// Identical text prints nothing; any other text starts a new line and is printed
				// whole.
				if (text.Length > previous.Length && text.StartsWith(previous))
				{
					// Streaming delta — only write the new chunk
					var new_chunk = text[previous.Length..];
					WriteStreamingText(new_chunk);
					_current_text.Clear();
					_current_text.Append(text);
				}
				else if (text != previous)
				{
					// Complete new message (not a delta of previous)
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

				// Consecutive blocks for the same tool print one header; _last_tool_name is
				// cleared by a tool_result block or a new prompt.
				if (name != null && name != _last_tool_name)
				{
					_last_tool_name = name;
					Console.WriteLine();
					WriteColored($"  🔧 [{name}]", ConsoleColor.Cyan);

					// Show a brief preview of the tool input
					if (block.TryGetProperty("input", out var input))
					{
						// The input JSON is shown raw, cut to its first 200 characters plus "..."
						// when longer.
						var preview = input.ToString();
						if (preview.Length > 200)
						{
							preview = preview[..200] + "...";
						}

						WriteColored($" {preview}", ConsoleColor.DarkGray);
					}

					Console.WriteLine();
				}
			}
			else if (type_string == "tool_result")
			{
				// Reset for next assistant text block
				_current_text.Clear();
				_last_tool_name = null;
			}
		}
	}

	private bool HandleResultMessage(JsonElement root)
	{
		var success = false;

		if (root.TryGetProperty("subtype", out var subtype_element))
		{
			// Success is true only when subtype is exactly "success"; a missing subtype counts as
			// failure.
			success = subtype_element.GetString() == "success";
		}

		if (root.TryGetProperty("session_id", out var session_element))
		{
			_session_id = session_element.GetString();
		}

		if (root.TryGetProperty("total_cost_usd", out var cost_element))
		{
			var cost = cost_element.GetDouble();
			_total_cost_usd += cost;

			Console.WriteLine();
			WriteColored($"  💲 Cost: ${cost:F4} (session total: ${_total_cost_usd:F4})", ConsoleColor.DarkGray);
			Console.WriteLine();
		}

		if (root.TryGetProperty("duration_ms", out var duration_element))
		{
			var duration_ms = duration_element.GetDouble();
			// Milliseconds to seconds with one decimal: 12345 becomes "12.3s".
			var duration_seconds = duration_ms / 1000.0;
			WriteColored($"  ⏱\uFE0F Duration: {duration_seconds:F1}s", ConsoleColor.DarkGray);
			Console.WriteLine();
		}

		return success;
	}

	/// <summary>
	/// Write streaming text without newline.
	/// </summary>
	private static void WriteStreamingText(string text)
	{
		// Restores the previous foreground color after writing so later output keeps its color.
		var previous = Console.ForegroundColor;
		Console.ForegroundColor = ConsoleColor.White;
		Console.Write(text);
		Console.ForegroundColor = previous;
	}

	/// <summary>
	/// Write colored text.
	/// </summary>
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
