/*
 * Pins the small pure helpers: version comparison, the date and step texts shown on screen, and
 * the easing curves and progress ratio.
 */
using BipFlowSetup;
using Xunit;

public class RulesTests
{
    [Fact]
    public void Versions_compare_numerically_part_by_part()
    {
        // Parts compare as numbers, so 10 beats 9, and missing parts count as zero. A leading v
        // and a -beta suffix are ignored, and null or non-numeric parts read as 0.
        Assert.Equal(-1, Versions.Compare("0.4.0", "0.4.1"));
        Assert.Equal(1, Versions.Compare("0.10.0", "0.9.9"));
        Assert.Equal(0, Versions.Compare("0.5", "0.5.0"));
        Assert.Equal(0, Versions.Compare("v0.4.1-beta", "0.4.1"));
        Assert.Equal(0, Versions.Compare(null, "0"));
        Assert.Equal(0, Versions.Compare("x.1", "0.1"));
    }

    [Fact]
    public void Texts_date_and_step()
    {
        Assert.Equal("30/11/2026", Texts.Date("20261130"));
        Assert.Null(Texts.Date("2026113"));
        Assert.Null(Texts.Date(null));
        // With the update flag the text changes between 11 and 12. Without it, 7 is still
        // preparing and 94 is already finishing.
        Assert.Equal("Fechando a versão antiga", Texts.Step(true, 11));
        Assert.Equal("Copiando a versão nova", Texts.Step(true, 12));
        Assert.Equal("Criando os atalhos", Texts.Step(true, 86));
        Assert.Equal("Preparando", Texts.Step(false, 7));
        Assert.Equal("Criando os atalhos", Texts.Step(false, 90));
        Assert.Equal("Terminando", Texts.Step(false, 94));
    }

    [Fact]
    public void Ease_curves_and_progress()
    {
        Assert.Equal(0, Ease.Css(0));
        Assert.Equal(1, Ease.Css(1.5));
        Assert.Equal(0.5, Ease.InOut(0.5), 4);
        Assert.Equal(0.8024, Ease.Css(0.5), 3);
        Assert.True(Ease.Pop(0.5) > 1);
        // 0.25 matches (1.5 - 1) / 2. A zero last argument, or Enabled set to false, gives 1 at
        // once.
        Assert.Equal(0.25, Ease.Progress(1.5, 1, 2));
        Assert.Equal(1, Ease.Progress(5, 1, 0));
        Ease.Enabled = false;
        try { Assert.Equal(1, Ease.Progress(1, 1, 2)); }
        finally { Ease.Enabled = true; }
    }
}
