namespace Landedex.Core;

/// <summary>A mapper - a label in the text and the field it stands for.</summary>
public sealed record TemplateMapper(int Order, string Key, string Value);

/// <summary>A message template - its text and mappers.</summary>
public sealed record MessageTemplate(long Id, string Name, string Entity, string Type, string Text,
    IReadOnlyList<TemplateMapper> Mappers);
