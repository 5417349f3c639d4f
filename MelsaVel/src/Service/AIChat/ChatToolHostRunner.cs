using System.Collections.Generic;
using System.Linq;

namespace MelsaVel.Source.Service.AIChat;

// A tool a host offers to the agent behind a chat window.
public sealed class ChatHostTool
{
    public ChatHostTool(string name, string description, string inputSchemaJson)
    {
        Name = name;
        Description = description;
        // Cloned so the element outlives the parsed document.
        InputSchema = System.Text.Json.JsonDocument.Parse(inputSchemaJson).RootElement.Clone();
    }

    public string Name { get; }
    public string Description { get; }
    public System.Text.Json.JsonElement InputSchema { get; }
}

// What one tool call came back with. Json is the reply to the model, and
// nothing for a query that needs approval first. ApprovalQuery is the
// statement behind an Approval card, or none for a call that finished.
public sealed class ChatToolOutcome
{
    private ChatToolOutcome(string json, string approvalQuery, string approvalDatabase)
    {
        Json = json;
        ApprovalQuery = approvalQuery;
        ApprovalDatabase = approvalDatabase;
    }

    public string Json { get; }
    public string ApprovalQuery { get; }
    public string ApprovalDatabase { get; }

    public static ChatToolOutcome Completed(string json) => new(json, null, "");
    public static ChatToolOutcome ApprovalRequired(string query, string database) => new(null, query, database);
}

// Running a chat tool against a host, with the Approval card shown before
// each query.
public static class ChatToolHostRunner
{
    public static bool HasTool(IChatToolHost host, string name)
    {
        return host != null && host.ChatTools.Any(tool => tool.Name == name);
    }

    public static async System.Threading.Tasks.Task<string> RunAsync(
        IChatToolHost host,
        string streamId,
        string name,
        string arguments,
        DatabaseService databaseSv,
        System.Func<AIQueryApprovalRequest, System.Threading.Tasks.Task<AIQueryApprovalResponse>> requestApproval,
        System.Action<string> notify)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(arguments))
            {
                arguments = "{}";
            }

            // Only the second call runs with the user's yes, saying so to the host.
            var outcome = await host.CallChatToolAsync(name, arguments, false).ConfigureAwait(false);
            // A pending query means the first call ran nothing and is waiting for the user.
            if (outcome.ApprovalQuery is { } pending)
            {
                notify(Localizer.Localized("AI_Approval_required_to_execute_query"));
                var request = new AIQueryApprovalRequest
                {
                    StreamId = streamId,
                    Query = pending,
                    Intent = "",
                    DriverName = databaseSv.AIDriverName(),
                    ServerVersion = databaseSv.AIServerVersion(),
                    DatabaseName = outcome.ApprovalDatabase,
                };
                var response = await requestApproval(request).ConfigureAwait(false);
                if (!response.Approved)
                {
                    // A refusal goes back to the model as a cancelled result, not an exception; a
                    // blank message gets a default.
                    return System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, object>
                    {
                        ["ok"] = false,
                        ["cancelled"] = true,
                        ["error"] = string.IsNullOrWhiteSpace(response.Message) ? "User rejected query execution" : response.Message,
                    }, AIVendorConstant.JsonOptions);
                }
                // Same name and arguments, now with the approval flag set.
                outcome = await host.CallChatToolAsync(name, arguments, true).ConfigureAwait(false);
            }
            // A null Json becomes an empty object so the model always gets JSON.
            return outcome.Json ?? "{}";
        }
        catch (System.Exception error)
        {
            return System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, object>
            {
                ["ok"] = false,
                ["tool"] = name,
                ["error"] = error.Message,
            }, AIVendorConstant.JsonOptions);
        }
    }
}
