/*
 * Tests the anchor's box on screen: growing it to the whole screen and shrinking it back with the
 * button over it, hiding and showing the game's interface, showing the flight beside him, going
 * behind the game's own screens, corner placement and his static. They find his box by the label
 * it is drawn under, and they move and click the mouse through Engine before stepping frames. Up
 * must run first in each test, because it sets the chatter before AltN brings him on. The grow
 * time is read from its slider, so the waits in Grow and Shrink follow that setting.
 */
using System;
using Keystone;
using KerbalNews;
using KSP.UI;
using KSP.UI.Dialogs;
using KSP.UI.Screens.Flight;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

public class ScreenTests
{
    /// <summary>
    /// The rect of the newsroom as drawn on the last frame.
    /// </summary>
    static Rect Box { get { return Play.Drawn("Kerbal News: the newsroom").Rect; } }
    static Rect Whole { get { return new Rect(0, 0, Screen.width, Screen.height); } }
    /// <summary>
    /// Two rects count as the same if their edges differ by under a pixel in all.
    /// </summary>
    static bool Near(Rect a, Rect b) { return Math.Abs(a.x - b.x) + Math.Abs(a.y - b.y) + Math.Abs(a.width - b.width) + Math.Abs(a.height - b.height) < 1f; }
    /// <summary>
    /// A camera counts as copying while it has command buffers after its image effects.
    /// </summary>
    static bool Copying(Camera camera) { return camera.GetCommandBuffers(CameraEvent.AfterImageEffects).Length > 0; }
    static bool Beside { get { return Play.Drawn("Kerbal News: the flight") != null; } }
    /// <summary>
    /// A mouse position off the screen, so no hover is seen.
    /// </summary>
    static readonly Vector2 Away = new Vector2(-1, -1);

    // He comes up over a landed vessel (no pad line) and is live.
    static void Up(int chatter = 1)
    {
        // The vessel is set landed before he comes up, so no pad line is queued.
        FlightGlobals.ActiveVessel.situation = Vessel.Situations.LANDED;
        Play.Row<Choice>("chatter").Index = chatter;
        Play.AltN();
        // Waits 1.2 s, which the tests treat as long enough for him to be live.
        Play.Run(1.2f);
    }

    // The mouse over his box until the grow button shows, a click on it, and the growing.
    static void Grow()
    {
        // The mouse stays over the box for 0.3 s so the grow button shows before the click.
        Engine.Mouse = Box.center;
        Play.Run(0.3f);
        // The button lies from xMax - 50 to xMax - 6 and from y + 6 to y + 50, so a click at xMax
        // - 20, y + 20 lands inside it.
        Engine.Click(new Vector2(Box.xMax - 20, Box.y + 20));
        Engine.Mouse = Away;
        // Waits for the whole grow time plus 0.1 s.
        Play.Run(Play.Row<Slider>("grow").Value + 0.1f);
    }

    /// <summary>
    /// On the whole screen the button lies from width - 50 to width - 6 and from 6 to 50, so a
    /// click at width - 40, 40 hits it.
    /// </summary>
    static void Shrink() { Engine.Click(new Vector2(Screen.width - 40, 40)); Play.Run(Play.Row<Slider>("grow").Value + 0.1f); }

    [Fact]
    public void TheButtonOverHisBoxPutsHimOnTheWholeScreen()
    {
        Play.Flight();
        int hid = 0;
        // Counts each time the game's interface is hidden.
        EventVoid.OnEvent count = () => hid++;
        GameEvents.onHideUI.Add(count);
        try
        {
            Up();
            Play.Row<Slider>("grow").Value = 1f;
            Rect box = Box, button = new Rect(box.xMax - 50, box.y + 6, 44, 44);
            // The button is not drawn before the mouse comes over the box.
            Assert.DoesNotContain(GUI.Drawn, d => Near(d.Rect, button));
            Engine.Mouse = box.center;
            Play.Run(0.3f);
            Assert.Contains(GUI.Drawn, d => d.Texture == "white" && Near(d.Rect, button));
            Engine.Click(button.center);
            Engine.Step(Play.Frame);
            // A single hide of the game's interface, on the frame after the click.
            Assert.Equal(1, hid);
            Assert.False(UIMasterController.Instance.IsUIShowing);
            // Over the grow time set: a second.
            Play.Run(0.9f);
            Assert.False(Near(Box, Whole));
            Play.Run(0.15f);
            // Whole at 1.05 s and not yet at 0.9 s, which fits the one second grow time set above.
            Assert.True(Near(Box, Whole));
            Assert.Contains("LIVE", Play.Labels);
            Assert.Contains("KERBAL NEWS NETWORK   ·   Tester", Play.Labels);
            Play.Run(1f);
            // The grown screen hides nothing more afterwards.
            Assert.Equal(1, hid);
        }
        finally { GameEvents.onHideUI.Remove(count); Engine.Mouse = Away; }
    }

