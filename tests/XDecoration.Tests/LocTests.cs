using XDecoration.Core;
using Xunit;

namespace XDecoration.Tests;

public class LocTests
{
    [Fact]
    public void SetChoice_RaisesChanged_AndTextsFollowTheLanguage()
    {
        int changes = 0;
        Action count = () => changes++;
        Loc.Changed += count;
        try
        {
            Loc.SetChoice(LanguageChoice.English);
            Assert.Equal("Cancel", Loc.T("Annuleren", "Cancel"));
            Assert.Equal("Colour order", Loc.Lookup("Kleurvolgorde"));
            Assert.Equal("niet vertaald", Loc.Lookup("niet vertaald"));
            Assert.Null(Loc.Lookup(null));

            Loc.SetChoice(LanguageChoice.Dutch);
            Assert.Equal("Annuleren", Loc.T("Annuleren", "Cancel"));
            Assert.Equal("Kleurvolgorde", Loc.Lookup("Kleurvolgorde"));
            Assert.Equal("Over X, 1,5", Loc.F("Over {0}, {1}", "About {0}, {1}", "X", 1.5));
            Assert.Equal(2, changes);
        }
        finally { Loc.Changed -= count; }
    }
}
