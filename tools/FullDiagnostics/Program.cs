// Prints every compile error of a C# command line (a response file), method bodies included.
// csc binds no method body while any declaration has an error, so until the last declaration
// error is gone the body errors of every file stay hidden. The app's build runs this before its
// compile, so that the compile ratchet sees each file's errors.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Text;

var parsed = CSharpCommandLineParser.Default.Parse(args, Environment.CurrentDirectory, sdkDirectory: null);
var found = new ConcurrentBag<Diagnostic>(parsed.Errors);
var trees = parsed.SourceFiles.AsParallel().Select(file =>
{
    using var stream = File.OpenRead(file.Path);
    return CSharpSyntaxTree.ParseText(SourceText.From(stream), (CSharpParseOptions)parsed.ParseOptions, file.Path);
}).ToList();
var references = parsed.MetadataReferences.Select(r => (MetadataReference)MetadataReference.CreateFromFile(r.Reference));
var compilation = CSharpCompilation.Create("check", trees, references, (CSharpCompilationOptions)parsed.CompilationOptions);
Parallel.ForEach(trees, tree =>
{
    foreach (var diagnostic in compilation.GetSemanticModel(tree).GetDiagnostics()) found.Add(diagnostic);
});
foreach (var line in found.Where(d => d.Severity == DiagnosticSeverity.Error).Select(Format).Distinct().OrderBy(l => l, StringComparer.Ordinal))
{
    Console.WriteLine(line);
}
return 0;

static string Format(Diagnostic d)
{
    var span = d.Location.GetLineSpan();
    var where = d.Location.IsInSource ? $"{span.Path}({span.StartLinePosition.Line + 1},{span.StartLinePosition.Character + 1}): " : "";
    return $"{where}error {d.Id}: {d.GetMessage()}";
}