    [Fact]
    public void TheGrowButtonTakesNoClickBeforeHeIsLiveOrBeforeItShows()
    {
        Play.Flight();
        try
        {
            Up();
            Rect box = Box, button = new Rect(box.xMax - 50, box.y + 6, 44, 44);
            // Off and on again, onto 3 s of static (the newsroom built already).
            Play.Row<Toggle>("on").Value = false;
            Play.Run(0.5f);
            Play.Row<Toggle>("on").Value = true;
            Play.Row<Slider>("static").Value = 3f;
            Play.AltN();
            // On the static: the mouse brings no button up and a click does nothing.
            Engine.Mouse = box.center;
            Play.Run(0.3f);
            Assert.DoesNotContain(GUI.Drawn, d => Near(d.Rect, button));
            Engine.Click(button.center);
            // After 3.5 s the static is over, and the box is still where it was, so the click
            // during the static did nothing.
            Play.Run(3.5f);
            Assert.True(Near(Box, box));
            // Live, but a click as the mouse arrives, before the button shows.
            Engine.Mouse = Away;
            Play.Run(0.3f);
            // The mouse arrives and clicks on the same frame, before the button can show.
            Engine.Mouse = button.center;
            Engine.Click(button.center);
            Play.Run(1f);
            Assert.True(Near(Box, box));
        }
        finally { Engine.Mouse = Away; }
    }

    [Fact]
    public void AnEventBringsTheFlightBesideHimFromTheCameraDrawing()
    {
        Play.Flight();
        // Chatter 0, so no small lines or filler come in the way.
        Up(chatter: 0);
        Grow();
        Camera flight = FlightCamera.fetch.mainCamera, map = PlanetariumCamera.Camera, inside = InternalCamera.Instance.GetComponent<Camera>();
        Assert.False(Beside);
        Assert.False(Copying(flight));
        GameEvents.onStageSeparation.Fire(new EventReport());
        Play.Run(1f);
        // Within a second of the staging, the flight is drawn beside him and the flight camera is
        // copying.
        Assert.True(Beside);
        Assert.True(Copying(flight));
        // In map view the copying moves to the planetarium camera, and in IVA to the internal one,
        // each within a frame.
        CameraManager.Instance.SetCameraMode(CameraManager.CameraMode.Map);
        Engine.Step(Play.Frame);
        Assert.True(Copying(map));
        Assert.False(Copying(flight));
        CameraManager.Instance.SetCameraMode(CameraManager.CameraMode.IVA);
        Engine.Step(Play.Frame);
        Assert.True(Copying(inside));
        Assert.False(Copying(map));
        CameraManager.Instance.SetCameraMode(CameraManager.CameraMode.Flight);
        // A second event, 4 s on, keeps it until 7 s after it.
        Play.Run(3f);
        GameEvents.OnScienceRecieved.Fire(5f, new ScienceSubject(), null, false);
        // The science came 4 s after the staging; 7.3 s after it the flight is still beside him,
        // and 2 s later it is gone and no camera copies.
        Play.Run(7.3f);
        Assert.True(Beside);
        Assert.True(Copying(flight));
        Play.Run(2f);
        Assert.False(Beside);
        Assert.DoesNotContain(new[] { flight, map, inside }, Copying);
    }

    [Fact]
    public void TheShrinkButtonBringsBackOnlyTheInterfaceHeHid()
    {
        Play.Flight();
        int shown = 0;
        // Counts each time the game's interface is shown.
        EventVoid.OnEvent count = () => shown++;
        GameEvents.onShowUI.Add(count);
        try
        {
            Up();
            Rect box = Box;
            Grow();
            Shrink();
            Assert.True(Near(Box, box));
            // Shrinking shows the interface once, the one he hid when growing.
            Assert.Equal(1, shown);
            Assert.True(UIMasterController.Instance.IsUIShowing);
            // The player brings the interface back himself: none from him.
            Grow();
            GameEvents.onShowUI.Fire();
            Shrink();
            Assert.True(Near(Box, box));
            // The player showed it himself, so the shrink adds none of its own and the count only
            // rises by the player's one.
            Assert.Equal(2, shown);
            // The player had put it away first: he leaves it away.
            GameEvents.onHideUI.Fire();
            Grow();
            Shrink();
            // The player hid it before the grow, so the shrink shows nothing and it stays hidden.
            Assert.Equal(2, shown);
            Assert.False(UIMasterController.Instance.IsUIShowing);
        }
        finally { GameEvents.onShowUI.Remove(count); GameEvents.onShowUI.Fire(); Engine.Mouse = Away; }
    }

