/*
 * Turns the text of one MIB module into a ParsedMib. Tokenize splits the text into words, numbers,
 * quoted texts and symbols, each with its line. Parse finds the header, skips EXPORTS and reads
 * IMPORTS. It then cuts the rest into definitions, using IsStart and NextStart to find where each
 * one begins. ParseDefinition, with TryParseOidValue for braced values, turns each definition into
 * a parent name and sub-identifiers. Resolve runs only after every definition is read, and joins
 * the parents into full OIDs, asking the external callback for names the module does not define.
 * Every step adds its problems to one shared warnings list instead of throwing.
 */
using System.Globalization;
using System.Text;
using NetMon.Core.Domain.Entities;

namespace NetMon.Infrastructure.Mib;

/// <summary>What one MIB source yields: the module's name, the modules it imports, its definitions with their OIDs, and what the parser skipped.</summary>
internal sealed record ParsedMib(string Name, IReadOnlyList<string> Imports, IReadOnlyList<MibObject> Objects, IReadOnlyList<string> Warnings);

/// <summary>
/// A tolerant parser for SMIv1 (RFC 1155/1212/1215) and SMIv2 (RFC 2578-2580) module sources. It
/// reads the module header, IMPORTS, and every value definition: OBJECT IDENTIFIER, MODULE-IDENTITY,
/// OBJECT-IDENTITY, OBJECT-TYPE, NOTIFICATION-TYPE and TRAP-TYPE become <see cref="MibObject"/>s;
/// the conformance macros (groups, compliances, capabilities) only place their names in the tree;
/// type assignments, textual conventions and MACRO definitions are skipped. Anything it cannot read
/// becomes a warning with its line number, and parsing goes on at the next definition, since a
/// real-world MIB is never perfectly clean. Only a source with no module header fails.
/// </summary>
internal static class MibParser
{
    /// <summary>Macros whose values are kept as objects.</summary>
    private static readonly HashSet<string> StoredMacros =
        ["MODULE-IDENTITY", "OBJECT-IDENTITY", "OBJECT-TYPE", "NOTIFICATION-TYPE", "TRAP-TYPE"];

    /// <summary>Macros whose values take an OID but are not objects of their own.</summary>
    private static readonly HashSet<string> ConformanceMacros =
        ["OBJECT-GROUP", "NOTIFICATION-GROUP", "MODULE-COMPLIANCE", "AGENT-CAPABILITIES"];

    /// <summary>The clauses of the stored macros; a word among them starts the next clause.</summary>
    private static readonly HashSet<string> Clauses =
    [
        "SYNTAX", "UNITS", "MAX-ACCESS", "ACCESS", "STATUS", "DESCRIPTION", "REFERENCE", "INDEX", "AUGMENTS",
        "DEFVAL", "OBJECTS", "ENTERPRISE", "VARIABLES", "LAST-UPDATED", "ORGANIZATION", "CONTACT-INFO", "REVISION",
    ];

    /// <summary>
    /// Word is a letter-led name that may hold hyphens and underscores, Number is digits with an
    /// optional leading minus, Text is a quoted body without its quotes, and Symbol is punctuation,
    /// including "::=" and "..".
    /// </summary>
    private enum Kind { Word, Number, Text, Symbol }

    private readonly record struct Token(Kind Kind, string Text, int Line)
    {
        /// <summary>
        /// Quoted Text and Number tokens never match, so a description containing "END" or "BEGIN"
        /// is not taken for a keyword.
        /// </summary>
        public bool Is(string text) => Kind is Kind.Word or Kind.Symbol && Text == text;
    }

    /// <summary>One parsed definition before its OID is known: a parent name (or none for an absolute value) and the sub-identifiers below it.</summary>
    private sealed record Definition(string Name, int Line, string? Parent, IReadOnlyList<uint> Tail, MibObject? Object);

