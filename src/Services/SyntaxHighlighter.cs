/*
 * Colours one diff line at a time. DetectLanguage maps a file's extension to a language name
 * ("text" when unknown); HighlightLine splits a line into Runs that together reproduce it
 * exactly, with keywords, string literals and comments in theme colours (Purple, Green, TextDim)
 * and everything else left to the surrounding text colour. A line is read on its own, so a
 * comment or string that spans lines is coloured only where it starts.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace NeuroGit.Services;

public static class SyntaxHighlighter
{
    /// <summary>
    /// GetExtension keeps the leading dot and ToLowerInvariant makes ".CS" match like ".cs"; a path
    /// with no extension gives "" and falls to "text", the only result with no entry in Languages,
    /// so HighlightLine then returns the line as one plain Run.
    /// </summary>
    public static string DetectLanguage(string filePath) => System.IO.Path.GetExtension(filePath).ToLowerInvariant() switch
    {
        ".cs" => "csharp", ".js" or ".jsx" or ".mjs" => "javascript", ".ts" or ".tsx" => "typescript", ".py" => "python",
        ".java" => "java", ".rb" => "ruby", ".go" => "go", ".rs" => "rust", ".cpp" or ".cc" or ".cxx" or ".hpp" => "cpp",
        ".c" or ".h" => "c", ".html" or ".htm" => "html", ".css" or ".scss" or ".less" => "css", ".json" => "json",
        ".xml" or ".xaml" or ".csproj" or ".props" => "xml", ".md" => "markdown", ".yml" or ".yaml" => "yaml", ".sql" => "sql",
        ".sh" or ".bash" => "shell", ".ps1" => "powershell", ".php" => "php", ".swift" => "swift", ".kt" => "kotlin",
        _ => "text",
    };

    /// <summary>
    /// Shared keyword list for most C-style languages; it is split on spaces and matched
    /// case-sensitively against whole identifiers only.
    /// </summary>
    private const string CLike = "abstract as async await base bool break byte case catch char class const continue default delegate do double else enum event explicit extends extern false final finally float for foreach func function go if implements import in int interface internal is let long namespace new null nil object operator out override package private protected public readonly ref return sbyte sealed short static string struct super switch this throw throws true try typeof uint ulong unsafe using var virtual void volatile when where while with yield fn impl mut pub self match loop mod crate use trait type val fun export from";

    /// <summary>
    /// Each language pairs its keyword set with a line-comment marker; an empty marker (json,
    /// markdown) turns comment detection off, and "&lt;!--" dims everything from the opener to the
    /// end of the line, closing "--&gt;" included. The cpp, swift and php entries add words by
    /// appending them after a leading space.
    /// </summary>
    private static readonly Dictionary<string, (HashSet<string> Keywords, string Comment)> Languages = new()
    {
        ["csharp"] = (Words(CLike), "//"), ["java"] = (Words(CLike), "//"), ["javascript"] = (Words(CLike), "//"), ["typescript"] = (Words(CLike), "//"),
        ["go"] = (Words(CLike), "//"), ["rust"] = (Words(CLike), "//"), ["cpp"] = (Words(CLike + " auto template typename"), "//"), ["c"] = (Words(CLike), "//"),
        ["swift"] = (Words(CLike + " guard init"), "//"), ["kotlin"] = (Words(CLike), "//"), ["php"] = (Words(CLike + " echo"), "//"), ["css"] = (Words(""), "//"),
        ["python"] = (Words("and as assert async await break class continue def del elif else except False finally for from global if import in is lambda None nonlocal not or pass raise return self True try while with yield"), "#"),
        ["ruby"] = (Words("begin break case class def do else elsif end ensure false for if in module next nil not or puts require rescue return self super then true unless until when while yield"), "#"),
        ["shell"] = (Words("case do done echo elif else esac exit export fi for function if in local return then until while"), "#"),
        ["powershell"] = (Words("begin break catch continue do else elseif end exit filter finally for foreach function if in param process return switch throw trap try until while"), "#"),
        ["yaml"] = (Words("true false null yes no"), "#"),
        ["sql"] = (Words(StringComparer.OrdinalIgnoreCase, "select from where insert into values update set delete create table alter drop index join left right inner outer on and or not null is as group by order having limit distinct union primary key"), "--"),
        ["json"] = (Words("true false null"), ""), ["xml"] = (Words(""), "<!--"), ["html"] = (Words(""), "<!--"), ["markdown"] = (Words(""), ""),
    };

    private static HashSet<string> Words(string list) => Words(StringComparer.Ordinal, list);
    /// <summary>
    /// Splitting with RemoveEmptyEntries turns "" into an empty set and ignores the space before
    /// appended words; repeated words collapse in the HashSet.
    /// </summary>
    private static HashSet<string> Words(StringComparer comparer, string list) => new(list.Split(' ', StringSplitOptions.RemoveEmptyEntries), comparer);

    /// <summary>
    /// Three alternatives, tried left to right: a double-quoted and a single-quoted literal with
    /// backslash escapes, whose closing quote is optional so an unterminated literal runs to the
    /// end of the line, and an identifier. For example, `say "a\"b" now` yields say, "a\"b" and
    /// now, and bare numbers match nothing.
    /// </summary>
    private static readonly Regex Token = new(@"""(?:\\.|[^""\\])*""?|'(?:\\.|[^'\\])*'?|[A-Za-z_][A-Za-z0-9_]*", RegexOptions.Compiled);

    public static IEnumerable<Inline> HighlightLine(string line, string language)
    {
        // The dictionary lookup is case-sensitive, so "CSharp" is treated as unknown.
        if (!Languages.TryGetValue(language, out var lang) || line.Length == 0) { yield return new Run(line); yield break; }
        // Index of the first character not yet emitted as a Run.
        int pos = 0;
        foreach (Match m in Token.Matches(line))
        {
            // A comment marker outside a string runs to the end of the line.
            var comment = lang.Comment.Length > 0 ? line.IndexOf(lang.Comment, pos, m.Index - pos, StringComparison.Ordinal) : -1;
            // Only the untokenised gap before this match is searched, so a marker inside a string
            // literal is never seen. The break leaves pos before the gap, and the code after the
            // loop finds the same marker again in rest.
            if (comment >= 0) break;
            if (m.Index > pos) yield return new Run(line[pos..m.Index]);
            var quoted = m.Value[0] is '"' or '\'';
            // For csharp, `return "x";` gives "return" in Purple, a plain space, "x" with its
            // quotes in Green, and ";" later from rest.
            yield return quoted ? Colored(m.Value, "Green") : lang.Keywords.Contains(m.Value) ? Colored(m.Value, "Purple") : new Run(m.Value);
            pos = m.Index + m.Length;
        }
        // After a normal loop end rest holds no tokens; after a break it starts at the gap holding
        // the marker. Example: csharp `x = 1 // y` gives pos 1 and at 5, so " = 1 " is plain and
        // "// y" is TextDim.
        var rest = line[pos..];
        var at = lang.Comment.Length > 0 ? rest.IndexOf(lang.Comment, StringComparison.Ordinal) : -1;
        if (at < 0) { if (rest.Length > 0) yield return new Run(rest); yield break; }
        if (at > 0) yield return new Run(rest[..at]);
        yield return Colored(rest[at..], "TextDim");
    }

    private static Run Colored(string text, string brushKey)
    {
        var run = new Run(text);
        // The brush object is assigned rather than a resource reference, so runs keep the colours
        // of the theme active when they were built; with no application or no Brush under the key,
        // the run inherits its foreground.
        if (Application.Current?.TryFindResource(brushKey) is Brush b) run.Foreground = b;
        return run;
    }
}
