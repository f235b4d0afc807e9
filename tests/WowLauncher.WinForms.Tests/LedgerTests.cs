namespace WowLauncher.Tests;

public class LedgerTests
{
    [Fact]
    public void A_button_wins_over_its_row_and_section_titles_take_no_clicks()
    {
        using var ledger = new Ledger { Size = new Size(600, 300) };
        ledger.Add(new Ledger.Row { Label = "Setup", Header = true });
        var row = ledger.Add(new Ledger.Row { Label = "HD", Buttons = { new Ledger.RowButton { Label = "Enable" } } });
        ledger.Done();
        Assert.Null(ledger.HitAt(new Point(100, 20)));
        Assert.Same(row, ledger.HitAt(new Point(100, 60)));
        Assert.Same(row.Buttons[0], ledger.HitAt(new Point(540, 60)));
        Assert.Null(ledger.HitAt(new Point(100, 250)));
    }
}
