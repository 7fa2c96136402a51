/*
 * Tests for the channel that drive a flight through the `Play` helpers and press Alt+N. They then
 * read what `GUI` drew as simulated time passes. The first test follows the whole show: static on
 * screen, no caption, the welcome line, the newsroom box with the name tag below it, the pad line,
 * then the signoff and the moment it is taken down. The other tests cover a second Alt+N cutting
 * the signoff short, the on and captions toggles, and the page rows surviving a second flight.
 */
using System.Linq;
using Keystone;
using UnityEngine;
using Xunit;

public class ChannelTests
{
    [Fact]
    public void AltNBringsHimUpTalkingAndSignsHimOff()
    {
        Play.Flight();
        Play.AltN();
        Assert.Contains(GUI.Drawn, d => d.Texture == "portraitStatic" || d.Texture == "Kerbal News: static");
        Assert.Null(Play.Caption);
        Assert.Equal(Play.Of("welcome"), Play.Until(Play.Of("welcome")));
        var box = Play.Drawn("Kerbal News: the newsroom").Rect;
        // The box corner is compared within half a unit through Tolerance, since it comes from
        // float layout arithmetic.
        Assert.Equal(new[] { 1296f, 518.4f }, new[] { box.x, box.y }, new Tolerance());
        var name = Play.Drawn("KNN · Tester").Rect;
        Assert.True(name.y >= box.yMax && name.x < box.center.x);
        Assert.True(Play.Drawn(Play.Of("welcome")).Rect.y > Screen.height / 2);
        Assert.Equal(Play.Of("pad"), Play.Until(Play.Of("pad")));

        Play.Run(8f);
        Play.AltN();
        Assert.Equal(Play.Of("signoff"), Play.Until(Play.Of("signoff"), 1f));
        // Something is still drawn 3.6 seconds into the signoff and nothing a second later, so the
        // take-down falls between those times.
        Play.Run(3.6f);
        Assert.NotEmpty(GUI.Drawn);
        Play.Run(1f);
        Assert.Empty(GUI.Drawn);
    }

    [Fact]
    public void ASecondAltNDuringTheSignoffTakesHimDownAtOnce()
    {
        Play.Flight();
        Play.AltN();
        Play.Until(Play.Of("welcome"));
        Play.Run(0.5f);
        Play.AltN();
        Assert.Equal(Play.Of("signoff"), Play.Until(Play.Of("signoff"), 1f));
        Play.AltN();
        // A third press while the signoff plays leaves nothing drawn 0.4 seconds later, well
        // before the usual take-down.
        Play.Run(0.4f);
        Assert.Empty(GUI.Drawn);
    }

    [Fact]
    public void TheChannelOffOrCaptionsOffKeepThemFromShowing()
    {
        Play.Flight();
        Play.Row<Toggle>("on").Value = false;
        Play.AltN();
        Play.Run(2f);
        Assert.Empty(GUI.Drawn);

        Play.Row<Toggle>("on").Value = true;
        Play.Row<Toggle>("captions").Value = false;
        Play.AltN();
        Play.Run(2f);
        Assert.Contains("KNN · Tester", Play.Labels);
        Assert.Null(Play.Caption);
    }

    [Fact]
    public void ASecondFlightDoesNotAddThePageRowsAgain()
    {
        Play.Flight();
        var rows = Play.Page.Rows.Count;
        Play.Flight();
        Assert.Same(Play.Page, Kit.Find("Kerbal News"));
        Assert.Equal(rows, Play.Page.Rows.Count);
        // The page has exactly ten rows, and a second flight must keep both the same page object
        // and that count.
        Assert.Equal(10, rows);
    }

    class Tolerance : System.Collections.Generic.IEqualityComparer<float>
    {
        public bool Equals(float a, float b) { return Mathf.Abs(a - b) < 0.5f; }
        /// <summary>
        /// Every value hashes alike, so Equals alone decides a match; two floats within 0.5 of each
        /// other must not fall into different hash buckets.
        /// </summary>
        public int GetHashCode(float f) { return 0; }
    }
}
