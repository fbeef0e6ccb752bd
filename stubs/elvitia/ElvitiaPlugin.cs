namespace Kebab.DalnoLor;

/// <summary>
/// Stand-in for the elvitia account side that the showcase demo page reads its webagent access key
/// from. The elvitia sign-in itself is an outside service and is not part of this program, so no
/// access key is held and the demo page's token stays empty.
/// </summary>
internal static class ElvitiaPlugin
{
    public static string? CurrentAccessKey { get; set; }
}
