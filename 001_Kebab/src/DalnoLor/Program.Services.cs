namespace Kebab.DalnoLor;

public static partial class Program
{
    /// <summary>
    /// The overseer: delivery pump, agent decision hooks and chat worker, and, when enabled in
    /// overseer.json (or KEBAB_OVERSEER_ENABLED=1), the patrol loop. NLang's agent hooks are set by
    /// NLangPlugin.Init.
    /// </summary>
    static partial void InitServices()
    {
        Overseer.Default.Start();
    }
}
