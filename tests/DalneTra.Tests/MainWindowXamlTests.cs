/*
 * Loads MainWindow.xaml and its code-behind again for each test instance and checks them by
 * reflection against the view-model types. The binding test first picks each binding's scope,
 * which is either the window or the nearest DataTemplate's x:DataType. It then checks function
 * names against the code-behind text and each dotted path against public properties. The handler
 * test requires a matching private void method for every attribute that looks like a handler name.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using DalneTra.App.ViewModels;
using DalneTra.Core.Models;

namespace DalneTra.Tests;

/// <summary>
/// The XAML compiler cannot run on Linux, so these read MainWindow.xaml against the view models
/// and the code-behind to catch a misspelt binding or handler here.
/// </summary>
public sealed class MainWindowXamlTests
{
    private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
    private static readonly string AppFolder = Path.Combine(RepositoryRoot(), "src", "DalneTra.App");
    private readonly XDocument _xaml = XDocument.Load(Path.Combine(AppFolder, "MainWindow.xaml"));
    private readonly string _codeBehind = File.ReadAllText(Path.Combine(AppFolder, "MainWindow.xaml.cs"));

    [Fact]
    public void EveryBindingPathNamesAPublicMember()
    {
        var failures = new List<string>();
        var bindings = 0;
        foreach (var element in _xaml.Descendants())
        {
            foreach (var attribute in element.Attributes().Where(attribute => attribute.Value.StartsWith("{Binding") || attribute.Value.StartsWith("{x:Bind")))
            {
                bindings++;
                var place = $"{element.Name.LocalName}.{attribute.Name.LocalName}=\"{attribute.Value}\"";
                // For "{x:Bind ViewModel.Title, Mode=OneWay}" the body is "ViewModel.Title,
                // Mode=OneWay"; a {Binding} gives an empty body and is failed just below.
                var body = Regex.Match(attribute.Value, @"^\{x:Bind\s*(.*)\}$").Groups[1].Value;
                var template = element.AncestorsAndSelf().FirstOrDefault(item => item.Name.LocalName == "DataTemplate");
                // A template whose x:DataType cannot be resolved gives a null scope, which is
                // reported as a failure rather than skipped.
                var scope = template is null ? typeof(MainWindowScope) : ResolveType(template, template.Attribute(X + "DataType")?.Value);
                if (!attribute.Value.StartsWith("{x:Bind") || scope is null)
                {
                    failures.Add(place + ": the window binds with x:Bind in typed scopes only");
                    continue;
                }

                var call = Regex.Match(body, @"^\w+:MainWindow\.(?<method>\w+)\((?<arguments>[^)]*)\)");
                // The function check is a text search of MainWindow.xaml.cs for a space, the name
                // and an opening parenthesis.
                if (call.Success && !_codeBehind.Contains($" {call.Groups["method"].Value}("))
                {
                    failures.Add(place + ": no such function in MainWindow.xaml.cs");
                }
                var first = body.Split(',')[0].Trim();
                // A function binding checks each of its arguments as a path. Otherwise the first
                // comma part is the path, with Path= stripped. A first part such as Mode=OneWay
                // becomes an empty path, which always resolves.
                var paths = call.Success
                    ? call.Groups["arguments"].Value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                    : [first.StartsWith("Path=") ? first[5..] : first.Contains('=') ? "" : first];
                failures.AddRange(paths.Where(path => !Resolves(scope, path)).Select(path => $"{place}: '{path}' names no public member of {scope.Name}"));
            }
        }

        // The floor of 60 stops a parsing change that reads few or no bindings from passing with
        // an empty failure list.
        Assert.True(bindings > 60, $"only {bindings} bindings were read");
        Assert.Empty(failures);
    }

    [Fact]
    public void EveryEventHandlerIsInTheCodeBehind()
    {
        var handlers = _xaml.Descendants().SelectMany(element => element.Attributes())
            .Where(attribute => attribute.Name.Namespace == XNamespace.None && Regex.IsMatch(attribute.Value, @"^[A-Z]\w*_\w+$"))
            .Select(attribute => attribute.Value)
            .ToArray();

        Assert.NotEmpty(handlers);
        Assert.All(handlers, handler => Assert.Matches($@"private void {handler}\(\w+ sender, ", _codeBehind));
    }

    private static bool Resolves(Type scope, string path) =>
        path.Length == 0 || path.Split('.').Aggregate((Type?)scope, (type, member) => type?.GetProperty(member)?.PropertyType) is not null;

    private static Type? ResolveType(XElement template, string? name)
    {
        if (name == "x:String")
        {
            return typeof(string);
        }
        var parts = name?.Split(':') ?? [];
        // For "p:Name", the prefix p is looked up among the namespaces in scope at the template
        // and "using:" is dropped. The type is then sought in the app assembly, then the Core
        // assembly; no prefix or an unknown prefix gives null.
        var clrNamespace = parts.Length == 2 ? template.GetNamespaceOfPrefix(parts[0])?.NamespaceName.Replace("using:", "") : null;
        return clrNamespace is null ? null : typeof(MainViewModel).Assembly.GetType($"{clrNamespace}.{parts[1]}") ?? typeof(MailboxSession).Assembly.GetType($"{clrNamespace}.{parts[1]}");
    }

    private static string RepositoryRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output folder to the folder that holds DalneTra.slnx, and throws
        // at the file-system root.
        while (!File.Exists(Path.Combine(directory.FullName, "DalneTra.slnx")))
        {
            directory = directory.Parent ?? throw new DirectoryNotFoundException("DalneTra.slnx not found above the test folder.");
        }
        return directory.FullName;
    }

    /// <summary>
    /// What the window's own x:Bind paths start from: MainWindow.ViewModel.
    /// </summary>
    private sealed class MainWindowScope
    {
        /// <summary>
        /// Never instantiated: only this property's type is read by reflection, so null! just
        /// satisfies nullability.
        /// </summary>
        public MainViewModel ViewModel { get; } = null!;
    }
}
