using Avalonia.Headless.XUnit;
using System.Collections.Generic;
using WowLauncher.Localization;
using WowLauncher.ViewModels;
using Xunit;

namespace WowLauncher.Tests
{
    // Loc is static: tests that read or switch the language share this collection and leave
    // English on.
    [Collection("Loc")]
    public class LocTests
    {
        private sealed class PageViewModel : ViewModelBase
        {
        }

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

        [Fact]
        public void F_FillsThePlaceholdersInOrder()
        {
            Assert.Equal("Macros of Ann on Elwynn", Loc.F("Sync_Subject_Character", "Macros", "Ann", "Elwynn"));
        }

        [AvaloniaFact]
        public void Switch_TellsFollowersAndChanged_AndTextsFollow()
        {
            using var page = new PageViewModel();
            var told = new List<string?>();
            page.PropertyChanged += (_, e) => told.Add(e.PropertyName);
            var changed = 0;
            void OnChanged() => changed++;
            Loc.Changed += OnChanged;
            try
            {
                Loc.Current = "de";

                Assert.Equal(1, changed);
                Assert.Contains(string.Empty, told);
                Assert.Equal("Spielen", Loc.T("Nav_Play"));
            }
            finally
            {
                Loc.Changed -= OnChanged;
                Loc.Current = "en";
            }
        }
    }
}