    /// <summary>
    /// Parses <paramref name="text"/>. <paramref name="external"/> gives the OID of a name that the
    /// module does not define itself, with the module it IMPORTS the name from (null when the name
    /// is not imported), or null when it is not known.
    /// </summary>
    public static ParsedMib Parse(string text, Func<string, string?, string?> external)
    {
        var warnings = new List<string>();
        var tokens = Tokenize(text, warnings);

        // The search starts at index 1 because the module name must be the word just before
        // DEFINITIONS; for "IF-MIB DEFINITIONS ::= BEGIN" the header is 1 and the name is
        // "IF-MIB".
        var header = -1;
        for (var i = 1; i + 2 < tokens.Count; i++)
        {
            if (tokens[i].Is("DEFINITIONS") && tokens[i - 1].Kind == Kind.Word)
            {
                header = i;
                break;
            }
        }
        if (header < 0)
        {
            throw new InvalidDataException("This is not a MIB module: no \"NAME DEFINITIONS ::= BEGIN\" header was found.");
        }
        var name = tokens[header - 1].Text;
        var pos = header + 1;
        // Without a BEGIN, pos runs past the end, no definition is read and the module is reported
        // as having no END.
        while (pos < tokens.Count && !tokens[pos].Is("BEGIN"))
        {
            pos++;
        }
        pos++;

        // The EXPORTS list is not read, only skipped up to and past its ";".
        if (pos < tokens.Count && tokens[pos].Is("EXPORTS"))
        {
            while (pos < tokens.Count && !tokens[pos].Is(";")) pos++;
            pos++;
        }

        var imports = new List<string>();
        var importedFrom = new Dictionary<string, string>(StringComparer.Ordinal);
        // ParseImports returns the position just after the closing ";", or the start of the first
        // definition when the ";" is missing.
        if (pos < tokens.Count && tokens[pos].Is("IMPORTS"))
        {
            pos = ParseImports(tokens, pos + 1, imports, importedFrom, warnings);
        }

        var definitions = new List<Definition>();
        var ended = false;
        while (pos < tokens.Count)
        {
            if (tokens[pos].Is("END"))
            {
                ended = true;
                pos++;
                break;
            }
            // Text that starts no definition is skipped up to the next start or END, and the
            // warning quotes at most eight of its tokens.
            if (!IsStart(tokens, pos))
            {
                var next = NextStart(tokens, pos);
                warnings.Add($"line {tokens[pos].Line}: unexpected text \"{Excerpt(tokens, pos, next)}\" skipped");
                pos = next;
                continue;
            }
            if (tokens[pos + 1].Is("MACRO"))
            {
                // A MACRO body (in the SMI modules themselves) is its own grammar: skip to its END.
                pos += 2;
                while (pos < tokens.Count && !tokens[pos].Is("END")) pos++;
                pos++;
                continue;
            }

            // "IDENTIFIER ::=" would read as a type assignment, so the search starts past it.
            var end = NextStart(tokens, pos + (tokens[pos + 1].Is("OBJECT") ? 4 : 2));
            // A null result means a type assignment or a broken definition; either way pos moves
            // to end, so a bad definition costs only itself.
            if (ParseDefinition(tokens, pos, end, warnings) is { } definition)
            {
                definitions.Add(definition);
            }
            pos = end;
        }
        if (!ended)
        {
            warnings.Add($"line {(tokens.Count > 0 ? tokens[^1].Line : 1)}: the module has no END");
        }
        else if (pos < tokens.Count)
        {
            warnings.Add($"line {tokens[pos].Line}: text after the module's END ignored (one module per file)");
        }

        // OIDs are resolved only now because a definition may name a parent that appears later in
        // the file.
        var objects = Resolve(definitions, importedFrom, external, warnings);
        return new ParsedMib(name, imports, objects, warnings);
    }

