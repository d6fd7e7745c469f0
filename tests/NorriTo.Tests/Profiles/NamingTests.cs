using System.Text.Json;
using NorriTo.Profiles;

namespace NorriTo.Tests.Profiles;

public class NamingTests
{
    [Fact]
    public void ThePageNamesItsServiceAndConsulate()
    {
        using var doc = JsonDocument.Parse("""
            {"serviceDescHidden":"  Passaporto \n adulti ","headerCandidates":[
              {"text":"Menu"},{"text":"Home - CONSOLATO GENERALE D'ITALIA A SAN PAOLO","tag":"h1"},
              {"text":"   "},7,{"text":"Prenotazioni del Consolato Generale d'Italia a San Paolo"}]}
            """);

        var context = PageContext.FromSnapshot(doc.RootElement, "Passaporti");

        // The hidden description wins over the list name, with its whitespace collapsed.
        Assert.Equal(new ServiceNameChoice("Passaporto adulti", "hidden"), context.Service);
        // Of the headers naming a consulate, the shortest match is taken.
        Assert.Equal(new ConsulateChoice("Consolato Generale d'Italia a San Paolo", ConsulateHeader.RuleShortestMatch), context.Consulate);
        // Blank texts and non-object entries are dropped, leaving three candidates.
        Assert.Equal(3, context.HeaderCandidates.Count);
        // Trailing asterisks and spaces are removed from a label.
        Assert.Equal("Nome", FieldLabels.Readable(" Nome ** "));
    }

    [Fact]
    public void ConsulateHeaderRules()
    {
        static HeaderCandidate H(string text, string? cls = null) => new(text, Class: cls!);
        static ConsulateChoice Pick(params HeaderCandidate[] candidates) => ConsulateHeader.Pick(candidates);

        // A candidate with the exact class is taken under its own rule.
        Assert.Equal(new ConsulateChoice("Madrid", ConsulateHeader.RuleExactFigcaption), Pick(H("Consolato di Roma"), H("Madrid", "exact")));
        Assert.Equal("Consolato di Roma", Pick(H("Roma", "exact"), H("Consolato di Roma")).Name);
        // From breadcrumb-like text the shorter candidate naming the office is taken.
        Assert.Equal("Consulado de Italia", Pick(H("Inicio | Menu | Consulado de Italia en Madrid España"), H("Consulado de Italia")).Name);
        // Text after the » separator is used.
        Assert.Equal("Embajada de Italia", Pick(H("Menu » Embajada de Italia")).Name);
        // A bare word, a visa office and a candidate over 100 characters all give no name.
        Assert.Equal(new ConsulateChoice(null!, ConsulateHeader.RuleNone), Pick(H("Consolato"), H("Ufficio visti di Roma"), H(new string('x', 101) + " consolato")));
        Assert.Equal(new ConsulateChoice(null!, ConsulateHeader.RuleNone), ConsulateHeader.Pick(null!));
    }

    [Fact]
    public void DisplayCaseTitlesOnlyAllCapsText()
    {
        // Only all-caps text is recased; "de" stays lowercase and the bracketed word is recased
        // too.
        Assert.Equal("Consulado General de Italia en (Brasil)", ConsulateHeader.DisplayCase("CONSULADO GENERAL DE ITALIA EN (BRASIL)"));
        // A leading elided article stays lowercase, and the part after a hyphen is lowercase.
        Assert.Equal("dell'Ambasciata de Bio-fin", ConsulateHeader.DisplayCase("DELL'AMBASCIATA DE BIO-FIN"));
        // Mixed-case text is left as it is, and text with no letters is unchanged.
        Assert.Equal("Consolato di ROMA", ConsulateHeader.DisplayCase("Consolato di ROMA"));
        Assert.Equal("123", ConsulateHeader.DisplayCase("123"));
    }

    [Fact]
    public void NamesAndLabels()
    {
        Assert.Equal(new ServiceNameChoice("Visti", "list"), ServiceNameChoice.Pick(" ", " Visti "));
        Assert.Equal(new ServiceNameChoice(null!, "code"), ServiceNameChoice.Pick(null!, null!));
        // Only the 119 letters survive; the text after the line break is dropped.
        Assert.Equal(new string('a', 119), NameText.Clean(new string('a', 119) + "\n bcd"));
        Assert.Null(FieldLabels.Readable(" * "));
        // An asterisk inside a label is kept; only trailing ones go.
        Assert.Equal("Data * di nascita", FieldLabels.Readable("Data * di nascita"));
        Assert.Empty(FieldLabels.ParseSnapshot("{broken"));
        Assert.Empty(FieldLabels.ParseSnapshot("[1]"));
        // Non-objects, null, empty keys and entries without a label are skipped; the later
        // duplicate key wins and its label is trimmed.
        Assert.Equal(new Dictionary<string, string> { ["a"] = "B" },
            FieldLabels.ParseSnapshot("""{"fields":[{"key":"a","label":"A"},7,null,{"key":"a","label":" B "},{"key":"","label":"C"},{"key":"d"}]}"""));
    }
}
