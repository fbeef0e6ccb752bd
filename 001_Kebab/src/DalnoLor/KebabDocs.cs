/*
 * Carries route and plugin documentation as data. Handler methods are tagged with
 * KebabSkillDocAttribute, once per documented route, and a built-in plugin's TryHandle is tagged
 * with KebabPluginDocAttribute. KebabRouteDoc is the flat row a route listing is built from: it
 * repeats the attribute's text fields and adds a source and two flags.
 */
using System;

namespace Kebab.DalnoLor;

/// <summary>One documented route, as KebabHttp.DescribeRoutes lists it.</summary>
public sealed class KebabRouteDoc
{
    /// <summary>
    /// Every string defaults to empty rather than null, so a listing can print any field without a
    /// null check.
    /// </summary>
    public string Topic { get; set; } = "";
    public string Method { get; set; } = "";
    public string Path { get; set; } = "";
    public string Summary { get; set; } = "";
    public string Body { get; set; } = "";
    public string Auth { get; set; } = "";
    public string Notes { get; set; } = "";
    public string Source { get; set; } = "";
    public bool Registered { get; set; }
    public bool Reflected { get; set; }
}

/// <summary>Documents one route of a handler for the skills and help pages.</summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public sealed class KebabSkillDocAttribute : Attribute
{
    /// <summary>
    /// The four positional arguments are required for each route. Body, Notes and Auth are optional
    /// named arguments, and Auth reads "token" unless it is set.
    /// </summary>
    public KebabSkillDocAttribute(string topic, string method, string path, string summary)
    {
        Topic = topic;
        Method = method;
        Path = path;
        Summary = summary;
    }

    public string Topic { get; }
    public string Method { get; }
    public string Path { get; }
    public string Summary { get; }
    public string Body { get; set; } = "";
    public string Notes { get; set; } = "";
    public string Auth { get; set; } = "token";
}

/// <summary>Names a built-in plugin on its TryHandle.</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class KebabPluginDocAttribute : Attribute
{
    public KebabPluginDocAttribute(string id, string name, string description)
    {
        Id = id;
        Name = name;
        Description = description;
    }

    public string Id { get; }
    public string Name { get; }
    public string Description { get; }
    /// <summary>Other ids the plugin answers under, comma-separated.</summary>
    public string Aliases { get; set; } = "";
}
