using System.Reflection;
using Kebab.Tests.Support;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace Kebab.Tests.Plugins;

/// <summary>Builds external plugin folders: a small IKebabPlugin compiled against the built dalnolor.</summary>
public static class ExternalPluginBuilder
{
    /// <summary>
    /// The plugin answers GET /api/plugins/&lt;id&gt;/hello with its id and how many times
    /// Initialize ran for this folder (counted in inits.log beside the DLL).
    /// </summary>
    private const string Source = """
        using System.IO;
        using System.Threading.Tasks;
        using Kebab.DalnoLor.Plugins;

        public sealed class HelloPlugin : IKebabPlugin
        {
            public KebabPluginDescriptor Descriptor { get; } = new() { Id = "ID", Name = "Hello ID", Description = "Says hello." };

            public void Initialize(IKebabPluginContext context)
            {
                var log = Path.Combine(context.PluginDirectory, "inits.log");
                File.AppendAllText(log, "init\n");
                context.Routes.Map("GET", "hello", (request, ct) => Task.FromResult(KebabPluginResponse.Json(new
                {
                    hello = context.PluginId,
                    inits = File.ReadAllLines(log).Length,
                })));
            }
        }
        """;

    /// <summary>
    /// Writes &lt;root&gt;/&lt;id&gt;/Hello.dll, with a manifest.json naming it when withManifestAssembly.
    /// The plugin (and its manifest) calls itself descriptorId (default: the folder's id).
    /// </summary>
    public static void Write(string pluginsRoot, string id, bool withManifestAssembly, string? descriptorId = null)
    {
        var dir = Path.Combine(pluginsRoot, id);
        Directory.CreateDirectory(dir);
        var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!).Split(Path.PathSeparator)
            .Where(p => Path.GetFileName(p).StartsWith("System.") || Path.GetFileName(p) is "netstandard.dll" or "mscorlib.dll")
            .Append(Path.Combine(TestPaths.Bin, "dalnolor.dll"))
            .Select(p => MetadataReference.CreateFromFile(p));
        var compilation = CSharpCompilation.Create("Hello" + id.Replace("-", ""),
            new[] { CSharpSyntaxTree.ParseText(Source.Replace("ID", descriptorId ?? id)) }, references,
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
        var result = compilation.Emit(Path.Combine(dir, "Hello.dll"));
        if (!result.Success)
            throw new InvalidOperationException(string.Join("\n", result.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error)));
        if (withManifestAssembly)
            File.WriteAllText(Path.Combine(dir, "manifest.json"),
                $$"""{"id":"{{descriptorId ?? id}}","name":"Hello {{id}}","description":"Says hello.","assembly":"Hello.dll"}""");
    }
}
