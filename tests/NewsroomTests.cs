// The newsroom that opening his box builds: the anchor copied from the game's kerbal, stripped, dyed
// and dressed, the set with its microphone, the lamps and the camera; and a build that fails.
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using KerbalNews;
using Keystone;
using UnityEngine;
using Xunit;

public class NewsroomTests
{
    static readonly string[] Models = { "suit.mesh", "microphone.mesh" };

    [Fact]
    public void OpeningHisBoxBuildsTheNewsroom()
    {
        Play.Flight();
        var sun = Sun.Instance.sunLight;
        try
        {
            Dress();
            var studio = Opened();
            Play.Run(0.1f);
            Assert.Equal("built, jaw bn_lowerJaw01", studio.Said);
            var room = Room();

            // No helmet or visor showing, nor the helmet's light.
            var anchor = Part(room, "kerbalMale");
            Assert.DoesNotContain(anchor.GetComponentsInChildren<Renderer>(true), r => r.enabled && (r.name.Contains("helmet") || r.name.Contains("visor")));
            Assert.Empty(anchor.GetComponentsInChildren<Light>(true));
            Assert.False(anchor.GetComponent<Animator>().GetBool("hasHelmet"));

            // His body's pictures dyed from the kerbal's own pixels; his head's kept.
            var grey = (Texture2D)Part(AssetBase.GetPrefab("kerbalMale"), "collar").GetComponent<Renderer>().sharedMaterials[0].mainTexture;
            var ring = (Texture2D)Part(room, "collar").GetComponent<Renderer>().sharedMaterials[0].mainTexture;
            Assert.Equal(grey.GetPixels32().Select(Dyed), ring.GetPixels32());
            Assert.Equal("skin", Part(room, "face").GetComponent<Renderer>().sharedMaterials[0].mainTexture.name);

            // The suit worn on his own (copied) bones, the bare body hidden.
            var body = Part(room, "body01").GetComponent<SkinnedMeshRenderer>();
            var suit = Part(room, "Kerbal News: the anchor's suit").GetComponent<SkinnedMeshRenderer>();
            Assert.False(body.enabled);
            Assert.True(suit.enabled);
            Assert.Equal(body.bones, suit.bones);
            Assert.All(suit.bones.Append(suit.rootBone), b => Assert.Same(room.transform, b.root));
            Assert.Equal(7, suit.sharedMaterials.Length);
            Assert.All(suit.sharedMaterials, m => Assert.NotEqual(Color.grey, m.color));

            // The microphone model on the desk, its four call letters around it.
            var mic = Part(room, "Kerbal News: microphone").transform;
            Assert.Equal("Kerbal News: the microphone", mic.GetComponent<MeshFilter>().sharedMesh.name);
            Assert.All(mic.GetComponent<Renderer>().sharedMaterials, m => Assert.NotEqual(Color.grey, m.color));
            var desk = Part(room, "Kerbal News: desk").GetComponent<Renderer>().bounds;
            Assert.Equal(desk.max.y, mic.position.y, 2);
            Assert.True(Mathf.Abs(mic.position.x - desk.center.x) < desk.extents.x && Mathf.Abs(mic.position.z - desk.center.z) < desk.extents.z);
            Assert.Equal(4, room.GetComponentsInChildren<TextMesh>().Count(t => t.text == "KNN" && Vector3.Distance(t.transform.position, mic.position) < 0.2f));

            // Three lamps on layer 22 alone; the sun off it, on the world still.
            var lamps = room.GetComponentsInChildren<Light>();
            Assert.Equal(3, lamps.Length);
            Assert.All(lamps, l => Assert.Equal(1 << Studio.Layer, l.cullingMask));
            Assert.Equal(~(1 << Studio.Layer), sun.cullingMask);

            // The camera, on, looks at him and draws into the picture his box shows.
            var cam = room.GetComponentInChildren<Camera>();
            Assert.True(cam.enabled);
            Assert.Same(studio.Picture, cam.targetTexture);
            var face = Part(room, "head").transform.position;
            Assert.True(Vector3.Dot(cam.transform.forward, (face - cam.transform.position).normalized) > 0.95f);
            Assert.Contains(GUI.Drawn, d => d.Texture == "Kerbal News: the newsroom");

            // The rig is ready; a pose turns the jaw, drops the lower lip and lifts the upper.
            Assert.True(((MouthRig)Play.Field(studio, "rig")).Ready);
            Transform jaw = Part(room, "bn_lowerJaw01").transform, low = Part(room, "bn_l_mouthLow_a01").transform, up = Part(room, "bn_r_mouthUp_a01").transform;
            Quaternion shut = jaw.localRotation;
            float lowWas = low.position.y, upWas = up.localPosition.y;
            studio.Mouth(1f, 0f);
            Assert.True(jaw.localRotation != shut);
            Assert.True(low.position.y < lowWas - 0.005f);
            Assert.True(up.localPosition.y > upWas);
        }
        finally { Undress(); }
    }