    /// <summary>
    /// Names are collected until a FROM, and then all of them map to the module after it. For
    /// "ifIndex, ifDescr FROM IF-MIB", both names map to IF-MIB, and IF-MIB is listed once. TryAdd
    /// keeps the first module when a name is imported twice.
    /// </summary>
    private static int ParseImports(List<Token> tokens, int pos, List<string> imports,
        Dictionary<string, string> importedFrom, List<string> warnings)
    {
        var symbols = new List<string>();
        while (pos < tokens.Count && !tokens[pos].Is(";"))
        {
            var token = tokens[pos];
            if (token.Is("FROM") && pos + 1 < tokens.Count)
            {
                var module = tokens[pos + 1].Text;
                if (!imports.Contains(module)) imports.Add(module);
                foreach (var symbol in symbols) importedFrom.TryAdd(symbol, module);
                symbols.Clear();
                pos += 2;
                continue;
            }
            // A definition start with no names pending means the ";" is missing; returning here
            // lets that definition be parsed instead of being read as imported names.
            if (symbols.Count == 0 && IsStart(tokens, pos))
            {
                warnings.Add($"line {token.Line}: IMPORTS is not closed with \";\"");
                return pos;
            }
            if (token.Kind == Kind.Word)
            {
                symbols.Add(token.Text);
            }
            else if (!token.Is(","))
            {
                warnings.Add($"line {token.Line}: unexpected \"{token.Text}\" in IMPORTS skipped");
            }
            pos++;
        }
        // Names left over have no FROM clause, so they stay out of importedFrom and later resolve
        // as not imported.
        if (symbols.Count > 0)
        {
            warnings.Add($"line {tokens[Math.Min(pos, tokens.Count - 1)].Line}: IMPORTS of {string.Join(", ", symbols)} name no module (FROM)");
        }
        return pos + 1;
    }

    /// <summary>
    /// Whether a definition starts at <paramref name="i"/>: "Type ::=", "name OBJECT IDENTIFIER ::=",
    /// "name MACRO-NAME" or "NAME MACRO". None of these can occur inside a definition, so a
    /// broken definition never hides the ones after it.
    /// </summary>
    private static bool IsStart(List<Token> tokens, int i)
    {
        // Only a name starting with an upper-case letter followed by "::=" starts a type
        // assignment: "DisplayString ::=" starts one, but "foo ::=" does not.
        if (i + 1 >= tokens.Count || tokens[i].Kind != Kind.Word) return false;
        var next = tokens[i + 1];
        if (next.Is("::=")) return char.IsUpper(tokens[i].Text[0]);
        if (next.Is("MACRO")) return true;
        if (next.Kind == Kind.Word && (StoredMacros.Contains(next.Text) || ConformanceMacros.Contains(next.Text))) return true;
        // "name OBJECT IDENTIFIER ::=" needs all four tokens in place, so the words OBJECT and
        // IDENTIFIER inside a SYNTAX clause never match.
        return next.Is("OBJECT") && i + 3 < tokens.Count && tokens[i + 2].Is("IDENTIFIER") && tokens[i + 3].Is("::=");
    }

    /// <summary>
    /// This stops at END as well as at a definition start, so the main loop sees the module's END.
    /// It returns tokens.Count when neither comes.
    /// </summary>
    private static int NextStart(List<Token> tokens, int from)
    {
        for (var k = from; k < tokens.Count; k++)
        {
            if (tokens[k].Is("END") || IsStart(tokens, k)) return k;
        }
        return tokens.Count;
    }

