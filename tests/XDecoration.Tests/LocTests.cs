using System.ComponentModel;
using XDecoration.Core;
using XDecoration.Core.Package;
using Xunit;

namespace XDecoration.Tests;

public class LocTests
{
    [Fact]
    public void SetChoice_RaisesChanged_AndTextsFollowTheLanguage()
    {
        int changes = 0;
        Action count = () => changes++;
        // Loc is static. The handler is removed in finally so later tests do not count into this
        // closure.
        Loc.Changed += count;
        try
        {
            Loc.SetChoice(LanguageChoice.English);
            Assert.Equal("Cancel", Loc.T("Annuleren", "Cancel"));
            Assert.Equal("Colour order", Loc.Lookup("Kleurvolgorde"));
            // A key without a translation comes back unchanged, and null gives null.
            Assert.Equal("niet vertaald", Loc.Lookup("niet vertaald"));
            Assert.Null(Loc.Lookup(null));

            Loc.SetChoice(LanguageChoice.Dutch);
            Assert.Equal("Annuleren", Loc.T("Annuleren", "Cancel"));
            Assert.Equal("Kleurvolgorde", Loc.Lookup("Kleurvolgorde"));
            // Under Dutch, 1.5 is formatted with a decimal comma.
            Assert.Equal("Over X, 1,5", Loc.F("Over {0}, {1}", "About {0}, {1}", "X", 1.5));
            // One Changed per SetChoice call: English, then Dutch.
            Assert.Equal(2, changes);
        }
        finally { Loc.Changed -= count; }
    }

    [Fact]
    public void GridRows_NoLayerRowBearsItsCategorysName_AndExpandedRowsFollowTheLanguage()
    {
        foreach (var choice in new[] { LanguageChoice.Dutch, LanguageChoice.English })
        {
            Loc.SetChoice(choice);
            // Mono's PropertyGrid hides a whole category when a row bears the category's name.
            foreach (var (_, create) in Layer.Types)
            {
                var rows = TypeDescriptor.GetProperties(create()).Cast<PropertyDescriptor>().ToList();
                // Category and row names are compared after lookup, since the grid shows the
                // translated texts.
                Assert.Empty(rows.Select(p => Loc.Lookup(p.Category)).Intersect(rows.Select(p => Loc.Lookup(p.DisplayName))));
            }
        }
        var sag = TypeDescriptor.GetConverter(typeof(PathSpec)).GetProperties(new PathSpec())!["Sag"]!;
        Assert.Equal(("Sag", "How deep each swag sags (px)."), (sag.DisplayName, sag.Description));
        Assert.Equal("English", TypeDescriptor.GetConverter(typeof(LocalizedText)).GetProperties(new LocalizedText())!["En"]!.DisplayName);
        // The loop ended on English. This checks that the same row's name switches back.
        Loc.SetChoice(LanguageChoice.Dutch);
        Assert.Equal("Doorhangen", TypeDescriptor.GetConverter(typeof(PathSpec)).GetProperties(new PathSpec())!["Sag"]!.DisplayName);
    }
}