    [Fact]
    public void OnTheWholeScreenHeGoesBehindTheGamesOwnScreens()
    {
        Play.Flight();
        try
        {
            Up(chatter: 0);
            // Small, he stays over the pause menu.
            PauseMenu.isOpen = true;
            Engine.Step(Play.Frame);
            // While small he is still drawn over the pause menu.
            Assert.NotNull(Play.Drawn("Kerbal News: the newsroom"));
            PauseMenu.isOpen = false;
            Grow();
            GameEvents.onStageSeparation.Fire(new EventReport());
            Play.Run(1f);
            // Each of the pause menu, a popup dialog and the flight results opens and closes in
            // turn.
            foreach (Action<bool> screen in new Action<bool>[] { on => PauseMenu.isOpen = on, on => PopupDialog.Open = on ? 1 : 0, on => FlightResultsDialog.isDisplaying = on })
            {
                screen(true);
                Engine.Step(Play.Frame);
                // While a game screen is open he is not drawn and the flight camera does not copy.
                Assert.Null(Play.Drawn("Kerbal News: the newsroom"));
                Assert.False(Copying(FlightCamera.fetch.mainCamera));
                screen(false);
                Engine.Step(Play.Frame);
                // When the screen closes he is back on the whole screen with the flight beside
                // him.
                Assert.True(Near(Box, Whole));
                Assert.True(Beside);
            }
        }
        finally { PauseMenu.isOpen = false; PopupDialog.Open = 0; FlightResultsDialog.isDisplaying = false; }
    }

    [Fact]
    public void TheCornerAndSizePlaceHisBoxAndCaptionsMoveAwayFromIt()
    {
        Play.Flight();
        Up();
        Assert.NotNull(Play.Until(Play.Of("welcome")));
        Play.Row<Slider>("size").Value = 0.4f;
        for (int corner = 0; corner < 4; corner++)
        {
            Play.Row<Choice>("corner").Index = corner;
            Engine.Step(Play.Frame);
            Rect box = Box, words = Play.Drawn(Play.Of("welcome")).Rect;
            // At size 0.4 the box is 0.4 of the screen width.
            Assert.Equal(Screen.width * 0.4f, box.width, 2);
            // The assertions need corner 0 bottom right, 1 bottom left, 2 top right and 3 top
            // left.
            bool left = corner % 2 == 1, top = corner >= 2;
            Assert.Equal(left, box.center.x < Screen.width / 2);
            Assert.Equal(top, box.center.y < Screen.height / 2);
            // The welcome caption never overlaps the box.
            Assert.False(words.Overlaps(box));
            // Clear of the top boxes, the captions stay in the middle; by the bottom ones they move away.
            if (top) Assert.Equal(Screen.width / 2, words.center.x, 1);
            else Assert.Equal(!left, words.center.x < Screen.width / 2);
        }
    }

    [Fact]
    public void HisStaticIsTheGamesNoisePictureOrHisOwn()
    {
        // The private static gameStatic, read by reflection so the test can clear it.
        var found = typeof(News).GetField("gameStatic", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        Play.Flight();
        // Clearing it before each start makes the static be looked up again.
        found.SetValue(null, null);
        Play.AltN();
        Play.Run(0.3f);
        // With the portrait gallery there, the game's portraitStatic picture is drawn at 0.3 s and
        // gone by 1.5 s.
        Assert.NotNull(Play.Drawn("portraitStatic"));
        Assert.Null(Play.Drawn("Kerbal News: static"));
        Play.Run(1.2f);
        Assert.Null(Play.Drawn("portraitStatic"));
        // The portraits left out: his own noise.
        Play.Flight();
        found.SetValue(null, null);
        // With no portrait gallery, his own static is drawn instead.
        KerbalPortraitGallery.Instance = null;
        Play.AltN();
        Play.Run(0.3f);
        Assert.NotNull(Play.Drawn("Kerbal News: static"));
        Play.Run(1.2f);
        Assert.Null(Play.Drawn("Kerbal News: static"));
    }
}