    private static Definition? ParseDefinition(List<Token> tokens, int start, int end, List<string> warnings)
    {
        var name = tokens[start].Text;
        var line = tokens[start].Line;
        var kind = tokens[start + 1];

        // Type assignments and textual conventions define no OID.
        if (kind.Is("::=")) return null;

        int valueStart;
        var clauses = new Dictionary<string, List<Token>>(StringComparer.Ordinal);
        // The value of "name OBJECT IDENTIFIER ::= { ... }" begins right after the "::=", which is
        // the fourth token.
        if (kind.Is("OBJECT"))
        {
            valueStart = start + 4;
        }
        else
        {
            // This scans from after the macro name to the first "::=" outside brackets, sorting
            // tokens into clauses. Tokens before the first clause word belong to no clause.
            var assign = -1;
            List<Token>? current = null;
            var depth = 0;
            for (var k = start + 2; k < end; k++)
            {
                var token = tokens[k];
                if (depth == 0 && token.Is("::="))
                {
                    assign = k;
                    break;
                }
                if (token.Kind == Kind.Symbol)
                {
                    // Depth counts brackets, so words such as those in "INTEGER { up(1) }" or an
                    // INDEX list are never read as clause names or "::=".
                    depth += token.Text is "{" or "(" or "[" ? 1 : token.Text is "}" or ")" or "]" ? -1 : 0;
                }
                // Only the first use of a clause word opens a clause. A repeated word, such as a
                // second REVISION, goes into whatever clause is open at that point.
                if (depth == 0 && token.Kind == Kind.Word && Clauses.Contains(token.Text) && !clauses.ContainsKey(token.Text))
                {
                    current = clauses[token.Text] = [];
                    continue;
                }
                current?.Add(token);
            }
            // A missing "::=" before the next definition means the definition has no value.
            if (assign < 0)
            {
                warnings.Add($"line {line}: {name} {kind.Text} has no \"::=\" value; skipped");
                return null;
            }
            valueStart = assign + 1;
        }

        string? parent;
        List<uint> tail;
        int valueEnd;
        // ENTERPRISE must be exactly one name and the value a bare number. "ENTERPRISE foo ... ::=
        // 3" gives parent foo and tail [0, 3], so the trap resolves to foo's OID followed by
        // ".0.3".
        if (kind.Is("TRAP-TYPE"))
        {
            // RFC 3584: an SMIv1 trap is enterprise.0.specific-trap.
            var enterprise = clauses.GetValueOrDefault("ENTERPRISE");
            if (enterprise is not [{ Kind: Kind.Word } enterpriseName] || valueStart >= end
                || !uint.TryParse(tokens[valueStart].Text, NumberStyles.None, CultureInfo.InvariantCulture, out var specific))
            {
                warnings.Add($"line {line}: {name} TRAP-TYPE needs an ENTERPRISE name and a trap number; skipped");
                return null;
            }
            parent = enterpriseName.Text;
            tail = [0, specific];
            valueEnd = valueStart + 1;
        }
        else if (!TryParseOidValue(tokens, valueStart, end, name, line, warnings, out parent, out tail, out valueEnd))
        {
            return null;
        }

        // Extra tokens after the value are warned about, but the definition is still kept.
        if (valueEnd < end)
        {
            warnings.Add($"line {tokens[valueEnd].Line}: unexpected text \"{Excerpt(tokens, valueEnd, end)}\" after {name} skipped");
        }

        // Conformance macros return a Definition with no object, so their names can still serve as
        // parents in the tree but are never stored.
        MibObject? mibObject = null;
        if (kind.Is("OBJECT") || StoredMacros.Contains(kind.Text))
        {
            mibObject = new MibObject
            {
                Name = name,
                IsNotification = kind.Text is "NOTIFICATION-TYPE" or "TRAP-TYPE",
                Syntax = clauses.TryGetValue("SYNTAX", out var syntax) ? Source(syntax) : null,
                EnumValues = clauses.TryGetValue("SYNTAX", out syntax) ? EnumValues(syntax) : null,
                Units = clauses.TryGetValue("UNITS", out var units) ? First(units, Kind.Text) : null,
                Access = clauses.TryGetValue("MAX-ACCESS", out var access) || clauses.TryGetValue("ACCESS", out access)
                    ? First(access, Kind.Word) : null,
                Status = clauses.TryGetValue("STATUS", out var status) ? First(status, Kind.Word) : null,
                Description = clauses.TryGetValue("DESCRIPTION", out var description) && First(description, Kind.Text) is { } d
                    ? Describe(d) : null,
            };
            // An INDEX or AUGMENTS clause sets IsTable and lists the clause's words; "INDEX {
            // ifIndex }" gives "ifIndex".
            if (clauses.TryGetValue("INDEX", out var index))
            {
                mibObject.IsTable = true;
                mibObject.IndexColumns = string.Join(", ", Words(index));
            }
            else if (clauses.TryGetValue("AUGMENTS", out var augments))
            {
                mibObject.IsTable = true;
                mibObject.IndexColumns = "AUGMENTS " + string.Join(", ", Words(augments));
            }
        }
        return new Definition(name, line, parent, tail, mibObject);
    }

