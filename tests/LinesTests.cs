using KerbalNews;
using Xunit;

public class LinesTests
{
    [Fact]
    public void ReadsTheLinesWithTheirCaptionsTidied()
    {
        Play.Flight();
        var line = Lines.Named("welcome");
        Assert.Equal("welcome", line.Event);
        Assert.Equal("The welcome [pause]  line.", line.Text);
        Assert.Equal("The welcome line.", line.Caption);
        // The comment, the blank row and the row of two fields are not lines.
        Assert.Equal(36, Lines.Count);
        Assert.Null(Lines.Named("only two fields"));
    }
}
