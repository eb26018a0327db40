// Stands in for the WinUI XAML compiler's C# output (the <page>.g.i.cs / <page>.g.cs files it writes
// beside each .xaml) on machines where that compiler cannot run. See XamlClassWriter for what is written.
using System;
using System.Xml;
using Microsoft.CodeAnalysis;

namespace XamlStandIn;

/// <summary>
/// Writes, for each <c>AdditionalFiles</c> .xaml that carries an <c>x:Class</c>, the part of that
/// partial class the XAML compiler would write: named-element fields, <c>InitializeComponent()</c>,
/// build-time checks of handlers on unnamed elements, and for an Application the entry point.
/// </summary>
[Generator(LanguageNames.CSharp)]
public sealed class XamlStandInGenerator : IIncrementalGenerator
{
    static readonly DiagnosticDescriptor BadXaml = new(
        "XSI0001", "XAML could not be read", "{0}", "XamlStandIn", DiagnosticSeverity.Error, isEnabledByDefault: true);

    /// <inheritdoc />
    public void Initialize(IncrementalGeneratorInitializationContext context)
    {
        var projectDir = context.AnalyzerConfigOptionsProvider.Select((options, _) =>
            options.GlobalOptions.TryGetValue("build_property.projectdir", out var dir) ? dir : "");
        var files = context.AdditionalTextsProvider
            .Where(file => file.Path.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase))
            .Select((file, ct) => (file.Path, Text: file.GetText(ct)?.ToString() ?? ""));

        context.RegisterSourceOutput(files.Combine(projectDir).Combine(context.CompilationProvider), (spc, input) =>
        {
            var (((path, text), dir), compilation) = input;
            string relative = RelativePath(path, dir);
            try
            {
                if (XamlClassWriter.Write(path, relative, text, compilation) is { } source)
                    spc.AddSource(relative.Replace('/', '_') + ".g.cs", source);
            }
            catch (XmlException ex)
            {
                var span = new Microsoft.CodeAnalysis.Text.LinePositionSpan(
                    new(Math.Max(ex.LineNumber - 1, 0), Math.Max(ex.LinePosition - 1, 0)),
                    new(Math.Max(ex.LineNumber - 1, 0), Math.Max(ex.LinePosition - 1, 0)));
                spc.ReportDiagnostic(Diagnostic.Create(BadXaml,
                    Location.Create(path, default, span), $"{relative}: {ex.Message}"));
            }
        });
    }

    /// <summary>The .xaml's path under the project folder with forward slashes, as its ms-appx URI names it.</summary>
    static string RelativePath(string path, string projectDir)
    {
        string p = path.Replace('\\', '/'), d = projectDir.Replace('\\', '/');
        if (d.Length > 0 && !d.EndsWith("/")) d += "/";
        return d.Length > 0 && p.StartsWith(d, StringComparison.OrdinalIgnoreCase)
            ? p.Substring(d.Length) : p.Substring(p.LastIndexOf('/') + 1);
    }
}