    /// <summary>
    /// An OID value "{ parent 4 }", "{ iso org(3) dod(6) 1 }" or "{ 1 3 6 }": the first element is a
    /// name or a number, each further one a number or a name with its number.
    /// </summary>
    private static bool TryParseOidValue(List<Token> tokens, int pos, int end, string name, int line, List<string> warnings,
        out string? parent, out List<uint> tail, out int valueEnd)
    {
        parent = null;
        tail = [];
        valueEnd = pos;
        if (pos >= end || !tokens[pos].Is("{"))
        {
            warnings.Add($"line {line}: {name} has no OID value in braces; skipped");
            return false;
        }
        // "{ iso org(3) dod(6) 1 }" gives parent iso and tail [3, 6, 1]. "{ 1 3 6 }" gives no
        // parent and tail [1, 3, 6].
        var k = pos + 1;
        var first = true;
        while (k < end && !tokens[k].Is("}"))
        {
            var token = tokens[k];
            uint? number = null;
            if (token.Kind == Kind.Number)
            {
                number = ParseSubId(token.Text);
                k++;
            }
            else if (token.Kind == Kind.Word && k + 3 < end && tokens[k + 1].Is("(") && tokens[k + 3].Is(")"))
            {
                number = ParseSubId(tokens[k + 2].Text);
                k += 4;
            }
            else if (token.Kind == Kind.Word && first)
            {
                parent = token.Text;
                k++;
            }
            else
            {
                warnings.Add($"line {token.Line}: {name} has \"{token.Text}\" in its OID value where a number belongs; skipped");
                return false;
            }

            // A null number here means ParseSubId rejected the text, for example "-1" or a value
            // above 4294967295. This is an error unless the first element was the parent name.
            if (number is null && parent is null || number is null && !first)
            {
                warnings.Add($"line {token.Line}: {name} has a sub-identifier that is not a 32-bit number; skipped");
                return false;
            }
            if (number is { } n) tail.Add(n);
            first = false;
        }
        // Running out of tokens before a "}" means the closing brace is missing.
        if (k >= end)
        {
            warnings.Add($"line {line}: {name} has an OID value without its closing brace; skipped");
            return false;
        }
        valueEnd = k + 1;
        // "{ parent }" alone would give the parent's own OID, so at least one sub-identifier is
        // required.
        if (tail.Count == 0)
        {
            warnings.Add($"line {line}: {name} has no sub-identifier in its OID value; skipped");
            return false;
        }
        return true;
    }

    /// <summary>
    /// NumberStyles.None rejects signs and whitespace, and TryParse fails above uint.MaxValue, so
    /// both give null.
    /// </summary>
    private static uint? ParseSubId(string text) =>
        uint.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : null;

