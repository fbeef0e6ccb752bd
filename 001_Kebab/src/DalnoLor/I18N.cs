using System;

namespace Kebab.DalnoLor.I18N;

/// <summary>Display name, description and long text of an agent adapter class.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class DocumentAttribute : Attribute
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? Content { get; set; }
}
