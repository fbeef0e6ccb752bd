/*
 * Answers JSON-RPC 2.0 requests for a tool server speaking the Model Context Protocol, and always
 * returns a UTF-8 JSON reply. Handle parses the body and dispatches on "method". CallTool runs a
 * named tool by calling one of the static delegate hooks, which the host must assign before
 * requests arrive; tool output becomes text content. Reply builds every response envelope, so
 * success, protocol errors and caught exceptions share one shape. The hooks are process-wide
 * shared state with no locking here, so whatever they do must tolerate concurrent calls.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Kebab.Shared.Json;

namespace Kebab.DalnoLor;

internal static class McpBridge
{
    /// <summary>
    /// Supplies the markdown returned by ImportantFirstReadSkills; when unassigned, CallTool
    /// answers "(skills unavailable)" instead of failing.
    /// </summary>
    public static Func<string>? SkillsMarkdownProvider;
    /// <summary>
    /// Broker call taking path, HTTP verb, query string (terminal_output passes "n=200") and an
    /// optional request body. CallTool reads only the returned Body and discards StatusCode. If
    /// unassigned, the null-forgiving calls below throw, and Handle reports -32603.
    /// </summary>
    public static Func<string, string, string, byte[]?, (int StatusCode, string Body)>? BrokerHttp;
    public static Func<string, (int StatusCode, string Body)>? FileRead;
    public static Func<string, string, (int StatusCode, string Body)>? FileWrite;
    public static Func<string, (int StatusCode, string Body)>? FileList;
    /// <summary>
    /// Unlike the file and broker hooks, both Chua hooks have inline fallbacks in CallTool that
    /// yield a 501-style error body instead of an exception.
    /// </summary>
    public static Func<string, int?, string, (int StatusCode, string Body)>? ChuaLookup;
    public static Func<string, int?, int, string, string, (int StatusCode, string Body)>? ChuaWalk;

    public static KebabHttp.BCType Handle(string body)
    {
        JsonElement root;
        try
        {
            // A null body is treated as an empty object, which then falls through to "method not
            // found" with an empty method name.
            root = JsonSerializer.Deserialize<JsonElement>(body ?? "{}");
        }
        catch (Exception ex)
        {
            // The request could not be read, so there is no id to echo; default(JsonElement) is
            // Undefined and Reply omits "id".
            return Reply(default, null, new { code = -32700, message = "parse error: " + ex.Message });
        }

        // A missing or non-string method becomes "", which no case matches, so the caller gets
        // -32601.
        var method = root.TryGetProperty("method", out var mEl) && mEl.ValueKind == JsonValueKind.String
            ? mEl.GetString()
            : "";
        // An absent id or params stays default (Undefined); Reply omits an Undefined id, and
        // CallTool needs params to be an object or TryGetProperty throws into the -32603 handler
        // below.
        var id = root.TryGetProperty("id", out var iEl) ? iEl.Clone() : default;
        var parameters = root.TryGetProperty("params", out var pEl) ? pEl.Clone() : default;

        try
        {
            switch (method)
            {
                case "initialize":
                    return Reply(id, new
                    {
                        protocolVersion = "2024-11-05",
                        serverInfo = new { name = "kebab", version = AssemblyVersion() },
                        capabilities = new { tools = new { listChanged = false } },
                    });

                // This is answered like a request rather than left silent. A notification normally
                // has no id, so the reply carries none.
                case "notifications/initialized":
                    return Reply(id, new { ok = true });

                case "ping":
                    return Reply(id, new { ok = true });

                case "tools/list":
                    return Reply(id, new { tools = ToolsList() });

                case "tools/call":
                    return CallTool(id, parameters);

                default:
                    return Reply(id, null, new { code = -32601, message = "method not found: " + method });
            }
        }
        catch (Exception ex)
        {
            // Any exception thrown while running a tool is caught here, including hooks left
            // unassigned and bad argument types. It is returned as an internal error carrying only
            // the exception message, with the request id kept.
            return Reply(id, null, new { code = -32603, message = ex.Message });
        }
    }

    /// <summary>
    /// Advertises eleven tools whose names must match the CallTool cases exactly. The schemas here
    /// describe arguments for clients; CallTool does not validate against them.
    /// </summary>
    private static object[] ToolsList()
    {
        return new object[]
        {
            new
            {
                name = "ImportantFirstReadSkills",
                description = "Returns the operator + plugin skills markdown bundle. Read this before using any other tool.",
                inputSchema = new { type = "object", properties = new { } },
            },
            new
            {
                name = "terminal_create",
                description = "Create a new PTY session. Body: {name, workdir?, cols?, rows?, command?}",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        name = new { type = "string" },
                        workdir = new { type = "string" },
                        cols = new { type = "integer" },
                        rows = new { type = "integer" },
                    },
                    required = new[] { "name" },
                },
            },
            new
            {
                name = "terminal_input",
                description = "Type text into a session. Body: {id, text, senderName, reason}",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        id = new { type = "string" },
                        text = new { type = "string" },
                        senderName = new { type = "string" },
                        reason = new { type = "string" },
                    },
                    required = new[] { "id", "text", "senderName", "reason" },
                },
            },
            new
            {
                name = "terminal_key",
                description = "Send a named key (enter / tab / ctrl+c / ...). Body: {id, key, senderName, reason}",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        id = new { type = "string" },
                        key = new { type = "string" },
                        senderName = new { type = "string" },
                        reason = new { type = "string" },
                    },
                    required = new[] { "id", "key", "senderName", "reason" },
                },
            },
            new
            {
                name = "terminal_output",
                description = "Read the last N lines. Body: {id, n?}",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        id = new { type = "string" },
                        n = new { type = "integer" },
                    },
                    required = new[] { "id" },
                },
            },
            new
            {
                name = "terminal_list",
                description = "List sessions across all reachable brokers.",
                inputSchema = new { type = "object", properties = new { } },
            },
            new
            {
                name = "file_read",
                description = "Read a text file (max 5 MB). Body: {path}",
                inputSchema = new
                {
                    type = "object",
                    properties = new { path = new { type = "string" } },
                    required = new[] { "path" },
                },
            },
            new
            {
                name = "file_write",
                description = "Write a text file. Body: {path, content}",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        path = new { type = "string" },
                        content = new { type = "string" },
                    },
                    required = new[] { "path", "content" },
                },
            },
            new
            {
                name = "file_list",
                description = "List a directory. Body: {path?}; on Windows with no path returns the virtual drive list.",
                inputSchema = new
                {
                    type = "object",
                    properties = new { path = new { type = "string" } },
                },
            },
            new
            {
                name = "chua_lookup",
                description = "Forward + reverse chua-anchors at a file/line. The `reason` field on each link is the load-bearing semantic intent — read it first. Body: {path, line?, root?}. `path` is absolute or relative; `line` is 1-based and optional (filters both directions); `root` is the project root for reverse-index discovery (auto-discovered via VERSION.txt or kebab_implementation.md if omitted).",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        path = new { type = "string" },
                        line = new { type = "integer" },
                        root = new { type = "string" },
                    },
                    required = new[] { "path" },
                },
            },
            new
            {
                name = "chua_walk",
                description = "Transitive BFS over the chua graph. Returns nodes + edges reachable within `depth` hops in `direction` (forward / reverse / both). Use after chua_lookup when one hop is not enough — e.g. tracing call chains. Body: {path, line?, depth?, direction?, maxNodes?, root?}. Depth default 2 (max 5). Direction default 'both'. maxNodes default 50 (max 200) — caller sees `truncated:true` when the cap is hit.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        path = new { type = "string" },
                        line = new { type = "integer" },
                        depth = new { type = "integer" },
                        direction = new { type = "string" },
                        maxNodes = new { type = "integer" },
                        root = new { type = "string" },
                    },
                    required = new[] { "path" },
                },
            },
        };
    }

    private static KebabHttp.BCType CallTool(JsonElement id, JsonElement parameters)
    {
        // A missing or non-string tool name becomes "" and reaches the "unknown tool" default
        // case.
        var name = parameters.TryGetProperty("name", out var nEl) && nEl.ValueKind == JsonValueKind.String
            ? nEl.GetString()
            : "";
        // When "arguments" is absent, args stays Undefined, and the property lookups below depend
        // on how JsonHelper treats such an element.
        var args = parameters.TryGetProperty("arguments", out var aEl) ? aEl.Clone() : default;

        switch (name)
        {
            case "ImportantFirstReadSkills":
                // Each reply is wrapped by TextContent, so isError is always false. A failure
                // reaches the client only as text inside the body.
                return Reply(id, TextContent(SkillsMarkdownProvider?.Invoke() ?? "(skills unavailable)"));

            case "terminal_create":
            {
                // The arguments object is forwarded unchanged as the POST body, so field names
                // must match what the broker's create route expects.
                var (code, body) = BrokerHttp!("/api/terminal/create", "POST", "", JsonSerializer.SerializeToUtf8Bytes(args));
                return Reply(id, TextContent(body));
            }

            case "terminal_input":
            {
                var sid = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(args, "id"), "");
                // The AI input route also wants the sending plugin and function.
                var input = JsonSerializer.SerializeToNode(args)!.AsObject();
                input["sourcePlugin"] = "mcp";
                input["sourceFunction"] = "terminal_input";
                // The session id is put into the route as given, without escaping, so ids are
                // assumed to be path-safe.
                var (code, body) = BrokerHttp!($"/api/ai/terminal/{sid}/input", "POST", "", JsonSerializer.SerializeToUtf8Bytes(input));
                return Reply(id, TextContent(body));
            }

            case "terminal_key":
            {
                var sid = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(args, "id"), "");
                var (code, body) = BrokerHttp!($"/api/ai/terminal/{sid}/key", "POST", "", JsonSerializer.SerializeToUtf8Bytes(args));
                return Reply(id, TextContent(body));
            }

            case "terminal_output":
            {
                var sid = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(args, "id"), "");
                // When n is omitted it defaults to 200. For example, {"id":"a"} becomes GET
                // /api/terminal/a/output with query n=200.
                var n = JsonHelper.GetInt32OrDefault(JsonHelper.GetPropertyOrDefault(args, "n"), 200);
                var (code, body) = BrokerHttp!($"/api/terminal/{sid}/output", "GET", $"n={n}", null);
                return Reply(id, TextContent(body));
            }

            case "terminal_list":
            {
                var (code, body) = BrokerHttp!("/api/terminals", "GET", "", null);
                return Reply(id, TextContent(body));
            }

            case "file_read":
            {
                var p = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(args, "path"), "");
                var (code, body) = FileRead!(p);
                return Reply(id, TextContent(body));
            }

            case "file_write":
            {
                var p = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(args, "path"), "");
                var c = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(args, "content"), "");
                var (code, body) = FileWrite!(p, c);
                return Reply(id, TextContent(body));
            }

            case "file_list":
            {
                var p = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(args, "path"), "");
                var (code, body) = FileList!(p);
                return Reply(id, TextContent(body));
            }

            case "chua_lookup":
            {
                var path = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(args, "path"), "");
                // The line is read only when it is a JSON number. A non-integer such as 2.5 makes
                // GetInt32 throw, which surfaces as -32603, while a string or an absent line
                // leaves it null.
                int? line = args.TryGetProperty("line", out var lEl) && lEl.ValueKind == JsonValueKind.Number
                    ? lEl.GetInt32()
                    : null;
                var root = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(args, "root"), "");
                // The fallback lambda is chosen only when the hook is unassigned, so a missing
                // Chua hook yields an error body rather than an exception.
                var (code, body) = (ChuaLookup ?? ((p, l, r) => (501, "{\"ok\":false,\"error\":\"ChuaLookup hook missing\"}")))(path, line, root);
                return Reply(id, TextContent(body));
            }

            case "chua_walk":
            {
                var path = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(args, "path"), "");
                int? line = args.TryGetProperty("line", out var lEl) && lEl.ValueKind == JsonValueKind.Number
                    ? lEl.GetInt32()
                    : null;
                // Depth defaults to 2 and direction to "both"; both are passed on as given, with
                // no clamping or checks in this method.
                var depth = JsonHelper.GetInt32OrDefault(JsonHelper.GetPropertyOrDefault(args, "depth"), 2);
                var direction = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(args, "direction"), "both");
                var root = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(args, "root"), "");
                var (code, body) = (ChuaWalk ?? ((p, l, d, dir, r) => (501, "{\"ok\":false,\"error\":\"ChuaWalk hook missing\"}")))(path, line, depth, direction, root);
                return Reply(id, TextContent(body));
            }

            default:
                return Reply(id, null, new { code = -32601, message = "unknown tool: " + name });
        }
    }

    private static object TextContent(string text)
    {
        // Wraps the text as the single content item of a tool result. Null text becomes an empty
        // string so the "text" field is always present.
        return new { content = new[] { new { type = "text", text = text ?? "" } }, isError = false };
    }

    /// <summary>
    /// Builds the JSON-RPC envelope. "result" and "error" are added only when non-null, so a caller
    /// passing neither produces a reply with only jsonrpc and maybe id. For example,
    /// {"id":7,"method":"ping"} yields {"jsonrpc":"2.0","id":7,"result":{"ok":true}}.
    /// </summary>
    private static KebabHttp.BCType Reply(JsonElement id, object? result = null, object? error = null)
    {
        var dict = new Dictionary<string, object?> { ["jsonrpc"] = "2.0" };
        // Both an absent id and an explicit JSON null are left out of the reply rather than echoed
        // back.
        if (id.ValueKind != JsonValueKind.Undefined && id.ValueKind != JsonValueKind.Null)
            dict["id"] = JsonSerializer.Deserialize<object>(id.GetRawText());
        if (result != null) dict["result"] = result;
        if (error != null) dict["error"] = error;

        return new KebabHttp.BCType
        {
            contentType = "application/json; charset=utf-8",
            bytes = JsonSerializer.SerializeToUtf8Bytes(dict),
        };
    }

    private static string AssemblyVersion()
    {
        // Falls back to "0.0.0" when the assembly carries no informational version attribute.
        return Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0";
    }
}