    /// <summary>Gives every definition its OID: parents are looked up in this module first, then outside it.</summary>
    private static List<MibObject> Resolve(List<Definition> definitions, Dictionary<string, string> importedFrom,
        Func<string, string?, string?> external, List<string> warnings)
    {
        // When a name is defined twice, only its first definition is resolved; the filter at the
        // object loop skips the later ones.
        var local = new Dictionary<string, Definition>(StringComparer.Ordinal);
        foreach (var definition in definitions)
        {
            if (!local.TryAdd(definition.Name, definition))
            {
                warnings.Add($"line {definition.Line}: {definition.Name} is defined twice; the first definition is kept");
            }
        }

        var oids = new Dictionary<string, string?>(StringComparer.Ordinal);
        var unknown = new Dictionary<string, int>(StringComparer.Ordinal);

        // This recurses up the parent chain and stores each local result in oids, so every name is
        // worked out once. If ifEntry resolves to "1.3.6.1.2.1.2.2.1", then a definition with
        // parent ifEntry and tail [2] becomes "1.3.6.1.2.1.2.2.1.2".
        string? OidOf(string name, int line, HashSet<string> visiting)
        {
            if (oids.TryGetValue(name, out var known)) return known;
            if (!local.TryGetValue(name, out var definition))
            {
                var oid = external(name, importedFrom.GetValueOrDefault(name));
                if (oid is null)
                {
                    // Only the first line that names an unknown parent is recorded, so there is
                    // one warning per missing name.
                    unknown.TryAdd(name, line);
                }
                return oid;
            }
            // The visiting set is new for each top-level call, so reaching a name already on the
            // current chain means a cycle; storing null makes every definition below it fail as
            // well.
            if (!visiting.Add(name))
            {
                warnings.Add($"line {definition.Line}: {name} is its own ancestor; skipped");
                return oids[name] = null;
            }
            var prefix = definition.Parent is null ? null : OidOf(definition.Parent, definition.Line, visiting);
            // A parent that cannot be resolved leaves the child without an OID, and that failure
            // passes down to the child's own children.
            if (definition.Parent is not null && prefix is null)
            {
                return oids[name] = null;
            }
            var tail = string.Join('.', definition.Tail.Select(t => t.ToString(CultureInfo.InvariantCulture)));
            return oids[name] = prefix is null ? tail : prefix + "." + tail;
        }

        var objects = new List<MibObject>();
        foreach (var definition in definitions.Where(d => local[d.Name] == d))
        {
            var oid = OidOf(definition.Name, definition.Line, []);
            // Only definitions that carry an object are returned; conformance names only supply
            // OIDs to others.
            if (oid is not null && definition.Object is { } mibObject)
            {
                mibObject.Oid = oid;
                objects.Add(mibObject);
            }
        }
        foreach (var (name, line) in unknown)
        {
            var source = importedFrom.TryGetValue(name, out var module) ? $"imported from {module}, which is not loaded or does not define it" : "neither defined here nor imported";
            warnings.Add($"line {line}: {name} is {source}; the definitions under it have no OID and were skipped");
        }
        return objects;
    }

    private static List<Token> Tokenize(string text, List<string> warnings)
    {
        var tokens = new List<Token>();
        var line = 1;
        var i = 0;
        var badLines = new HashSet<int>();
        while (i < text.Length)
        {
            var c = text[i];
            var next = i + 1 < text.Length ? text[i + 1] : '\0';
            // Lines are counted only at "\n"; a "\r" is skipped as whitespace, so CRLF text counts
            // each line once.
            if (c == '\n')
            {
                line++;
                i++;
            }
            else if (char.IsWhiteSpace(c))
            {
                i++;
            }
            else if (c == '-' && next == '-')
            {
                // A comment runs to the end of the line or to the next "--".
                i += 2;
                while (i < text.Length && text[i] is not '\n' and not '\r')
                {
                    if (text[i] == '-' && i + 1 < text.Length && text[i + 1] == '-')
                    {
                        i += 2;
                        break;
                    }
                    i++;
                }
            }
            else if (c is '"' or '\'')
            {
                // Both quote kinds make Text tokens. The body may span lines and keeps the line it
                // started on. An unclosed quote runs to the end of the text.
                var start = i;
                var startLine = line;
                i++;
                while (i < text.Length && text[i] != c)
                {
                    if (text[i] == '\n') line++;
                    i++;
                }
                if (i >= text.Length)
                {
                    warnings.Add($"line {startLine}: a quoted string is never closed");
                }
                var body = text[(start + 1)..Math.Min(i, text.Length)];
                i++;
                // A single-quoted string may end with an H, h, B or b suffix (a hex or binary
                // string), which is consumed here so that it does not become a word.
                if (c == '\'' && i < text.Length && text[i] is 'H' or 'h' or 'B' or 'b') i++;
                tokens.Add(new Token(Kind.Text, body, startLine));
            }
            else if (c == ':' && string.CompareOrdinal(text, i, "::=", 0, 3) == 0)
            {
                tokens.Add(new Token(Kind.Symbol, "::=", line));
                i += 3;
            }
            else if (c == '.' && next == '.')
            {
                tokens.Add(new Token(Kind.Symbol, "..", line));
                i += 2;
            }
            else if ("{}()[],;|.".Contains(c))
            {
                tokens.Add(new Token(Kind.Symbol, c.ToString(), line));
                i++;
            }
            else if (char.IsAsciiDigit(c) || c == '-' && char.IsAsciiDigit(next))
            {
                var start = i++;
                while (i < text.Length && char.IsAsciiDigit(text[i])) i++;
                tokens.Add(new Token(Kind.Number, text[start..i], line));
            }
            else if (char.IsAsciiLetter(c))
            {
                var start = i++;
                // Names keep single hyphens but stop before "--", so "ifIndex--note" gives the
                // word "ifIndex" followed by a comment.
                while (i < text.Length && (char.IsAsciiLetterOrDigit(text[i]) || text[i] == '_'
                    || text[i] == '-' && !(i + 1 < text.Length && text[i + 1] == '-')))
                {
                    i++;
                }
                tokens.Add(new Token(Kind.Word, text[start..i], line));
            }
            else
            {
                // Only one warning is given per line, however many bad characters that line holds.
                if (badLines.Add(line))
                {
                    warnings.Add($"line {line}: unexpected character '{c}' skipped");
                }
                i++;
            }
        }
        return tokens;
    }