    [Fact]
    public void WithoutTheModelsTheBareAnchorAndARodAndBallStandIn()
    {
        Play.Flight();
        var studio = Opened();
        Assert.Equal("built, jaw bn_lowerJaw01", studio.Said);
        var room = Room();
        var body = Part(room, "body01").GetComponent<Renderer>();
        Assert.True(body.enabled);
        Assert.Equal("Kerbal News: the anchor's suit", body.sharedMaterials[0].mainTexture.name);
        Assert.Null(Part(room, "Kerbal News: the anchor's suit"));
        Assert.NotNull(Part(room, "Kerbal News: microphone's stand"));
        Assert.Equal("Sphere", Part(room, "Kerbal News: microphone").GetComponent<MeshFilter>().sharedMesh.name);
    }

    [Fact]
    public void AFailedBuildSwitchesTheChannelOffAndABuiltOneIsKept()
    {
        Play.Flight();
        Directory.CreateDirectory(Play.Folder + "Suit");
        // A face pointing past the model's one vertex.
        File.WriteAllText(Play.Folder + "Suit/suit.mesh", "vertices 1\nv 0 0 0 n 0 0 1 t 0 0 w 0 1 0 0 0 0 0 0\nsubmesh triangles 1 jacket\nf 0 1 2\n");
        try
        {
            var studio = Opened();
            Assert.True(studio.Failed);
            Assert.StartsWith("could not be built: ", studio.Said);
            Assert.Equal("Kerbal News: the newsroom could not be built (" + studio.Said + ")", Assert.Single(ScreenMessages.Posted));
            Assert.False(Play.Row<Toggle>("on").Value);
            Play.Run(0.2f);
            Assert.Empty(GUI.Drawn);
            Assert.DoesNotContain(Engine.Roots, g => g.name == "Kerbal News: newsroom");

            // The next opening builds afresh.
            Undress();
            Play.Row<Toggle>("on").Value = true;
            Assert.Same(studio, Opened());
            Assert.Equal("built, jaw bn_lowerJaw01", studio.Said);
            var room = Room();

            // Down and up again: the same newsroom, not a new build.
            Play.Run(1.5f);
            Play.AltN();
            Play.AltN();
            Play.Run(0.4f);
            Assert.Empty(GUI.Drawn);
            Play.AltN();
            Assert.Equal("built, jaw bn_lowerJaw01", studio.Said);
            Assert.Same(room, Room());
            Assert.Contains(GUI.Drawn, d => d.Texture == "Kerbal News: the newsroom");
        }
        finally { Undress(); }
    }

    // Alt+N, and the frames his studio takes to build or fail.
    static Studio Opened()
    {
        Play.AltN();
        Play.Run(0.2f);
        return Play.Studio;
    }

    static GameObject Room() { return Engine.Roots.Single(g => g.name == "Kerbal News: newsroom"); }

    static GameObject Part(GameObject g, string name) { return g.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name)?.gameObject; }

    // Studio's suit colour from a pixel's luminance.
    static Color32 Dyed(Color32 p)
    {
        float f = 0.16f + 0.6f * ((0.3f * p.r + 0.59f * p.g + 0.11f * p.b) / 255f);
        return new Color32((byte)(255f * f * 0.52f), (byte)(255f * f * 0.60f), (byte)(255f * f * 0.84f), p.a);
    }

    // The shipped models copied into the tests' PluginData, found above the tests or their build.
    static void Dress([CallerFilePath] string here = "")
    {
        var root = new[] { AppContext.BaseDirectory, here }.SelectMany(Above).First(d => Directory.Exists(Path.Combine(d, "GameData", "KerbalNews")));
        Directory.CreateDirectory(Play.Folder + "Suit");
        foreach (var name in Models) File.Copy(Path.Combine(root, "GameData/KerbalNews/PluginData/Suit", name), Play.Folder + "Suit/" + name, true);
    }

    static System.Collections.Generic.IEnumerable<string> Above(string dir) { for (; dir != null; dir = Path.GetDirectoryName(dir)) yield return dir; }

    static void Undress() { foreach (var name in Models) File.Delete(Play.Folder + "Suit/" + name); }
}
