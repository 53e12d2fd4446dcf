using System.Text.RegularExpressions;

namespace Evrovia.Windows.Tests;

/// <summary>
/// FindResource and StaticResource throw on a missing key, which crashes a window that these
/// machines cannot open, so every key they look up must be defined in App.xaml or the window XAML.
/// </summary>
public class ResourceKeyTests
{
    [Fact]
    public void EveryLookedUpResourceKeyIsDefined()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Evrovia.sln"))) root = Path.GetDirectoryName(root) ?? throw new DirectoryNotFoundException("Evrovia.sln");
        var src = Path.Combine(root, "src");
        var xaml = new[] { "App.xaml", "MainWindow.xaml" }.Select(name => File.ReadAllText(Path.Combine(src, name))).ToArray();
        var defined = xaml.SelectMany(text => Regex.Matches(text, "x:Key=\"([^\"]+)\"")).Select(m => m.Groups[1].Value).ToHashSet();
        var used = xaml.SelectMany(text => Regex.Matches(text, @"\{StaticResource\s+([^\s}]+)\s*\}")).Select(m => m.Groups[1].Value).ToList();
        foreach (var code in Directory.GetFiles(src, "*.cs").Select(File.ReadAllText))
            foreach (Match call in Regex.Matches(code, @"(?<!Try)FindResource\("))
            {
                // The argument runs to the matching parenthesis, so both keys of `s == "A" ? "X" : "Y"`
                // count, and the compared "A" does not.
                int end = call.Index + call.Length, depth = 1;
                for (; end < code.Length && depth > 0; end++) depth += code[end] == '(' ? 1 : code[end] == ')' ? -1 : 0;
                var argument = code[(call.Index + call.Length)..end];
                foreach (Match literal in Regex.Matches(argument, "\"([^\"]*)\""))
                    if (!Regex.IsMatch(argument[..literal.Index], @"[=!]=\s*$") && !Regex.IsMatch(argument[(literal.Index + literal.Length)..], @"^\s*[=!]="))
                        used.Add(literal.Groups[1].Value);
            }
        Assert.NotEmpty(used);
        Assert.Empty(used.Where(key => !defined.Contains(key)).Distinct().Order());
    }
}
