/*
 * Finds every concrete AbstractAgent subclass in this assembly that has a public parameterless
 * constructor, creates one instance of each, and returns them sorted by Kind. Agents that have a
 * document name form the profile set. SDK invokers and the control-profile dictionary are both
 * built from that set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kebab.DalnoLor;
using Kebab.Shared.AgentComposer.Invokers;
using Kebab.Shared.Models;

namespace Kebab.Shared.AgentComposer;

public static class AgentAdapterRegistry
{
/// <summary>
/// Lazy runs the reflection scan and the constructors only once; agents whose Kind is blank are
/// dropped.
/// </summary>
static readonly Lazy<IReadOnlyList<AbstractAgent>> LazyAgents =
new(() => typeof(AgentAdapterRegistry).Assembly.GetTypes()
.Where(static t => !t.IsAbstract
&& typeof(AbstractAgent).IsAssignableFrom(t)
&& t.GetConstructor(Type.EmptyTypes) != null)
.Select(static t => (AbstractAgent)Activator.CreateInstance(t)!)
.Where(static a => !string.IsNullOrWhiteSpace(a.Kind))
.OrderBy(static a => a.Kind, StringComparer.OrdinalIgnoreCase)
.ToArray());

public static IReadOnlyList<AbstractAgent> Agents => LazyAgents.Value;

public static IReadOnlyList<AbstractAgent> ProfileAgents => LazyAgents.Value.Where(static a => a.HasDocumentName).ToArray();

/// <summary>
/// Exposes SDK invoker factories.
/// </summary>
public static void RegisterSdkInvokers(Action<ISdkInvoker> register)
{
foreach (var invoker in ProfileAgents.Select(static a => a.CreateSdkInvoker()))
{
if (invoker != null && !string.IsNullOrWhiteSpace(invoker.Kind))
register(invoker);
}
}

/// <summary>
/// Exposes SDK invoker factories.
/// </summary>
public static ISdkInvoker? CreateSdkInvoker(string kind)
{
var baseKind = AgentAdapterContract.BaseKindFromSdkKind(kind);
return ProfileAgents.FirstOrDefault(a => string.Equals(a.Kind, baseKind, StringComparison.OrdinalIgnoreCase))?.CreateSdkInvoker();
}

/// <summary>
/// This runs when the type initializes, after LazyAgents, because static initializers run in
/// textual order. When two kinds differ only in case, the first one in Kind order wins.
/// </summary>
public static IReadOnlyDictionary<string, AgentControlProfile> ControlProfiles { get; } =
ProfileAgents.Select(static a => a.ToControlProfile())
.GroupBy(static p => p.Kind, StringComparer.OrdinalIgnoreCase)
.ToDictionary(static g => g.Key, static g => g.First(), StringComparer.OrdinalIgnoreCase);
}
