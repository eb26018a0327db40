using System.Text.Json;

namespace Landedex.Core;

/// <summary>
/// A named form whose fields are each optional (<c>true</c>) or required (<c>false</c>).
/// </summary>
public sealed record HookTemplate(string Name, IReadOnlyList<(string Key, bool Optional)> Fields);
