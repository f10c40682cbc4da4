/*
 * Runs the gemini command-line tool as a child process, one prompt at a time, and turns its
 * line-by-line JSON output into coloured console progress: session start, streamed text, tool
 * names, cost and duration. PromptAsync resets the per-prompt state and starts the process. While
 * the process runs, CliWrap calls HandleOutputLine for each stdout line and HandleErrorLine for
 * each stderr line. Both the handlers and PromptAsync write the shared _success flag.
 * _current_text remembers what has already been printed, so repeated snapshots of the same reply
 * print only their new tail. The cost total carries over between prompts on the same instance.
 */
using System.Text;
using System.Text.Json;
using CliWrap;

namespace AiFixBuild;

public sealed class GeminiAgent : ICodingAgent
{
    private readonly string _working_directory;
    private readonly string _gemini_cli;
    /// <summary>
    /// Holds the assistant text already written to the console. Each new snapshot is compared with
    /// it to find the part not yet printed.
    /// </summary>
    private readonly StringBuilder _current_text;
    /// <summary>
    /// Cleared at the start of every prompt. A result message can set it, and a zero exit code
    /// forces it to true afterwards.
    /// </summary>
    private bool _success;
    /// <summary>
    /// Only ever added to, by each result message that carries a cost, so it sums every prompt run
    /// through this instance.
    /// </summary>
    private double _total_cost_usd;

    public GeminiAgent(string working_directory, string? cli_path = null)
    {
        _working_directory = working_directory;
        // An explicit path wins over the search. Otherwise the executable is looked up once here,
        // not on every prompt.
        _gemini_cli = cli_path ?? ResolveGemini();
        _current_text = new StringBuilder();
    }

    public double TotalCostUsd => _total_cost_usd;

    /// <summary>
    /// Checks the three install locations in order and returns the first that exists. Otherwise it
    /// falls back to the bare command name, which is left for the process launcher to resolve.
    /// </summary>
    private static string ResolveGemini()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string[] candidates =
        [
            Path.Combine(home, ".local", "bin", "gemini"),
            "/usr/local/bin/gemini",
            "/opt/homebrew/bin/gemini",
        ];

        foreach (var c in candidates)
        {
            if (File.Exists(c))
                return c;
        }

