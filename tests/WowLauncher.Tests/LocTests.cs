using Avalonia.Headless.XUnit;
using WowLauncher.Localization;
using Xunit;

namespace WowLauncher.Tests
{
    // Loc is static: tests that read or switch the language share this collection and leave
    // English on.
    [Collection("Loc")]
    public class LocTests
    {
        [AvaloniaFact]
        public void MissingKey_ShowsTheKey_AndAKeyTheLanguageLacks_ShowsEnglish()
        {
            Assert.Equal("No_Such_Key", Loc.T("No_Such_Key"));
            Loc.Current = "xx";
            try
            {
                Assert.Equal("Sync is paused.", Loc.T("Sync_Global_Paused"));
            }
            finally
            {
                Loc.Current = "en";
            }
        }
    }
}
