/*
 * Contract for agents that run a prompt and sum its cost.
 */
namespace AiFixBuild;

public interface ICodingAgent : IDisposable
{
    double TotalCostUsd { get; }
    Task<bool> PromptAsync(string prompt, CancellationToken cancellation_token = default);
}