        return "gemini";
    }

    public async Task<bool> PromptAsync(string prompt, CancellationToken cancellation_token = default)
    {
        // The prompt is the first list element, and CliWrap escapes each element separately. A
        // prompt with spaces or quotes therefore reaches the tool as a single argument.
        var arguments = new List<string>
        {
            prompt,
            "--output-format",
            "stream-json",
            "--yolo",
        };

        // Clears state left by the previous prompt, so a stale result or leftover text cannot leak
        // into this run.
        _current_text.Clear();
        _success = false;

        var command = Cli.Wrap(_gemini_cli)
            .WithArguments(arguments)
            .WithWorkingDirectory(_working_directory)
            .WithValidation(CommandResultValidation.None)
            .WithStandardOutputPipe(PipeTarget.ToDelegate(HandleOutputLine))
            .WithStandardErrorPipe(PipeTarget.ToDelegate(HandleErrorLine));

        try
        {
            var result = await command.ExecuteAsync(cancellation_token);
            // A zero exit code means success even if a result message said otherwise. A nonzero
            // exit keeps whatever the last result message set, or false if none arrived.
            if (result.ExitCode == 0)
            {
                _success = true;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation returns false at once, skipping the closing newline and any result
            // already recorded.
            WriteColored("\nOperation cancelled.", ConsoleColor.Yellow);
            return false;
        }
        catch (Exception ex)
        {
            WriteColored($"\nError executing gemini: {ex.Message}", ConsoleColor.Red);
            return false;
        }

        // Ends the last streamed line, because streamed text is written without newlines.
        Console.WriteLine();
        return _success;
    }

    /// <summary>
    /// Blank lines, lines that are not JSON, objects without a "type" field and unrecognised types
    /// are all dropped silently. Only "system", "assistant" and "result" messages produce output.
    /// </summary>
    private Task HandleOutputLine(string line, CancellationToken _)
    {
        if (string.IsNullOrWhiteSpace(line))
            return Task.CompletedTask;

        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            if (!root.TryGetProperty("type", out var typeElement))
                return Task.CompletedTask;

            var msgType = typeElement.GetString();

            switch (msgType)
            {
                case "system":
                    HandleSystemMessage(root);
                    break;
                case "assistant":
                    HandleAssistantMessage(root);
                    break;
                case "result":
                    // The last result message to arrive decides _success, unless PromptAsync then
                    // overrides it on a zero exit.
                    _success = HandleResultMessage(root);
                    break;
            }
        }
        catch (JsonException)
        {
            // Ignore non-JSON lines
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

    private static void HandleSystemMessage(JsonElement root)
    {
        // Only the "init" subtype prints anything. If "model" is missing, "unknown" is shown.
        if (root.TryGetProperty("subtype", out var sub) && sub.GetString() == "init")
        {
            var model = root.TryGetProperty("model", out var m) ? m.GetString() : "unknown";
            WriteColored($"  Session started (gemini, model: {model})", ConsoleColor.DarkGray);
            Console.WriteLine();
        }
    }

    /// <summary>
    /// Each content item is handled in array order. Text, tool_use and tool_result items share one
    /// _current_text across the whole message stream.
    /// </summary>
    private void HandleAssistantMessage(JsonElement root)
    {
        if (!root.TryGetProperty("message", out var message))
            return;

        if (!message.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array)
            return;

        foreach (var item in content.EnumerateArray())
        {
            if (!item.TryGetProperty("type", out var typeEl))
                continue;

            var contentType = typeEl.GetString();

            if (contentType == "text" && item.TryGetProperty("text", out var textEl))
            {
                var full_text = textEl.GetString();
                if (full_text is null)
                    continue;

                // Example: previous "Hel", new "Hello" → only "lo" is written and "Hello" stored.
                // If the new text equals the stored text, nothing happens.
                var prev_text = _current_text.ToString();

                if (full_text.Length > prev_text.Length && full_text.StartsWith(prev_text))
                {
                    // Incremental: write only the new part
                    var delta = full_text[prev_text.Length..];
                    WriteStreamingText(delta);
                    _current_text.Clear();
                    _current_text.Append(full_text);
                }
                else if (full_text != prev_text)
                {
                    // Replacement text (e.g. after tool use)
                    _current_text.Clear();
                    _current_text.Append(full_text);
                    Console.WriteLine();
                    WriteStreamingText(full_text);
                }
            }
            else if (contentType == "tool_use")
            {
                // Tool items without a "name" are skipped without output.
                var tool_name = item.TryGetProperty("name", out var nameEl) ? nameEl.GetString() : null;
                if (tool_name is not null)
                {
                    Console.WriteLine();
                    WriteColored($"  [{tool_name}]", ConsoleColor.Cyan);
                    Console.WriteLine();
                }
            }
            else if (contentType == "tool_result")
            {
                // Reset accumulator
                _current_text.Clear();
            }
        }
    }

    /// <summary>
    /// Success requires the subtype "success"; a missing subtype counts as failure. Cost and
    /// duration are printed only when their fields are present.
    /// </summary>
    private bool HandleResultMessage(JsonElement root)
    {
        var success = false;

        if (root.TryGetProperty("subtype", out var subtypeEl))
        {
            success = subtypeEl.GetString() == "success";
        }

        if (root.TryGetProperty("total_cost_usd", out var costEl))
        {
            // Example: an earlier prompt cost 0.0123 and this one 0.02 → prints "$0.0200 (session
            // total: $0.0323)".
            var cost = costEl.GetDouble();
            _total_cost_usd += cost;
            Console.WriteLine();
            WriteColored($"  Cost: ${cost:F4} (session total: ${_total_cost_usd:F4})", ConsoleColor.DarkGray);
            Console.WriteLine();
        }

        if (root.TryGetProperty("duration_ms", out var durationEl))
        {
            // Example: duration_ms 1500 → 1.5 → "Duration: 1.5s".
            var seconds = durationEl.GetDouble() / 1000.0;
            WriteColored($"  Duration: {seconds:F1}s", ConsoleColor.DarkGray);
            Console.WriteLine();
        }

        return success;
    }

    /// <summary>
    /// Restores the colour that was active before, instead of resetting, so any surrounding colour
    /// survives.
    /// </summary>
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

    public void Dispose()
    {
    }
}