    /// <summary>
    /// The clause as written, rebuilt from its tokens so that comments and line breaks drop out:
    /// "OCTET STRING (SIZE (0..255))", "INTEGER { up(1), down(2) }".
    /// </summary>
    private static string? Source(List<Token> clause)
    {
        if (clause.Count == 0) return null;
        var text = new StringBuilder();
        for (var k = 0; k < clause.Count; k++)
        {
            var token = clause[k];
            var previous = k > 0 ? clause[k - 1] : default;
            // A space goes between tokens except inside brackets, before ")", "," or "..", and
            // after "..". "(" is joined to a word only in a named number. For "OCTET STRING (SIZE
            // (0..255))", the first "(" gets a space because SIZE is not a number.
            var tight = k == 0
                || previous.Is("(") || previous.Is("..")
                || token.Is(")") || token.Is("..") || token.Is(",")
                // A named number: up(1).
                || token.Is("(") && previous.Kind == Kind.Word && k + 2 < clause.Count
                    && clause[k + 1].Kind == Kind.Number && clause[k + 2].Is(")");
            if (!tight) text.Append(' ');
            // Text tokens are written in double quotes, whatever quote they had in the source.
            text.Append(token.Kind == Kind.Text ? $"\"{token.Text}\"" : token.Text);
        }
        return text.ToString();
    }

    /// <summary>The named values of an enumerated INTEGER or BITS syntax, as "up(1), down(2)".</summary>
    private static string? EnumValues(List<Token> syntax)
    {
        // Only name(number) groups after the first "{" are taken, and other tokens are passed
        // over; a syntax with no such group gives null.
        var open = syntax.FindIndex(t => t.Is("{"));
        if (open < 0) return null;
        var values = new List<string>();
        for (var k = open + 1; k + 3 < syntax.Count && !syntax[k].Is("}"); k++)
        {
            if (syntax[k].Kind == Kind.Word && syntax[k + 1].Is("(") && syntax[k + 2].Kind == Kind.Number && syntax[k + 3].Is(")"))
            {
                values.Add($"{syntax[k].Text}({syntax[k + 2].Text})");
                k += 3;
            }
        }
        return values.Count == 0 ? null : string.Join(", ", values);
    }

    /// <summary>
    /// A missing token gives the default Token, whose Text is null, so an empty clause yields null.
    /// </summary>
    private static string? First(List<Token> clause, Kind kind) => clause.FirstOrDefault(t => t.Kind == kind).Text;

    private static IEnumerable<string> Words(List<Token> clause) => clause.Where(t => t.Kind == Kind.Word).Select(t => t.Text);

    /// <summary>A DESCRIPTION with each line's indentation dropped.</summary>
    private static string Describe(string text) =>
        string.Join('\n', text.Replace("\r", "").Split('\n').Select(l => l.Trim())).Trim();

    private static string Excerpt(List<Token> tokens, int from, int to)
    {
        // At most eight tokens are shown, and " ..." marks that more were skipped.
        var text = string.Join(' ', tokens.Skip(from).Take(Math.Min(to - from, 8)).Select(t => t.Text));
        return to - from > 8 ? text + " ..." : text;
    }
}
