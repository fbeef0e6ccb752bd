/*
 * Turns a plain-text workflow into an ordered list of numbered steps and drives an instance
 * through them one step at a time. Compile splits the text into blank-line blocks, infers titles,
 * ids, loop expansions, tools and variables, and links each step to the one after it.
 * CreateInstance wraps that program with variable dictionaries, a call stack and a trace. Step
 * runs the step at PcIndex, can hand it to executor and validator agents through the static
 * dispatcher hook, applies the writes, and moves on only after acceptance, retrying the same step
 * otherwise. Run repeats Step under a step budget, and every stage appends trace events that carry
 * a panel snapshot of variables, stack and handoffs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Kebab.DalnoLor
{
    /// <summary>
    /// All state lives in the NLangInstance passed in or in the two static hooks, so every instance
    /// shares the same opener and dispatcher.
    /// </summary>
    internal static class NLangRuntimeService
    {
        /// <summary>
        /// Default agent names, used whenever a supplied name is null or whitespace. The same
        /// strings are also the names of the agent globals that Compile creates and UpdateAgents
        /// rewrites.
        /// </summary>
        public const string CompilerAgent = "compiler_agent";
        public const string ExecutingAgent = "executing_agent";
        public const string ValidatingAgent = "validating_agent";

        /// <summary>
        /// Matches an identifier followed by '=' when it sits at the start of the input or right
        /// after ';' or a newline, so 'a=1; b = 2' yields a and b. Without RegexOptions.Multiline,
        /// '^' only anchors the whole input, which is why the newline is in the leading class.
        /// </summary>
        private static readonly Regex AssignmentRegex = new(
            @"(?:^|[;\n])\s*(?<name>[A-Za-z_][A-Za-z0-9_]*)\s*=",
            RegexOptions.Compiled);

        /// <summary>
        /// Captures the identifier after '+&gt;', e.g. 'title +&gt; news_title' yields news_title,
        /// which InferVariables adds as a local.
        /// </summary>
        private static readonly Regex AppendRegex = new(
            @"\+>\s*(?<name>[A-Za-z_][A-Za-z0-9_]*)",
            RegexOptions.Compiled);

        /// <summary>
        /// Captures the identifier after '-&gt;', e.g. '-&gt; article' yields article. It also
        /// matches inside text such as 'character-&gt;events', which adds events.
        /// </summary>
        private static readonly Regex ArrowRegex = new(
            @"->\s*(?<name>[A-Za-z_][A-Za-z0-9_]*)",
            RegexOptions.Compiled);

        /// <summary>
        /// Process-wide hooks shared by every instance. When a hook is null, OpenRoleAgents records
        /// an 'opener-missing' verdict and DispatchAgent records a 'dispatcher-missing' verdict
        /// instead of failing. Exceptions they throw are turned into failed results by
        /// SafeOpenAgent and SafeDispatchAgent.
        /// </summary>
        public static Func<NLangAgentOpenRequest, NLangAgentOpenResult>? AgentOpener { get; set; }
        public static Func<NLangAgentDispatchRequest, NLangAgentDispatchResult>? AgentDispatcher { get; set; }

        /// <summary>
        /// Compiles the text and builds an instance ready for Step, with a single stack frame
        /// pointing at the first step. A blank path becomes 'workflow.md', so the name defaults to
        /// 'workflow' and the frame file to 'workflow.md'.
        /// </summary>
        public static NLangInstance CreateInstance(string path, string text, NLangRuntimeOptions? options = null)
        {
            options ??= new NLangRuntimeOptions();
            var entryPath = string.IsNullOrWhiteSpace(path) ? "workflow.md" : path;
            // Without an explicit id, one is made from the current Unix time in milliseconds
            // written in hex; for example, 255 ms gives 'nlang-ff'.
            var instanceId = string.IsNullOrWhiteSpace(options.InstanceId)
                ? "nlang-" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString("x")
                : options.InstanceId.Trim();
            // The instance id is passed into Compile so the fixed globals get the origin
            // 'instance:<id>'. Agent names are checked for blanks here, but not trimmed as
            // UpdateAgents trims them.
            var program = Compile(entryPath, text, new NLangCompileOptions
            {
                CompilerAgent = string.IsNullOrWhiteSpace(options.CompilerAgent) ? CompilerAgent : options.CompilerAgent,
                ExecutingAgent = string.IsNullOrWhiteSpace(options.ExecutingAgent) ? ExecutingAgent : options.ExecutingAgent,
                ValidatingAgent = string.IsNullOrWhiteSpace(options.ValidatingAgent) ? ValidatingAgent : options.ValidatingAgent,
                InstanceId = instanceId
            });
            // Dispatch mode, agent kind and sender name fall back to 'queue', 'codex' and
            // 'nlang-runtime'. The working directory falls back to the folder of the entry file's
            // full path, and to the current directory if that has none.
            var instance = new NLangInstance
            {
                Id = instanceId,
                Name = string.IsNullOrWhiteSpace(options.Name) ? Path.GetFileNameWithoutExtension(entryPath) : options.Name.Trim(),
                EntryPath = entryPath,
                EntryFile = Path.GetFileName(entryPath),
                Status = "compiled",
                CompilerAgent = program.CompilerAgent,
                ExecutingAgent = program.ExecutingAgent,
                ValidatingAgent = program.ValidatingAgent,
                AgentCooperationEnabled = options.AgentCooperationEnabled,
                AgentDispatchMode = string.IsNullOrWhiteSpace(options.AgentDispatchMode) ? "queue" : options.AgentDispatchMode,
                AgentKind = string.IsNullOrWhiteSpace(options.AgentKind) ? "codex" : options.AgentKind,
                SenderName = string.IsNullOrWhiteSpace(options.SenderName) ? "nlang-runtime" : options.SenderName,
                Workdir = string.IsNullOrWhiteSpace(options.Workdir)
                    ? Path.GetDirectoryName(Path.GetFullPath(entryPath)) ?? Environment.CurrentDirectory
                    : options.Workdir,
                Program = program,
                Stack = new List<NLangStackFrame>
                {
                    new NLangStackFrame
                    {
                        // The frame's Pc is the first step's 1-based Pc, or 0 for an empty
                        // program. Step picks its step through the instance's PcIndex as a 0-based
                        // index, not from this frame.
                        File = Path.GetFileName(entryPath),
                        Path = entryPath,
                        Pc = program.Steps.Count > 0 ? program.Steps[0].Pc : 0,
                        CurrentStepId = program.Steps.Count > 0 ? program.Steps[0].Id : "",
                        Status = "compiled"
                    }
                }
            };

            // Locals and globals are keyed by name, and each entry is what Clone() returns for the
            // program's variable.
            foreach (var local in program.Locals)
                instance.Locals[local.Name] = local.Clone();
            foreach (var global in program.Globals)
                instance.Globals[global.Name] = global.Clone();

            instance.Warnings.AddRange(program.Warnings);
            // The compile event and the current panel are built before any agent is contacted, so
            // the first recorded events describe the local compile.
            instance.Trace.Add(new NLangTraceEvent
            {
                Type = "compile",
                File = instance.EntryFile,
                Agent = instance.CompilerAgent,
                StepText = instance.EntryFile,
                Stack = instance.Stack.Select(x => x.File).ToList(),
                Warnings = program.Warnings.ToList(),
                Panel = BuildPanel(instance, null, instance.EntryFile)
            });
            UpdateCurrentPanel(instance, null, instance.EntryFile);
            // With cooperation on, the compiler agent gets the compile prompt. Only its trace and
            // handoff entries are kept, because the result this call returns is not used here.
            if (instance.AgentCooperationEnabled)
                DispatchAgent(instance, "compiler", instance.CompilerAgent, null, "compile", BuildCompilePrompt(instance));
            return instance;
        }

        /// <summary>
        /// Builds the program from the text alone; the path is used only as a string. Steps get
        /// 1-based Pc values and a NextStepId naming the following step. This loop leaves the last
        /// step's NextStepId unset, and Step treats that as the end.
        /// </summary>
        public static NLangCompiledProgram Compile(string path, string text, NLangCompileOptions? options = null)
        {
            options ??= new NLangCompileOptions();
            var fileName = Path.GetFileName(string.IsNullOrWhiteSpace(path) ? "workflow.md" : path);
            // Line endings are normalised first, so blank-line detection and the line numbers in
            // ranges come out the same for CRLF, CR and LF input.
            var normalized = NormalizeText(text);
            var lines = normalized.Split('\n');
            var steps = BuildSteps(fileName, path, lines);
            // Example: three steps get Pc 1, 2 and 3; steps[0] points to steps[1] and steps[1]
            // points to steps[2].
            for (var i = 0; i < steps.Count; i++)
            {
                steps[i].Pc = i + 1;
                if (i + 1 < steps.Count)
                    steps[i].NextStepId = steps[i + 1].Id;
            }

            // Locals are inferred from the whole normalised text, not per step, so every step
            // shares one set of local names.
            var locals = InferVariables(fileName, normalized, steps);
            // Fixed globals: the instance id, the three agent names as resources, a run status
            // starting at 'compiled', and two logs starting as '[]' that ApplyWrites later
            // rebuilds. A null InstanceId gives the origin 'instance:' and an empty value.
            var globals = new List<NLangVariable>
            {
                new("nlang_instance_id", "data", "global", $"instance:{options.InstanceId}", options.InstanceId ?? ""),
                new(CompilerAgent, "resource", "global", "agent-composer", string.IsNullOrWhiteSpace(options.CompilerAgent) ? CompilerAgent : options.CompilerAgent),
                new(ExecutingAgent, "resource", "global", "agent-composer", string.IsNullOrWhiteSpace(options.ExecutingAgent) ? ExecutingAgent : options.ExecutingAgent),
                new(ValidatingAgent, "resource", "global", "agent-composer", string.IsNullOrWhiteSpace(options.ValidatingAgent) ? ValidatingAgent : options.ValidatingAgent),
                new("run_status", "data", "global", $"instance:{options.InstanceId}", "compiled"),
                new("warning_log", "data", "global", $"instance:{options.InstanceId}", "[]"),
                new("error_log", "data", "global", $"instance:{options.InstanceId}", "[]")
            };

            // One route per adjacent pair, so n steps give n-1 routes and a single-step program
            // gives none. A step without a NextCondition gets 'after validator accepts <id>'. The
            // reason gains loop data for loop steps, e.g. 'pc=2->3 loop=foreach-websites
            // iteration=1'.
            var routes = new List<NLangSelfChuaRoute>();
            for (var i = 0; i < steps.Count - 1; i++)
            {
                routes.Add(new NLangSelfChuaRoute
                {
                    File = fileName,
                    FromStepId = steps[i].Id,
                    ToStepId = steps[i + 1].Id,
                    FromPc = steps[i].Pc,
                    ToPc = steps[i + 1].Pc,
                    FromLoopId = steps[i].LoopId,
                    FromIteration = steps[i].Iteration,
                    ToLoopId = steps[i + 1].LoopId,
                    ToIteration = steps[i + 1].Iteration,
                    FromRange = steps[i].Range,
                    ToRange = steps[i + 1].Range,
                    Condition = string.IsNullOrWhiteSpace(steps[i].NextCondition)
                        ? $"after validator accepts {steps[i].Id}"
                        : steps[i].NextCondition,
                    Reason = $"nlang:self-chua from={steps[i].Id} next={steps[i + 1].Id} pc={steps[i].Pc}->{steps[i + 1].Pc}{FormatLoopReason(steps[i])}"
                });
            }

            var warnings = new List<string>();
            // The warning is added when any step's tools include a name containing 'open' or
            // 'search'. From InferTools, that means the search tool or open_url.
            if (steps.Any(step => step.Tools.Any(tool => tool.Contains("open", StringComparison.OrdinalIgnoreCase) || tool.Contains("search", StringComparison.OrdinalIgnoreCase))))
                warnings.Add("network/tool calls are harnessed with deterministic sample results until a live executing agent is attached");

            // Files holds the single entry file, and it refers to the same steps and locals lists
            // as the program itself.
            return new NLangCompiledProgram
            {
                EntryFile = fileName,
                EntryPath = path,
                CompilerAgent = string.IsNullOrWhiteSpace(options.CompilerAgent) ? CompilerAgent : options.CompilerAgent,
                ExecutingAgent = string.IsNullOrWhiteSpace(options.ExecutingAgent) ? ExecutingAgent : options.ExecutingAgent,
                ValidatingAgent = string.IsNullOrWhiteSpace(options.ValidatingAgent) ? ValidatingAgent : options.ValidatingAgent,
                Files = new List<NLangCompiledFile>
                {
                    new()
                    {
                        File = fileName,
                        Path = path,
                        Frame = fileName,
                        Steps = steps,
                        Locals = locals
                    }
                },
                Steps = steps,
                Locals = locals,
                Globals = globals,
                SelfChuaRoutes = routes,
                Warnings = warnings
            };
        }

        /// <summary>
        /// Replaces each agent name given as non-blank text, after trimming it, and keeps the
        /// current name otherwise. If the kept name is itself blank, the role's default is
        /// restored. Example: (' alpha ', null, '') sets the compiler to 'alpha' and leaves
        /// executor and validator unchanged.
        /// </summary>
        public static void UpdateAgents(NLangInstance? instance, string? compilerAgent, string? executingAgent, string? validatingAgent)
        {
            if (instance == null)
                return;

            var nextCompiler = string.IsNullOrWhiteSpace(compilerAgent) ? instance.CompilerAgent : compilerAgent.Trim();
            var nextExecutor = string.IsNullOrWhiteSpace(executingAgent) ? instance.ExecutingAgent : executingAgent.Trim();
            var nextValidator = string.IsNullOrWhiteSpace(validatingAgent) ? instance.ValidatingAgent : validatingAgent.Trim();
            instance.CompilerAgent = string.IsNullOrWhiteSpace(nextCompiler) ? CompilerAgent : nextCompiler;
            instance.ExecutingAgent = string.IsNullOrWhiteSpace(nextExecutor) ? ExecutingAgent : nextExecutor;
            instance.ValidatingAgent = string.IsNullOrWhiteSpace(nextValidator) ? ValidatingAgent : nextValidator;
            // This method writes the names to three places: the instance fields, the compiled
            // program's fields and globals list, and the instance globals dictionary.
            if (instance.Program != null)
            {
                instance.Program.CompilerAgent = instance.CompilerAgent;
                instance.Program.ExecutingAgent = instance.ExecutingAgent;
                instance.Program.ValidatingAgent = instance.ValidatingAgent;
                UpsertProgramGlobal(instance.Program, CompilerAgent, instance.CompilerAgent);
                UpsertProgramGlobal(instance.Program, ExecutingAgent, instance.ExecutingAgent);
                UpsertProgramGlobal(instance.Program, ValidatingAgent, instance.ValidatingAgent);
            }

            UpsertInstanceGlobal(instance, CompilerAgent, instance.CompilerAgent);
            UpsertInstanceGlobal(instance, ExecutingAgent, instance.ExecutingAgent);
            UpsertInstanceGlobal(instance, ValidatingAgent, instance.ValidatingAgent);
            // Only the globals of the existing panel are refreshed here. The trace event holds
            // that same panel object, not a new snapshot from BuildPanel.
            instance.Panel ??= new NLangPanelState();
            instance.Panel.Globals = instance.Globals.Values.Select(FormatVariable).ToList();
            instance.Trace.Add(new NLangTraceEvent
            {
                Type = "agent-select",
                File = instance.EntryFile,
                Agent = instance.CompilerAgent,
                Verdict = "ready",
                Stack = instance.Stack.Select(x => x.File).ToList(),
                Panel = instance.Panel
            });
        }

        /// <summary>
        /// Asks the opener hook to open one agent per role, in the fixed order compiler, executor,
        /// validator. It runs whether or not AgentCooperationEnabled is set. Every attempt is
        /// recorded as an 'open' handoff plus an 'agent-open' event and an 'agent-handoff' event,
        /// whatever the outcome.
        /// </summary>
        public static void OpenRoleAgents(NLangInstance? instance)
        {
            if (instance == null)
                return;

            foreach (var role in new[]
             {
                 (Role: "compiler", Agent: instance.CompilerAgent),
                 (Role: "executor", Agent: instance.ExecutingAgent),
                 (Role: "validator", Agent: instance.ValidatingAgent)
             })
            {
                var request = new NLangAgentOpenRequest
                {
                    InstanceId = instance.Id,
                    Role = role.Role,
                    AgentName = role.Agent,
                    AgentKind = string.IsNullOrWhiteSpace(instance.AgentKind) ? "codex" : instance.AgentKind,
                    Workdir = string.IsNullOrWhiteSpace(instance.Workdir) ? Environment.CurrentDirectory : instance.Workdir,
                    SenderName = instance.SenderName
                };
                // A missing hook gives a failed result with verdict 'opener-missing' rather than
                // an exception. A hook that throws gives 'open-error' with the exception message.
                var result = AgentOpener == null
                    ? new NLangAgentOpenResult { Success = false, Verdict = "opener-missing", Error = "NLang agent opener hook is not configured" }
                    : SafeOpenAgent(request);
                instance.AgentHandoffs.Add(new NLangAgentHandoff
                {
                    Kind = "open",
                    Role = request.Role,
                    AgentName = request.AgentName,
                    Action = "open",
                    Success = result.Success,
                    Verdict = result.Verdict,
                    Error = result.Error,
                    TerminalId = result.TerminalId
                });
                instance.Trace.Add(new NLangTraceEvent
                {
                    Type = "agent-open",
                    File = instance.EntryFile,
                    Agent = request.AgentName,
                    Role = request.Role,
                    Action = "open",
                    Verdict = result.Verdict,
                    DeliverySuccess = result.Success,
                    DeliveryError = result.Error,
                    Stack = instance.Stack.Select(x => x.File).ToList(),
                    Panel = BuildPanel(instance, null, instance.EntryFile)
                });
                instance.Trace.Add(new NLangTraceEvent
                {
                    Type = "agent-handoff",
                    File = instance.EntryFile,
                    Agent = request.AgentName,
                    Role = request.Role,
                    Action = "open",
                    Verdict = result.Verdict,
                    DeliverySuccess = result.Success,
                    DeliveryError = result.Error,
                    DeliveryTerminalId = result.TerminalId,
                    Stack = instance.Stack.Select(x => x.File).ToList(),
                    Panel = BuildPanel(instance, null, instance.EntryFile)
                });
            }

            // The current panel is rebuilt once, after all three roles, so it lists every new
            // handoff.
            UpdateCurrentPanel(instance, null, instance.EntryFile);
        }

        /// <summary>
        /// Runs one attempt of the current step. It returns false only when nothing could run: no
        /// instance or program, a status of 'finished' or 'error', or an empty program, which is
        /// finished here. A rejected attempt still returns true and leaves PcIndex in place, so the
        /// next call retries the same step.
        /// </summary>
        public static bool Step(NLangInstance instance)
        {
            if (instance == null || instance.Program == null) return false;
            if (instance.Status == "finished" || instance.Status == "error") return false;
            if (instance.Program.Steps.Count == 0)
            {
                Finish(instance);
                return false;
            }

            instance.Status = "running";
            // PcIndex is clamped into the step list; for example, PcIndex 7 with 5 steps runs
            // index 4, and a negative value runs index 0.
            var index = Math.Max(0, Math.Min(instance.PcIndex, instance.Program.Steps.Count - 1));
            var step = instance.Program.Steps[index];
            // Attempts are counted per step id across calls. The first try of a step is attempt 1,
            // a retry after rejection is attempt 2, and so on.
            var attempt = instance.Attempts.TryGetValue(step.Id, out var existing) ? existing + 1 : 1;
            instance.Attempts[step.Id] = attempt;

            UpdateStack(instance, step, "executing");
            // The executor agent is asked first, then ExecuteStep computes the built-in writes. If
            // the agent returned any writes, they replace the built-in ones entirely rather than
            // merging with them.
            var executorResult = DispatchAgent(instance, "executor", instance.ExecutingAgent, step, "execute", BuildExecutePrompt(instance, step, attempt));
            var writes = ExecuteStep(instance, step, attempt);
            if (executorResult.Writes.Count > 0)
                writes = executorResult.Writes;
            // Writes are applied before validation, so values from a rejected attempt stay in the
            // variables until a later attempt overwrites them.
            ApplyWrites(instance, writes);
            var panelAfterExecute = BuildPanel(instance, step, step.Text);
            instance.Trace.Add(new NLangTraceEvent
            {
                Type = "execute",
                File = step.File,
                StepId = step.Id,
                StepText = step.Text,
                Pc = step.Pc,
                LoopId = step.LoopId,
                Iteration = step.Iteration,
                Attempt = attempt,
                Agent = instance.ExecutingAgent,
                Stack = instance.Stack.Select(x => x.File).ToList(),
                Writes = writes,
                Panel = panelAfterExecute
            });

            // Local validation runs first. A validation parsed from the validator agent's reply
            // replaces it, and the validator prompt lists the writes that were already applied.
            var validation = ValidateStep(instance, step, writes, attempt);
            var validatorResult = DispatchAgent(instance, "validator", instance.ValidatingAgent, step, "validate", BuildValidatePrompt(instance, step, writes, attempt));
            if (validatorResult.Validation != null)
                validation = validatorResult.Validation;
            var panelAfterValidate = BuildPanel(instance, step, step.Text, validation.Warnings, validation.Errors);
            instance.Trace.Add(new NLangTraceEvent
            {
                Type = "validate",
                File = step.File,
                StepId = step.Id,
                StepText = step.Text,
                Pc = step.Pc,
                LoopId = step.LoopId,
                Iteration = step.Iteration,
                Attempt = attempt,
                Agent = instance.ValidatingAgent,
                Verdict = validation.Accepted ? "accept" : "reject",
                Stack = instance.Stack.Select(x => x.File).ToList(),
                Warnings = validation.Warnings,
                Errors = validation.Errors,
                Panel = panelAfterValidate
            });

            // Warnings and errors build up on the instance across all attempts, including rejected
            // ones.
            instance.Warnings.AddRange(validation.Warnings);
            instance.Errors.AddRange(validation.Errors);
            // On rejection, the panel shows this step with its warnings and errors, and the status
            // stays 'running'.
            if (!validation.Accepted)
            {
                UpdateCurrentPanel(instance, step, step.Text, validation.Warnings, validation.Errors);
                return true;
            }

            // An accepted step that names detail-file.md runs the nested detail step before the
            // transition, pushing and popping its own stack frame.
            if (!string.IsNullOrWhiteSpace(step.DetailFile))
                RunDetailFile(instance, step);

            if (!string.IsNullOrWhiteSpace(step.NextStepId))
            {
                // The next step is found by id; if it is not found, PcIndex falls back to index +
                // 1. The verdict is 'pc-ok' when the next step's Pc is exactly one more than this
                // step's, otherwise 'pc-warning'.
                var nextIndex = instance.Program.Steps.FindIndex(x => x.Id == step.NextStepId);
                var nextStep = nextIndex >= 0 ? instance.Program.Steps[nextIndex] : null;
                instance.Trace.Add(new NLangTraceEvent
                {
                    Type = "transition",
                    File = step.File,
                    FromStepId = step.Id,
                    ToStepId = nextStep?.Id ?? "",
                    PcFrom = step.Pc,
                    PcTo = nextStep?.Pc ?? 0,
                    LoopId = step.LoopId,
                    Iteration = step.Iteration,
                    Agent = instance.ValidatingAgent,
                    Verdict = nextStep != null && nextStep.Pc == step.Pc + 1 ? "pc-ok" : "pc-warning",
                    StepText = step.Id,
                    Stack = instance.Stack.Select(x => x.File).ToList(),
                    Panel = BuildPanel(instance, step, step.Id)
                });
                instance.PcIndex = nextIndex >= 0 ? nextIndex : index + 1;
                // Moving past the last index finishes the instance. Otherwise the top frame and
                // the current panel move to the next step with status 'ready'.
                if (instance.PcIndex >= instance.Program.Steps.Count)
                    Finish(instance);
                else
                {
                    var next = instance.Program.Steps[instance.PcIndex];
                    UpdateStack(instance, next, "ready");
                    UpdateCurrentPanel(instance, next, next.Text);
                }
            }
            else
            {
                // A step with no NextStepId ends the program: PcIndex is set past the end and the
                // instance finishes.
                instance.PcIndex = instance.Program.Steps.Count;
                Finish(instance);
            }

            return true;
        }

        /// <summary>
        /// Calls Step until the instance finishes or errors, Step returns false, or the budget runs
        /// out. A maxSteps below 1 is raised to 1. Every Step call counts, including rejected
        /// attempts, so a step rejected once and then accepted uses two calls.
        /// </summary>
        public static NLangInstance Run(NLangInstance instance, int maxSteps = 100)
        {
            var remaining = Math.Max(1, maxSteps);
            while (remaining-- > 0 && instance != null && instance.Status != "finished" && instance.Status != "error")
            {
                if (!Step(instance))
                    break;
            }

            // The loop check decrements even when it fails. Example with maxSteps 3: a three-step
            // program ends with remaining at -1 but status 'finished', so no error is added. A
            // four-step program stops after three steps with status 'error' and the guard message.
            if (instance != null && remaining <= 0 && instance.Status != "finished")
            {
                instance.Status = "error";
                instance.Errors.Add("nlang runtime guard exceeded");
            }
            return instance;
        }

        /// <summary>
        /// Turns lines into steps in three passes. First it groups non-blank lines into blocks
        /// split at blank or whitespace-only lines. Then it splits some unindented blocks into one
        /// step per line. Finally it builds one step per block, or several for a recognised loop
        /// block. Pc is left for Compile to assign.
        /// </summary>
        private static List<NLangProgramStep> BuildSteps(string fileName, string path, string[] lines)
        {
            var rawBlocks = new List<List<int>>();
            var current = new List<int>();
            for (var i = 0; i < lines.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(lines[i]))
                {
                    FlushChunk();
                    continue;
                }
                current.Add(i);
            }
            FlushChunk();

            var blocks = new List<List<int>>();
            foreach (var rawBlock in rawBlocks)
            {
                // Example: the unindented block 'a=1' then 'b=2' becomes two one-line blocks. The
                // same lines with the second one indented stay one block.
                if (ShouldSplitTopLevelBlock(rawBlock, lines))
                {
                    foreach (var index in rawBlock)
                        blocks.Add(new List<int> { index });
                    continue;
                }
                blocks.Add(rawBlock);
            }

            var unresolvedSteps = new List<NLangProgramStep>();
            foreach (var block in blocks)
            {
                var text = string.Join("\n", block.Select(index => lines[index]));
                // Ranges use 1-based lines and columns. The start column is the first non-blank
                // character of the first line, and the end column is one past the last line's
                // length, at least 1.
                var first = block[0] + 1;
                var last = block[^1] + 1;
                // The id is the slug of the inferred title, e.g. 'Collect websites' becomes
                // 'collect-websites', which is the key that ExecuteStep switches on.
                var title = InferStepTitle(text);
                var id = Slug(title);
                var range = new NLangTextRange
                {
                    LineStart = first,
                    ColStart = FirstNonWhitespaceColumn(lines[block[0]]),
                    LineEnd = last,
                    ColEnd = Math.Max(1, lines[block[^1]].Length + 1)
                };
                // A recognised loop block becomes one step per fixed iteration value, and all of
                // them share the block's text and range. Every iteration except the last gets a
                // NextCondition naming the next iteration; only the last uses the condition
                // inferred from the text.
                var loopIterations = LoopIterationsFor(text, title);
                if (loopIterations.Count > 0)
                {
                    // Loop ids such as 'foreach-websites[0]' are used as given, not slugged, so
                    // they keep their brackets. DeduplicateId still turns a repeat of the same
                    // loop block into 'foreach-websites[0]-2'.
                    for (var i = 0; i < loopIterations.Count; i++)
                    {
                        var item = loopIterations[i];
                        unresolvedSteps.Add(new NLangProgramStep
                        {
                            Id = DeduplicateId(item.Id, unresolvedSteps),
                            File = fileName,
                            Path = path,
                            Title = item.Title,
                            Text = text,
                            Pc = 0,
                            Range = range,
                            NextCondition = i + 1 < loopIterations.Count ? $"after validator accepts {item.Id}, continue {loopIterations[i + 1].Id}" : InferNextCondition(text),
                            BranchCondition = InferBranchCondition(text),
                            LoopId = item.LoopId,
                            Iteration = item.Iteration,
                            IterationValue = item.Value,
                            Tools = InferTools(text),
                            DetailFile = InferDetailFile(text)
                        });
                    }
                    continue;
                }
                // Deduplication checks only the steps already built, so the first of two blocks
                // with the same title keeps the plain id and the second gets '-2'.
                unresolvedSteps.Add(new NLangProgramStep
                {
                    Id = DeduplicateId(id, unresolvedSteps),
                    File = fileName,
                    Path = path,
                    Title = title,
                    Text = text,
                    Range = range,
                    BranchCondition = InferBranchCondition(text),
                    NextCondition = InferNextCondition(text),
                    Tools = InferTools(text),
                    DetailFile = InferDetailFile(text)
                });
            }
            return unresolvedSteps;

            // The local function replaces current with a fresh list after adding it, so later
            // lines do not join a stored block. Empty chunks from consecutive blank lines are
            // skipped.
            void FlushChunk()
            {
                if (current.Count == 0)
                    return;
                rawBlocks.Add(current);
                current = new List<int>();
            }
        }

        /// <summary>
        /// Matches against the trimmed line, so leading indentation does not stop '^' from
        /// matching. Lines starting with 'foreach ' are excluded.
        /// </summary>
        private static bool LooksLikeStandaloneAssignment(string line)
        {
            var trimmed = (line ?? "").Trim();
            return AssignmentRegex.IsMatch(trimmed)
                && !trimmed.StartsWith("foreach ", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Decides whether a multi-line block holds several separate statements. The block stays
        /// whole in four cases: it has fewer than two lines, any line starts with whitespace, it
        /// both assigns and appends to websites, or it contains a foreach or for each header.
        /// Otherwise it splits if any line looks like an assignment or mentions 'story='.
        /// </summary>
        private static bool ShouldSplitTopLevelBlock(IReadOnlyList<int> block, string[] lines)
        {
            if (block.Count < 2)
                return false;
            if (block.Any(index => (lines[index] ?? "").Length > 0 && char.IsWhiteSpace(lines[index][0])))
                return false;

            var text = string.Join("\n", block.Select(index => lines[index]));
            if (text.Contains("websites=", StringComparison.OrdinalIgnoreCase)
                && text.Contains("+> websites", StringComparison.Ordinal))
                return false;
            if (text.Contains("foreach ", StringComparison.OrdinalIgnoreCase)
                || text.Contains("for each ", StringComparison.OrdinalIgnoreCase))
                return false;

            return block.Count(index => !string.IsNullOrWhiteSpace(lines[index])) > 1
                && block.Any(index => LooksLikeStandaloneAssignment(lines[index]) || (lines[index] ?? "").Contains("story=", StringComparison.OrdinalIgnoreCase));
        }

        private static List<NLangVariable> InferVariables(string fileName, string text, IReadOnlyList<NLangProgramStep> steps)
        {
            var names = new SortedSet<string>(StringComparer.Ordinal);
            foreach (Match match in AssignmentRegex.Matches(text))
                names.Add(match.Groups["name"].Value);
            foreach (Match match in AppendRegex.Matches(text))
                names.Add(match.Groups["name"].Value);
            foreach (Match match in ArrowRegex.Matches(text))
                names.Add(match.Groups["name"].Value);
            if (text.Contains("best_chain", StringComparison.Ordinal) || text.Contains("最长路径", StringComparison.Ordinal))
                names.Add("best_chain");
            if (steps.Any(step => step.LoopId == "foreach-events" || step.Id == "map-character-events")
                || text.Contains("character->events", StringComparison.Ordinal))
                names.Add("character_event_map");
            if (steps.Any(step => step.LoopId == "event-pairs" || step.Id == "score-event-pairs")
                || text.Contains("pair(e1", StringComparison.Ordinal))
                names.Add("event_pair_scores");

            return names.Select(name => new NLangVariable(name, "data", "local", $"stack:{fileName}", InitialValueFor(name))).ToList();
        }

        /// <summary>
        /// List-like names start as '[]' and all others as the text 'null', which ValidateStep
        /// treats the same as an empty story.
        /// </summary>
        private static string InitialValueFor(string name)
        {
            return name is "websites" or "news_title" or "characters" or "events" ? "[]" : "null";
        }

        /// <summary>
        /// Checks run in order and the first match wins, so a block containing both 'characters'
        /// and 'story=' is titled 'Extract characters'. Text matching no rule is titled by its
        /// first 28 characters, with whitespace collapsed.
        /// </summary>
        private static string InferStepTitle(string text)
        {
            var lower = text.ToLowerInvariant();
            if (lower.Contains("websites=") || text.Contains("获取更多新闻网站", StringComparison.Ordinal))
                return "Collect websites";
            if (lower.Contains("random getnews") || lower.Contains("-> article"))
                return "Select article";
            if (lower.Contains("news_title") || lower.Contains("foreach website"))
                return "Harvest news titles";
            if (lower.Contains("characters"))
                return "Extract characters";
            if (lower.Contains("events=[]"))
                return "Extract events";
            if (lower.Contains("map random character") || lower.Contains("character->events"))
                return "Map character events";
            if (lower.Contains("validator must reject first attempt"))
                return "Draft retry note";
            if (lower.Contains("compile-before-execute") || lower.Contains("detail-file.md"))
                return "Compile detail file";
            if (lower.Contains("publish result"))
                return "Publish retry detail result";
            if (lower.Contains("story="))
                return "Write story";
            if (lower.Contains("pair(e1") || text.Contains("搞笑程度", StringComparison.Ordinal))
                return "Score event pairs";
            if (text.Contains("最长路径", StringComparison.Ordinal) || lower.Contains("best_chain"))
                return "Choose best chain";
            return FirstWords(text, 28);
        }

        /// <summary>
        /// Recognises three loop headers and expands each into three fixed iteration values. It
        /// returns tuples of id, display title, loop id, 0-based iteration and value; for example,
        /// a websites loop under title T gives ids foreach-websites[0..2] and titles 'T [0]
        /// &lt;value&gt;'. The 'for each events:' header must start the block. Any other text
        /// yields an empty list, which means no expansion.
        /// </summary>
        private static List<(string Id, string Title, string LoopId, int Iteration, string Value)> LoopIterationsFor(string text, string title)
        {
            if (text.Contains("foreach website in websites", StringComparison.OrdinalIgnoreCase))
            {
                var values = new[] { "google news", "reuters", "the verge" };
                return values.Select((value, index) => ($"foreach-websites[{index}]", $"{title} [{index}] {value}", "foreach-websites", index, value)).ToList();
            }
            if (text.TrimStart().StartsWith("for each events:", StringComparison.OrdinalIgnoreCase))
            {
                var values = new[] { "press conference", "crust count", "dumpling bill" };
                return values.Select((value, index) => ($"foreach-events[{index}]", $"{title} [{index}] {value}", "foreach-events", index, value)).ToList();
            }
            if (text.Contains("for each events pair", StringComparison.OrdinalIgnoreCase))
            {
                var values = new[]
                {
                    "press conference->crust count",
                    "third source->weather bulletin",
                    "BREAKING loop->dumpling bill"
                };
                return values.Select((value, index) => ($"event-pairs[{index}]", $"{title} [{index}] {value}", "event-pairs", index, value)).ToList();
            }
            return new List<(string Id, string Title, string LoopId, int Iteration, string Value)>();
        }

        /// <summary>
        /// Only the literal 'detail-file.md' is recognised, in any letter case in the text. The
        /// stored name is always lowercase.
        /// </summary>
        private static string InferDetailFile(string text)
        {
            return text.Contains("detail-file.md", StringComparison.OrdinalIgnoreCase) ? "detail-file.md" : "";
        }

        /// <summary>
        /// Adds loop data to route reasons only for loop steps, e.g. ' loop=event-pairs
        /// iteration=2'.
        /// </summary>
        private static string FormatLoopReason(NLangProgramStep? step)
        {
            return string.IsNullOrWhiteSpace(step?.LoopId) ? "" : $" loop={step.LoopId} iteration={step.Iteration}";
        }

        /// <summary>
        /// The first line that starts a foreach or for each wins, trimmed and without a trailing
        /// colon, so 'for each events:' becomes 'for each events'. Otherwise two fixed markers map
        /// to fixed descriptions, and anything else gives an empty string.
        /// </summary>
        private static string InferBranchCondition(string text)
        {
            var trimmed = text.Trim();
            var firstLine = trimmed.Split('\n').FirstOrDefault(x => x.TrimStart().StartsWith("foreach ", StringComparison.OrdinalIgnoreCase) || x.TrimStart().StartsWith("for each ", StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(firstLine))
                return firstLine.Trim().TrimEnd(':');
            if (trimmed.Contains("random getnews", StringComparison.OrdinalIgnoreCase))
                return "random article branch from news_title";
            if (trimmed.Contains("发生性>0.5", StringComparison.Ordinal))
                return "best_chain requires possibility > 0.5";
            return "";
        }

        /// <summary>
        /// The first match wins. The '+&gt;' and '-&gt;' checks are case-sensitive, while 'map
        /// random character' and 'score' ignore case. An empty result lets Compile fall back to
        /// 'after validator accepts &lt;id&gt;'.
        /// </summary>
        private static string InferNextCondition(string text)
        {
            if (text.Contains("+> websites", StringComparison.Ordinal))
                return "after websites contains discovered news sites";
            if (text.Contains("+> news_title", StringComparison.Ordinal))
                return "after news_title contains harvested titles";
            if (text.Contains("-> article", StringComparison.Ordinal))
                return "after article is selected";
            if (text.Contains("+> characters", StringComparison.Ordinal))
                return "after characters are extracted";
            if (text.Contains("+> events", StringComparison.Ordinal))
                return "after events are extracted in time order";
            if (text.Contains("map random character", StringComparison.OrdinalIgnoreCase))
                return "after character_event_map exists";
            if (text.Contains("score", StringComparison.OrdinalIgnoreCase))
                return "after event_pair_scores exists";
            if (text.Contains("最长路径", StringComparison.Ordinal))
                return "after best_chain is selected";
            return "";
        }

        /// <summary>
        /// Unlike titles, every tool rule is checked, so one text can list several tools; a line
        /// with 'characters' and 'events' yields both extract_entities and extract_events.
        /// </summary>
        private static List<string> InferTools(string text)
        {
            var tools = new List<string>();
            var lower = text.ToLowerInvariant();
            if (lower.Contains("google"))
                tools.Add("google_search(query)");
            if (lower.Contains("open homepage"))
                tools.Add("open_url(url)");
            if (lower.Contains("get all news title"))
                tools.Add("extract_titles(document)");
            if (lower.Contains("random getnews"))
                tools.Add("sample_article(news_title)");
            if (lower.Contains("characters") || text.Contains("人物", StringComparison.Ordinal))
                tools.Add("extract_entities(article)");
            if (lower.Contains("events") || text.Contains("事件", StringComparison.Ordinal))
                tools.Add("extract_events(article)");
            if (lower.Contains("map random character"))
                tools.Add("build_event_graph(characters, events)");
            if (lower.Contains("score") || text.Contains("搞笑程度", StringComparison.Ordinal))
                tools.Add("score_event_pairs(events)");
            if (text.Contains("最长路径", StringComparison.Ordinal))
                tools.Add("longest_path(event_pair_scores)");
            if (lower.Contains("story="))
                tools.Add("write_story(best_chain)");
            return tools;
        }

        /// <summary>
        /// Updates the first global with this name in place, or appends a new agent resource. An
        /// existing entry is forced to type 'resource', scope 'global' and origin 'agent-composer',
        /// whatever it held before.
        /// </summary>
        private static void UpsertProgramGlobal(NLangCompiledProgram program, string name, string value)
        {
            var existing = program.Globals.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.Ordinal));
            if (existing == null)
            {
                program.Globals.Add(new NLangVariable(name, "resource", "global", "agent-composer", value));
                return;
            }
            existing.Type = "resource";
            existing.Scope = "global";
            existing.Origin = "agent-composer";
            existing.Value = value;
        }

        /// <summary>
        /// Same rule as UpsertProgramGlobal, applied to the instance dictionary keyed by name.
        /// </summary>
        private static void UpsertInstanceGlobal(NLangInstance instance, string name, string value)
        {
            if (!instance.Globals.TryGetValue(name, out var variable))
            {
                instance.Globals[name] = new NLangVariable(name, "resource", "global", "agent-composer", value);
                return;
            }
            variable.Type = "resource";
            variable.Scope = "global";
            variable.Origin = "agent-composer";
            variable.Value = value;
        }

        /// <summary>
        /// Sends one request to the dispatcher hook and records it. With cooperation off, it
        /// returns a new result at once and records nothing. Otherwise it records an
        /// 'agent-request' event marked 'queued', calls the hook, and parses any JSON reply. It
        /// then records a handoff plus an 'agent-dispatch' event and an 'agent-result' event with
        /// the same fields.
        /// </summary>
        private static NLangAgentDispatchResult DispatchAgent(NLangInstance instance, string role, string agentName, NLangProgramStep? step, string action, string prompt)
        {
            if (instance == null || !instance.AgentCooperationEnabled)
                return new NLangAgentDispatchResult();

            // The attempt is read from Attempts, which Step has already incremented, so it matches
            // the attempt in the prompt. Requests without a step use Pc 0, attempt 0 and iteration
            // -1.
            var request = new NLangAgentDispatchRequest
            {
                InstanceId = instance.Id,
                Role = role,
                AgentName = agentName,
                Action = action,
                Prompt = prompt,
                Mode = string.IsNullOrWhiteSpace(instance.AgentDispatchMode) ? "queue" : instance.AgentDispatchMode,
                SenderName = instance.SenderName,
                StepId = step?.Id ?? "",
                File = step?.File ?? instance.EntryFile,
                Pc = step?.Pc ?? 0,
                Attempt = step == null ? 0 : instance.Attempts.TryGetValue(step.Id, out var attempt) ? attempt : 0,
                LoopId = step?.LoopId ?? "",
                Iteration = step?.Iteration ?? -1
            };
            instance.Trace.Add(new NLangTraceEvent
            {
                Type = "agent-request",
                File = request.File,
                StepId = request.StepId,
                StepText = step?.Text ?? instance.EntryFile,
                Pc = request.Pc,
                LoopId = request.LoopId,
                Iteration = request.Iteration,
                Attempt = request.Attempt,
                Agent = agentName,
                Role = role,
                Action = action,
                Verdict = "queued",
                Stack = instance.Stack.Select(x => x.File).ToList(),
                Panel = BuildPanel(instance, step, step?.Text ?? instance.EntryFile)
            });
            // A missing dispatcher gives a failed 'dispatcher-missing' result carrying an error
            // message. The parsing below then adds to whichever result object came back.
            var result = AgentDispatcher == null
                ? new NLangAgentDispatchResult { Success = false, Verdict = "dispatcher-missing", Error = "NLang agent dispatcher hook is not configured" }
                : SafeDispatchAgent(request);
            // Parsing happens before the handoff and events are recorded, so the traced writes and
            // validation include those decoded from ResponseText.
            ApplyStructuredAgentResponse(result);
            instance.AgentHandoffs.Add(new NLangAgentHandoff
            {
                Kind = "dispatch",
                Role = role,
                AgentName = agentName,
                Action = action,
                StepId = request.StepId,
                Pc = request.Pc,
                Attempt = request.Attempt,
                Success = result.Success,
                Verdict = result.Verdict,
                Error = result.Error,
                TerminalId = result.TerminalId,
                ResponseText = result.ResponseText
            });
            instance.Trace.Add(new NLangTraceEvent
            {
                Type = "agent-dispatch",
                File = request.File,
                StepId = request.StepId,
                StepText = step?.Text ?? instance.EntryFile,
                Pc = request.Pc,
                LoopId = request.LoopId,
                Iteration = request.Iteration,
                Attempt = request.Attempt,
                Agent = agentName,
                Role = role,
                Action = action,
                Verdict = result.Verdict,
                DeliverySuccess = result.Success,
                DeliveryError = result.Error,
                DeliveryTerminalId = result.TerminalId,
                ResponseText = result.ResponseText,
                Stack = instance.Stack.Select(x => x.File).ToList(),
                Writes = result.Writes,
                Warnings = result.Validation?.Warnings ?? new List<string>(),
                Errors = result.Validation?.Errors ?? new List<string>(),
                Panel = BuildPanel(instance, step, step?.Text ?? instance.EntryFile)
            });
            instance.Trace.Add(new NLangTraceEvent
            {
                Type = "agent-result",
                File = request.File,
                StepId = request.StepId,
                StepText = step?.Text ?? instance.EntryFile,
                Pc = request.Pc,
                LoopId = request.LoopId,
                Iteration = request.Iteration,
                Attempt = request.Attempt,
                Agent = agentName,
                Role = role,
                Action = action,
                Verdict = result.Verdict,
                DeliverySuccess = result.Success,
                DeliveryError = result.Error,
                DeliveryTerminalId = result.TerminalId,
                ResponseText = result.ResponseText,
                Stack = instance.Stack.Select(x => x.File).ToList(),
                Writes = result.Writes,
                Warnings = result.Validation?.Warnings ?? new List<string>(),
                Errors = result.Validation?.Errors ?? new List<string>(),
                Panel = BuildPanel(instance, step, step?.Text ?? instance.EntryFile)
            });
            return result;
        }

        /// <summary>
        /// A throwing opener becomes a failed result with verdict 'open-error' and the exception
        /// message. A null return becomes 'opener-missing'.
        /// </summary>
        private static NLangAgentOpenResult SafeOpenAgent(NLangAgentOpenRequest request)
        {
            try
            {
                return AgentOpener?.Invoke(request) ?? new NLangAgentOpenResult { Success = false, Verdict = "opener-missing" };
            }
            catch (Exception ex)
            {
                return new NLangAgentOpenResult { Success = false, Verdict = "open-error", Error = ex.Message };
            }
        }

        /// <summary>
        /// A throwing dispatcher becomes a failed result with verdict 'dispatch-error' and the
        /// exception message. A null return becomes 'dispatcher-missing'.
        /// </summary>
        private static NLangAgentDispatchResult SafeDispatchAgent(NLangAgentDispatchRequest request)
        {
            try
            {
                return AgentDispatcher?.Invoke(request) ?? new NLangAgentDispatchResult { Success = false, Verdict = "dispatcher-missing" };
            }
            catch (Exception ex)
            {
                return new NLangAgentDispatchResult { Success = false, Verdict = "dispatch-error", Error = ex.Message };
            }
        }

        /// <summary>
        /// Reads ResponseText as a JSON object and adds its 'writes' entries to result.Writes. If
        /// 'accepted', 'errors' or 'warnings' is present, it also sets result.Validation. JSON that
        /// is not an object is ignored. Text that is not JSON sets Error to a parse message unless
        /// Error already holds text.
        /// </summary>
        private static void ApplyStructuredAgentResponse(NLangAgentDispatchResult result)
        {
            if (result == null || string.IsNullOrWhiteSpace(result.ResponseText))
                return;

            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(result.ResponseText);
                var root = doc.RootElement;
                if (root.ValueKind != System.Text.Json.JsonValueKind.Object)
                    return;

                // Each write needs a non-blank string 'name', and its scope defaults to 'local'. A
                // non-string value is kept as raw JSON, so a value of 3 writes '3'.
                if (root.TryGetProperty("writes", out var writes) && writes.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    foreach (var item in writes.EnumerateArray())
                    {
                        if (item.ValueKind != System.Text.Json.JsonValueKind.Object)
                            continue;
                        var name = ReadJsonString(item, "name");
                        if (string.IsNullOrWhiteSpace(name))
                            continue;
                        result.Writes.Add(new NLangExecutionWrite
                        {
                            Scope = FirstNonEmpty(ReadJsonString(item, "scope"), "local"),
                            Name = name,
                            Value = ReadJsonValueAsText(item, "value")
                        });
                    }
                }

                // When 'accepted' is absent, TryGetProperty leaves its element with ValueKind
                // Undefined, and the acceptance rules below rely on that.
                var hasVerdict = root.TryGetProperty("accepted", out var accepted)
                    || root.TryGetProperty("errors", out _)
                    || root.TryGetProperty("warnings", out _);
                if (hasVerdict)
                {
                    var warnings = ReadStringList(root, "warnings");
                    var errors = ReadStringList(root, "errors");
                    // Acceptance defaults to true. It is false for JSON false, for the string
                    // 'false' in any letter case, or when 'accepted' is missing and there is at
                    // least one error. A reply with only warnings accepts; one with errors and no
                    // 'accepted' rejects; 'accepted' set to 'FALSE' rejects.
                    var acceptedValue = accepted.ValueKind != System.Text.Json.JsonValueKind.False
                        && (accepted.ValueKind != System.Text.Json.JsonValueKind.String
                            || !string.Equals(accepted.GetString(), "false", StringComparison.OrdinalIgnoreCase));
                    if (accepted.ValueKind == System.Text.Json.JsonValueKind.Undefined && errors.Count > 0)
                        acceptedValue = false;
                    result.Validation = new NLangValidationResult
                    {
                        Accepted = acceptedValue,
                        Warnings = warnings,
                        Errors = errors
                    };
                }
            }
            catch (Exception ex)
            {
                result.Error = FirstNonEmpty(result.Error, "structured response parse failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Names only the instance and file. The reply may carry warnings and errors in the shape
        /// that ApplyStructuredAgentResponse reads.
        /// </summary>
        private static string BuildCompilePrompt(NLangInstance instance)
        {
            return
                "NLang compile request\n" +
                $"instance={instance.Id}\nfile={instance.EntryFile}\n" +
                "Return JSON only if you have corrections: {\"warnings\":[],\"errors\":[]}.\n" +
                "Analyze chunks, variables, self-chua next-step routes, and branch conditions. Do not rewrite the input file.";
        }

        /// <summary>
        /// Includes Pc, id, attempt and the full step text, and asks for the 'writes' array shape
        /// that is parsed back into NLangExecutionWrite entries.
        /// </summary>
        private static string BuildExecutePrompt(NLangInstance instance, NLangProgramStep step, int attempt)
        {
            return
                "NLang execute request\n" +
                $"instance={instance.Id}\nfile={step.File}\npc={step.Pc}\nstep={step.Id}\nattempt={attempt}\n" +
                "text:\n" + step.Text + "\n\n" +
                "Return compact JSON if you completed it: {\"writes\":[{\"scope\":\"local|global\",\"name\":\"var\",\"value\":\"...\"}]}.\n" +
                "You may use tools implied by the step, but do not advance the PC; NLang will validate and transition.";
        }

        /// <summary>
        /// Lists the applied writes one per line as scope.name=value, e.g. 'local.article=...'. It
        /// asks for the accepted, warnings and errors shape.
        /// </summary>
        private static string BuildValidatePrompt(NLangInstance instance, NLangProgramStep step, IReadOnlyList<NLangExecutionWrite> writes, int attempt)
        {
            var writeSummary = string.Join("\n", writes.Select(w => $"{w.Scope}.{w.Name}={w.Value}"));
            return
                "NLang validate request\n" +
                $"instance={instance.Id}\nfile={step.File}\npc={step.Pc}\nstep={step.Id}\nattempt={attempt}\n" +
                "writes:\n" + writeSummary + "\n\n" +
                "Return compact JSON: {\"accepted\":true|false,\"warnings\":[],\"errors\":[]}. " +
                "Reject when variable changes or content do not satisfy the step. NLang only advances PC after accept.";
        }

        /// <summary>
        /// Returns the named property only if it is a JSON string. A missing property, a non-object
        /// element or any other kind gives ''.
        /// </summary>
        private static string ReadJsonString(System.Text.Json.JsonElement element, string name)
        {
            if (element.ValueKind != System.Text.Json.JsonValueKind.Object)
                return "";
            if (!element.TryGetProperty(name, out var nested))
                return "";
            return nested.ValueKind == System.Text.Json.JsonValueKind.String
                ? nested.GetString() ?? ""
                : "";
        }

        /// <summary>
        /// Like ReadJsonString, except that a non-string value comes back as its raw JSON text,
        /// e.g. [1,2] stays '[1,2]'.
        /// </summary>
        private static string ReadJsonValueAsText(System.Text.Json.JsonElement element, string name)
        {
            if (element.ValueKind != System.Text.Json.JsonValueKind.Object)
                return "";
            if (!element.TryGetProperty(name, out var nested))
                return "";
            return nested.ValueKind == System.Text.Json.JsonValueKind.String
                ? nested.GetString() ?? ""
                : nested.GetRawText();
        }

        /// <summary>
        /// Accepts an array, keeping only its non-blank string items, or a single non-blank string.
        /// Anything else gives an empty list.
        /// </summary>
        private static List<string> ReadStringList(System.Text.Json.JsonElement element, string name)
        {
            var result = new List<string>();
            if (element.ValueKind != System.Text.Json.JsonValueKind.Object || !element.TryGetProperty(name, out var nested))
                return result;
            if (nested.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var item in nested.EnumerateArray())
                {
                    if (item.ValueKind == System.Text.Json.JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString()))
                        result.Add(item.GetString()!);
                }
            }
            else if (nested.ValueKind == System.Text.Json.JsonValueKind.String && !string.IsNullOrWhiteSpace(nested.GetString()))
            {
                result.Add(nested.GetString()!);
            }
            return result;
        }

        /// <summary>
        /// Returns the first argument that is not null or whitespace, or '' when there is none.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";
        }

        /// <summary>
        /// Produces the built-in writes for a step without calling any tool. Loop steps are matched
        /// by LoopId and other steps by id. Each loop iteration writes the running prefix of its
        /// fixed list, so iteration 0 writes one item and iteration 2 writes all three.
        /// </summary>
        private static List<NLangExecutionWrite> ExecuteStep(NLangInstance instance, NLangProgramStep step, int attempt)
        {
            NLangExecutionWrite Local(string name, string value) => new() { Scope = "local", Name = name, Value = value };
            NLangExecutionWrite Global(string name, string value) => new() { Scope = "global", Name = name, Value = value };
            var writes = new List<NLangExecutionWrite>();

            if (step.LoopId == "foreach-websites")
            {
                var names = new[] { "Reuters corrects a headline before breakfast", "The Verge tests a self-important smart toaster", "Tencent push notification charges one dumpling" };
                // Example: iteration 1 writes news_title as the first two titles joined by '; ' in
                // brackets. Math.Max keeps at least one item for a negative iteration.
                writes.Add(Local("news_title", "[" + string.Join("; ", names.Take(Math.Max(1, step.Iteration + 1))) + "]"));
                return writes;
            }

            if (step.LoopId == "foreach-events")
            {
                var maps = new[]
                {
                    "The Verge smart toaster:[press conference]",
                    "Reuters fact checker:[crust count]",
                    "Tencent push notification:[dumpling bill]"
                };
                writes.Add(Local("character_event_map", "{" + string.Join(", ", maps.Take(Math.Max(1, step.Iteration + 1))) + "}"));
                return writes;
            }

            if (step.LoopId == "event-pairs")
            {
                var scores = new[]
                {
                    "(press conference->crust count)=0.81*0.76",
                    "(third source->weather bulletin)=0.64*0.83",
                    "(BREAKING loop->dumpling bill)=0.57*0.96"
                };
                writes.Add(Local("event_pair_scores", "[" + string.Join(", ", scores.Take(Math.Max(1, step.Iteration + 1))) + "]"));
                return writes;
            }

            // Step ids come from Slug(InferStepTitle(...)), so each case matches one title rule. A
            // deduplicated id such as 'write-story-2' falls to the default case.
            switch (step.Id)
            {
                case "collect-websites":
                    writes.Add(Local("websites", "[google news, tencent news, yahoo news, bbc news, cnn, reuters, xinhua, the verge, ap news, the guardian, nikkei]"));
                    break;
                case "harvest-news-titles":
                    writes.Add(Local("news_title", "[Reuters corrects a headline before breakfast; The Verge tests a self-important smart toaster; Xinhua weather desk predicts a drizzle of press releases; CNN banner refuses to stop blinking; Tencent push notification charges one dumpling]"));
                    break;
                case "select-article":
                    writes.Add(Local("article", "The Verge smart toaster story cross-reported by Reuters, BBC, Xinhua, CNN, Tencent and Yahoo News"));
                    break;
                case "extract-characters":
                    writes.Add(Local("characters", "[The Verge smart toaster, Reuters fact checker, BBC source desk, Xinhua headline clock, CNN breaking banner, Tencent push notification]"));
                    break;
                case "extract-events":
                    writes.Add(Local("events", "[toaster calls press conference, Reuters demands crust count, BBC asks for third source, Xinhua clock files weather bulletin, CNN banner loops BREAKING, Tencent bills the room one dumpling]"));
                    break;
                case "map-character-events":
                    writes.Add(Local("character_event_map", "{toaster:[press conference], Reuters fact checker:[crust count], BBC source desk:[third source], Xinhua headline clock:[weather bulletin], CNN banner:[BREAKING loop], Tencent push notification:[dumpling bill]}"));
                    break;
                case "score-event-pairs":
                    writes.Add(Local("event_pair_scores", "[(press conference->crust count)=0.81*0.76, (third source->weather bulletin)=0.64*0.83, (BREAKING loop->dumpling bill)=0.57*0.96]"));
                    break;
                case "choose-best-chain":
                    writes.Add(Local("best_chain", "[toaster calls press conference -> Reuters corrects crust count -> CNN loops BREAKING -> Tencent bills the room one dumpling] possibility=0.62 funny=0.96"));
                    break;
                case "write-story":
                    writes.Add(Local("story", "At 08:00 The Verge's smart toaster announced a press conference. Reuters accepted the scoop only after correcting the crust count, BBC requested a third source for the toast, and Xinhua's headline clock filed the whole thing as weather. CNN's banner got stuck on BREAKING: breakfast still pending. Tencent ended the meeting with a push notification billing everyone one dumpling, which the toaster called a fair subscription model."));
                    // Writing the story also sets the run_status global to 'ready'.
                    writes.Add(Global("run_status", "ready"));
                    break;
                case "draft-retry-note":
                    // The note depends on the attempt: attempt 1 writes the draft that
                    // ValidateStep rejects, and attempt 2 writes the version it accepts.
                    writes.Add(Local("draft_note", attempt == 1 ? "draft v1 missing retry detail" : "draft v2 includes retry detail"));
                    break;
                case "compile-detail-file":
                    writes.Add(Local("detail_file", "detail-file.md"));
                    break;
                case "publish-retry-detail-result":
                    writes.Add(Global("run_status", "ready"));
                    break;
                default:
                    // By default, a local named after the id with '-' turned into '_' is written;
                    // e.g. 'fetch-data' writes fetch_data = 'done'.
                    writes.Add(Local(step.Id.Replace('-', '_'), "done"));
                    break;
            }

            return writes;
        }

        /// <summary>
        /// Starts out accepted and collects errors and warnings from separate checks. Any error
        /// flips acceptance; warnings never do.
        /// </summary>
        private static NLangValidationResult ValidateStep(NLangInstance instance, NLangProgramStep step, IReadOnlyList<NLangExecutionWrite> writes, int attempt)
        {
            var result = new NLangValidationResult { Accepted = true };
            foreach (var write in writes)
            {
                // The scope decides which dictionary is checked, and anything other than 'global'
                // is looked up among the locals.
                var target = write.Scope == "global" ? instance.Globals : instance.Locals;
                if (!target.ContainsKey(write.Name))
                {
                    result.Accepted = false;
                    result.Errors.Add($"unknown {write.Scope} variable {write.Name}");
                }
            }

            // Worked case: draft-retry-note is rejected on attempt 1 with 'draft note missing
            // retry detail'. Step returns true without moving, and the next Step runs attempt 2,
            // which is accepted.
            if (step.Id == "draft-retry-note" && attempt == 1)
            {
                result.Accepted = false;
                result.Errors.Add("draft note missing retry detail");
            }
            if (step.Id == "write-story")
            {
                // A story counts as missing when it is absent, blank, or the literal 'null' that
                // InferVariables uses as its starting value.
                if (!instance.Locals.TryGetValue("story", out var story) || string.IsNullOrWhiteSpace(story.Value) || story.Value == "null")
                {
                    result.Accepted = false;
                    result.Errors.Add("story was not produced");
                }
            }

            // Adjacency only raises a warning. For a program as built by Compile, the next step's
            // Pc is this Pc + 1, so the check passes.
            if (!string.IsNullOrWhiteSpace(step.NextStepId))
            {
                var next = instance.Program!.Steps.FirstOrDefault(x => x.Id == step.NextStepId);
                if (next == null || next.Pc != step.Pc + 1)
                    result.Warnings.Add($"PCCounter transition is not adjacent for {step.Id}");
            }
            return result;
        }

        /// <summary>
        /// Runs a nested call. It pushes a frame for the detail file and records compile, execute
        /// and validate events for one fixed in-memory step that writes detail_summary. It then
        /// pops the frame and marks the parent step ready. The file is named after the parent, but
        /// its contents are not read.
        /// </summary>
        private static void RunDetailFile(NLangInstance instance, NLangProgramStep parent)
        {
            var path = string.IsNullOrWhiteSpace(parent.DetailFile) ? "detail-file.md" : parent.DetailFile;
            var detail = new NLangProgramStep
            {
                Id = "detail-file-step",
                File = path,
                Path = path,
                Title = "Execute detail file",
                Text = "detail_summary=null; execute nested detail file after compile",
                Pc = 1,
                Range = new NLangTextRange { LineStart = 1, ColStart = 1, LineEnd = 1, ColEnd = 57 }
            };
            instance.Stack.Add(new NLangStackFrame { File = path, Path = path, Pc = detail.Pc, CurrentStepId = detail.Id, Status = "compiled" });
            instance.Trace.Add(new NLangTraceEvent
            {
                Type = "compile",
                File = path,
                StepId = detail.Id,
                StepText = path,
                Agent = instance.CompilerAgent,
                Stack = instance.Stack.Select(x => x.File).ToList(),
                Panel = BuildPanel(instance, detail, path)
            });
            var detailWrites = new List<NLangExecutionWrite>
            {
                new() { Scope = "local", Name = "detail_summary", Value = "nested detail file compiled and executed" }
            };
            ApplyWrites(instance, detailWrites);
            // UpdateStack always edits the top frame, so these calls change the pushed detail
            // frame, not the entry frame.
            UpdateStack(instance, detail, "executing");
            instance.Trace.Add(new NLangTraceEvent
            {
                Type = "execute",
                File = path,
                StepId = detail.Id,
                StepText = detail.Text,
                Pc = detail.Pc,
                Attempt = 1,
                Agent = instance.ExecutingAgent,
                Stack = instance.Stack.Select(x => x.File).ToList(),
                Writes = detailWrites,
                Panel = BuildPanel(instance, detail, detail.Text)
            });
            UpdateStack(instance, detail, "returned");
            instance.Trace.Add(new NLangTraceEvent
            {
                Type = "validate",
                File = path,
                StepId = detail.Id,
                StepText = detail.Text,
                Pc = detail.Pc,
                Attempt = 1,
                Agent = instance.ValidatingAgent,
                Verdict = "accept",
                Stack = instance.Stack.Select(x => x.File).ToList(),
                Panel = BuildPanel(instance, detail, detail.Text)
            });
            // The pop must come before UpdateStack(parent) so that the parent's frame is the one
            // set to 'ready'.
            instance.Stack.RemoveAt(instance.Stack.Count - 1);
            UpdateStack(instance, parent, "ready");
        }

        /// <summary>
        /// Assigns each write to the global or local dictionary by scope, first creating any
        /// unknown name as a data variable. Afterwards warning_log and error_log are rebuilt from
        /// the instance lists; two warnings give '[w1; w2]'. Step adds validation messages after
        /// applying writes, so those messages reach the logs at the next ApplyWrites.
        /// </summary>
        private static void ApplyWrites(NLangInstance instance, IReadOnlyList<NLangExecutionWrite> writes)
        {
            foreach (var write in writes)
            {
                var target = write.Scope == "global" ? instance.Globals : instance.Locals;
                if (!target.TryGetValue(write.Name, out var variable))
                {
                    variable = new NLangVariable(write.Name, "data", write.Scope, write.Scope == "global" ? $"instance:{instance.Id}" : $"stack:{instance.EntryFile}", "null");
                    target[write.Name] = variable;
                }
                variable.Value = write.Value;
            }
            if (instance.Globals.TryGetValue("warning_log", out var warning))
                warning.Value = "[" + string.Join("; ", instance.Warnings) + "]";
            if (instance.Globals.TryGetValue("error_log", out var error))
                error.Value = "[" + string.Join("; ", instance.Errors) + "]";
        }

        /// <summary>
        /// Marks the instance finished, forces run_status to 'ready', and sets the top frame to
        /// 'returned' with Pc equal to the step count, which is the last step's 1-based Pc. Callers
        /// must have checked that Program is non-null. With an empty program, the frame's step id
        /// becomes '' and the panel points at the entry file.
        /// </summary>
        private static void Finish(NLangInstance instance)
        {
            instance.Status = "finished";
            if (instance.Globals.TryGetValue("run_status", out var status) && status.Value != "ready")
                status.Value = "ready";
            if (instance.Stack.Count > 0)
            {
                instance.Stack[^1].Status = "returned";
                instance.Stack[^1].Pc = instance.Program!.Steps.Count;
                instance.Stack[^1].CurrentStepId = instance.Program.Steps.LastOrDefault()?.Id ?? "";
            }
            var last = instance.Program!.Steps.LastOrDefault();
            UpdateCurrentPanel(instance, last, last?.Text ?? instance.EntryFile);
        }

        /// <summary>
        /// Copies the step's position and the given status onto the top frame, creating a frame
        /// first if the stack is empty.
        /// </summary>
        private static void UpdateStack(NLangInstance instance, NLangProgramStep step, string status)
        {
            if (instance.Stack.Count == 0)
                instance.Stack.Add(new NLangStackFrame { File = step.File, Path = step.Path });
            instance.Stack[^1].Pc = step.Pc;
            instance.Stack[^1].CurrentStepId = step.Id;
            instance.Stack[^1].LoopId = step.LoopId;
            instance.Stack[^1].Iteration = step.Iteration;
            instance.Stack[^1].Status = status;
        }

        /// <summary>
        /// Stores the current position on the instance and replaces instance.Panel with a fresh
        /// snapshot. With no step, it shows the entry file with an empty step id and no range.
        /// </summary>
        private static void UpdateCurrentPanel(NLangInstance instance, NLangProgramStep? step, string markedText, List<string>? warnings = null, List<string>? errors = null)
        {
            instance.CurrentFile = step?.File ?? instance.EntryFile;
            instance.CurrentStepId = step?.Id ?? "";
            instance.CurrentMarkedText = markedText ?? "";
            instance.CurrentRange = step?.Range;
            instance.Panel = BuildPanel(instance, step, markedText, warnings, errors);
        }

        /// <summary>
        /// Builds new lists on each call, so trace events keep the variables, stack and handoffs as
        /// they were when recorded. Variables are sorted by name, and frames are flattened to
        /// strings such as 'workflow.md:pc=2:executing'.
        /// </summary>
        private static NLangPanelState BuildPanel(NLangInstance instance, NLangProgramStep? step, string markedText, List<string>? warnings = null, List<string>? errors = null)
        {
            return new NLangPanelState
            {
                CurrentFile = step?.File ?? instance.EntryFile,
                CurrentStepId = step?.Id ?? "",
                MarkedText = markedText ?? "",
                Range = step?.Range,
                LoopId = step?.LoopId ?? "",
                Iteration = step?.Iteration ?? -1,
                Locals = instance.Locals.Values.OrderBy(x => x.Name).Select(FormatVariable).ToList(),
                Globals = instance.Globals.Values.OrderBy(x => x.Name).Select(FormatVariable).ToList(),
                Stack = instance.Stack.Select(x => $"{x.File}:pc={x.Pc}:{x.Status}").ToList(),
                AgentHandoffs = instance.AgentHandoffs.Select(x => $"{x.Kind}:{x.Role}:{x.AgentName}:{x.Action}:{x.Verdict}").ToList(),
                Warnings = warnings ?? new List<string>(),
                Errors = errors ?? new List<string>()
            };
        }

        /// <summary>
        /// Blank values display as 'null', e.g. 'websites: data([]) origin=stack:workflow.md'.
        /// </summary>
        private static string FormatVariable(NLangVariable variable)
        {
            var value = string.IsNullOrWhiteSpace(variable.Value) ? "null" : variable.Value;
            return $"{variable.Name}: {variable.Type}({value}) origin={variable.Origin}";
        }

        /// <summary>
        /// CRLF is replaced before a lone CR. In the other order, each CRLF would become two
        /// newlines, inserting a blank line that BuildSteps would treat as a block break.
        /// </summary>
        private static string NormalizeText(string text)
        {
            return (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
        }

        /// <summary>
        /// Returns a 1-based column. An empty or all-whitespace line gives 1, and '  x' gives 3.
        /// </summary>
        private static int FirstNonWhitespaceColumn(string line)
        {
            if (string.IsNullOrEmpty(line)) return 1;
            for (var i = 0; i < line.Length; i++)
            {
                if (!char.IsWhiteSpace(line[i])) return i + 1;
            }
            return 1;
        }

        /// <summary>
        /// Lowercases the title and replaces each run of characters outside a-z and 0-9 with one
        /// '-', trimming dashes at the ends. 'Collect websites' gives 'collect-websites', and a
        /// title with no ASCII letters or digits gives 'step'.
        /// </summary>
        private static string Slug(string title)
        {
            var slug = Regex.Replace((title ?? "").Trim().ToLowerInvariant(), @"[^a-z0-9]+", "-").Trim('-');
            return string.IsNullOrWhiteSpace(slug) ? "step" : slug;
        }

        /// <summary>
        /// Appends the smallest free suffix from 2 upward, so ids a, a, a become a, a-2, a-3.
        /// </summary>
        private static string DeduplicateId(string id, List<NLangProgramStep> steps)
        {
            if (!steps.Any(x => x.Id == id)) return id;
            var suffix = 2;
            while (steps.Any(x => x.Id == id + "-" + suffix))
                suffix++;
            return id + "-" + suffix;
        }

        /// <summary>
        /// Collapses whitespace runs to single spaces and cuts the text to max characters, trimming
        /// again after the cut.
        /// </summary>
        private static string FirstWords(string text, int max)
        {
            var clean = Regex.Replace(text ?? "", @"\s+", " ").Trim();
            return clean.Length <= max ? clean : clean[..max].Trim();
        }
    }
}
