using System.Text.Json;

namespace Landedex.Core;

/// <summary>
/// A named form whose fields each either carry the value from the record (<c>true</c>)
/// or ask the user (<c>false</c>).
/// </summary>
public sealed record HookTemplate(string Name, IReadOnlyList<(string Key, bool FromRecord)> Fields);
