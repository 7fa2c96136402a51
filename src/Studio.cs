using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace KerbalNews
{
    /// <summary>
    /// THE NEWSROOM. A dressed studio and a camera that renders it into a picture for the bulletin.
    ///
    /// The whole set is built at a great distance, under one layer (22) that only the studio camera draws, and it is lit by
    /// its own lamps. The game's sun is kept off that layer, so it does not light this stage as well as the world, and the
    /// ambient light and fog are swapped for the studio's own only while the studio camera draws.
    /// </summary>
    internal sealed class Studio
    {
        /// <summary>
        /// Only the studio camera and the studio lamps take this layer in their culling masks, and
        /// the sun is taken off it. Moving the set to another layer means all three must follow.
        /// </summary>
        public const int Layer = 22;
        /// <summary>
        /// Text for status display only. It reads "being made (n of 4)" while building, "built…"
        /// after, or the error message once building fails.
        /// </summary>
        public string Said { get; private set; } = "not built";

        private GameObject root;
        private Camera cam;
        private Transform jaw;
        private Quaternion jawRest;
        private Vector3 jawAxis = Vector3.right;
        private float jawMost = 18f;
        private MouthRig rig;
        /// <summary>
        /// A negative value means nothing is held, so Mouth poses the rig from its own arguments.
        /// Zero or more replaces them.
        /// </summary>
        private float heldOpen = -1;
        private float heldBright;
        private readonly List<Light> lamps = new List<Light>();
        private Color ambientWas;
        private AmbientMode ambientModeWas;
        private bool fogWas;
        private float viewYaw = 0f;
        private float viewDistance = 2.3f, viewHeight = 0.02f;
        private Bounds anchorBounds;
        private Transform anchor;
        private Animator face;
        /// <summary>
        /// moodNow starts at 0 and eases toward moodWant, so the anchor's first frames drift from a
        /// neutral face to the slight smile of 0.15.
        /// </summary>
        float moodWant = 0.15f, moodNow;
        static readonly int idExpression = Animator.StringToHash("Expression");
        static readonly int idHelmet = Animator.StringToHash("hasHelmet");
        bool hasExpression, hasHelmet;

        public RenderTexture Picture { get; private set; }

        // ---------------------------------------------------------------- BUILDING, IN SLICES --------
        //
        // The set is built a step per call, and the models are read on a worker thread so that the reading does not
        // stall a frame.

        const int Steps = 4;
        int step = 0;

        /// <summary>
        /// Step counts 0..4. Built holds once all four cases have run, and Destroy sets it back to
        /// 0.
        /// </summary>
        public bool Built => step >= Steps;
        public bool Failed { get; private set; } = false;

        /// <summary>The models the anchor is wearing and the microphone is made of, read off-thread.</summary>
        Model suitModel, micModel;

        /// <summary>
        /// Written by the worker thread and read on the main thread in case 1. Volatile makes the
        /// main thread see the flag once it is set, and it is set only after both models are
        /// assigned.
        /// </summary>
        volatile bool modelsRead;
        double readMs, micMs, wordsMs;

        /// <summary>Where the building takes its time.</summary>
        readonly double[] took = new double[Steps];
        readonly List<Texture2D> madeTextures = new List<Texture2D>();
        readonly List<Mesh> madeMeshes = new List<Mesh>();
        readonly List<Material> madeMaterials = new List<Material>();
        int collectionsWere = 0;
        string suitedSaid = "none";
        double suitedMs;

        /// <summary>The way the anchor stands, or straight ahead while there is none.</summary>
        Vector3 Front => anchor != null ? anchor.forward : Vector3.forward;

        /// <summary>
        /// One bite. False means "call me again", which is what the bulletin's pacer counts. Everything it keeps is a
        /// field, and <see cref="Destroy"/> empties them.
        /// </summary>
        public bool BuildStep()
        {
            // Once built, further calls cost nothing. The pacer sees true and stops asking.
            if (Built) return true;
            // A failed build stays failed, returning false every time, until Destroy is called
            // again from outside.
            if (Failed) return false;

            Stopwatch t = Stopwatch.StartNew();
            try
            {
                switch (step)
                {
                    case 0:         // The stage's own object and the reading of the models, on a thread.
                        // Kept so the final log can report how many gen-0 collections happened
                        // across all the frames the build took.
                        collectionsWere = System.GC.CollectionCount(0);
                        root = new GameObject("Kerbal News: newsroom");
                        UnityEngine.Object.DontDestroyOnLoad(root);
                        // Far below the world origin, so the set never shares space with anything
                        // the game draws. Every piece is placed relative to this root.
                        root.transform.position = new Vector3(0, -4000, 0);

                        modelsRead = false;
                        string suitPath = Lines.Folder + "Suit/suit.mesh", micPath = Lines.Folder + "Suit/microphone.mesh";
                        // The models are only read here, not turned into meshes. Unity objects are
                        // created later on the main thread, from the lists the reader fills.
                        ThreadPool.QueueUserWorkItem(_ =>
                        {
                            Stopwatch sw = Stopwatch.StartNew();
                            suitModel = Model.Read(suitPath); micModel = Model.Read(micPath);
                            readMs = sw.Elapsed.TotalMilliseconds; modelsRead = true;
                        });
                        break;

                    case 1:         // The anchor, once the thread has read both models.
                        // Still reading. The step does not advance, so the next call lands here
                        // again.
                        if (!modelsRead) return false;
                        foreach (Model m in new Model[] { suitModel, micModel })
                            if (m != null && m.Why != null) Debug.Log("[Kerbal News] a model could not be read: " + m.Why);
                        MakeAnchor();
                        break;

                    case 2:         // The desk, the backdrop and the microphone.
                        MakeSet();
                        break;

                    case 3:         // The lamps and the camera - and the first aim, which needs the set and the anchor above.
                        MakeLamps(); MakeCamera();
                        // Subscribed once, at the last step. Destroy removes both handlers, so a
                        // rebuild does not double them.
                        Camera.onPreCull += BeforeDrawing; Camera.onPostRender += AfterDrawing;
                        KeepSunOff();
                        break;
                }

                // Recorded before step is advanced, so took[k] is the time spent in case k.
                took[step] = t.Elapsed.TotalMilliseconds;
                step++;
                if (!Built)
                {
                    Said = "being made (" + step + " of " + Steps + ")";
                    return false;
                }
                Said = "built" + (anchor == null ? ", no anchor (the game's seated kerbal was not found)" : "") +
                                 (jaw == null ? ", no jaw found" : ", jaw " + jaw.name);
                Debug.Log(string.Format(CultureInfo.InvariantCulture,
                    "[Kerbal News] the newsroom made in {0} frames: begun in {9:F0} ms, its models read in {1:F0} ms on a worker thread; the anchor {2:F0} ms (his suit's pictures {3:F0}: {4}), the set {5:F0} (the microphone {6:F0}, the lettering {7:F0} in all), the lamps and the camera {8:F0}; {10} collections meanwhile",
                    Steps, readMs, took[1], suitedMs, suitedSaid, took[2], micMs, wordsMs, took[3], took[0], System.GC.CollectionCount(0) - collectionsWere));
                return true;
            }
            catch (Exception e) { Debug.LogError("[Kerbal News] the newsroom could not be built: " + e); Destroy(); Said = "could not be built: " + e.Message; Failed = true; return false; }
        }

        // ---------------------------------------------------------------- BUILD ----

        public void Destroy()
        {
            // Destroy also serves as a reset. Starting again from step 0 rebuilds everything,
            // including the worker read.
            step = 0; Failed = false;
            micMs = wordsMs = 0;
            Camera.onPreCull -= BeforeDrawing;
            Camera.onPostRender -= AfterDrawing;
            // The render texture holds GPU memory, so it is released before the object itself is
            // destroyed.
            if (Picture != null) { Picture.Release(); UnityEngine.Object.Destroy(Picture); Picture = null; }
            foreach (Texture2D t in madeTextures) if (t != null) UnityEngine.Object.Destroy(t);
            madeTextures.Clear();
            // Destroying the root takes every child with it: anchor, set, lamps, camera. The
            // meshes, materials and textures made by hand are not children, so they are destroyed
            // from their own lists.
            if (root != null) UnityEngine.Object.Destroy(root);
            foreach (Mesh m in madeMeshes) if (m != null) UnityEngine.Object.Destroy(m);
            foreach (Material m in madeMaterials) if (m != null) UnityEngine.Object.Destroy(m);
            madeMeshes.Clear(); madeMaterials.Clear();
            root = null; cam = null; jaw = null; anchor = null;
            lamps.Clear();
            // shift is set to -1 so the next Aside call differs from it and is applied again. wide
            // goes back to the close shot that Aim will use.
            shift = -1; wide = 0;           // So the set it rebuilds gets its aim back: wide is what was last applied.
        }

        /// <summary>
        /// The studio shoots only when the bulletin is on the air: it renders a whole stage under its own layer
        /// and has no reason to run for an edition nobody is drawing.
        /// </summary>
        public bool Drawing { set { if (cam != null) cam.enabled = value; } }

        void MakeAnchor()
        {
            GameObject prefab = AssetBase.GetPrefab("kerbalMale");
            if (prefab == null) return;

            GameObject shell = new GameObject("Kerbal News: anchor");
            // Kept inactive while parts are stripped, so the prefab's scripts never get an Awake
            // or Start on a live object.
            shell.SetActive(false);                      // Stripped and aimed before it exists anywhere that ticks.
            shell.transform.SetParent(root.transform, false);
            GameObject kerbal = UnityEngine.Object.Instantiate(prefab, shell.transform);
            kerbal.transform.localPosition = Vector3.zero;
            kerbal.transform.localRotation = Quaternion.identity;

            // DestroyImmediate, so the components are gone before the shell is activated at the
            // end. A deferred Destroy would let them wake first.
            foreach (MonoBehaviour j in kerbal.GetComponentsInChildren<MonoBehaviour>(true)) UnityEngine.Object.DestroyImmediate(j);
            foreach (Collider c in kerbal.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
            foreach (Rigidbody r in kerbal.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(r);
            foreach (AudioSource s in kerbal.GetComponentsInChildren<AudioSource>(true)) UnityEngine.Object.DestroyImmediate(s);
            foreach (FlareLayer f in kerbal.GetComponentsInChildren<FlareLayer>(true)) UnityEngine.Object.DestroyImmediate(f);
            foreach (Camera c in kerbal.GetComponentsInChildren<Camera>(true)) UnityEngine.Object.DestroyImmediate(c);
            foreach (Light l in kerbal.GetComponentsInChildren<Light>(true)) UnityEngine.Object.DestroyImmediate(l);

            // The helmet, the visor and the light they cast are switched off: the anchor sits in his suit.
            foreach (Renderer r in kerbal.GetComponentsInChildren<Renderer>(true))
            {
                string n = r.name.ToLowerInvariant();
                // Substring match on the lowercased renderer name, so any piece named with
                // "helmet", "visor" or "flare" anywhere is hidden.
                if (n.Contains("helmet") || n.Contains("visor") || n.Contains("flare")) r.enabled = false;
            }
            SetLayer(shell.transform);

            // The body's pictures are dyed the suit's colour; the head, eyes, teeth, tongue and hands keep theirs, and the
            // bare body is left alone when the suit model will cover it.
            bool dressed = suitModel != null && suitModel.Why == null;
            Dictionary<Texture, Texture2D> suited = new Dictionary<Texture, Texture2D>();
            Stopwatch suitSw = Stopwatch.StartNew();
            int notShown = 0, dyed = 0;
            foreach (Renderer r in kerbal.GetComponentsInChildren<Renderer>(true))
            {
                r.shadowCastingMode = ShadowCastingMode.On;
                r.receiveShadows = true;
                // Hidden renderers, and the bare body when the suit will replace it, are skipped
                // and only counted, so no texture is made for them.
                if (!r.enabled || dressed && r.name == "body01") { notShown += r.sharedMaterials.Length; continue; }
                foreach (Material m in r.materials)
                {
                    // Reading materials made the renderer its own copies, destroyed with the set.
                    madeMaterials.Add(m);
                    string n = (m.name + " " + (m.mainTexture != null ? m.mainTexture.name : "")).ToLowerInvariant();
                    // Keyed on the material name plus its texture name. One match on either keeps
                    // the original pixels.
                    if (n.Contains("head") || n.Contains("eye") || n.Contains("teeth") || n.Contains("tongue") || n.Contains("hand")) continue;
                    dyed++;
                    Texture2D tex = null;
                    // Many materials share a texture, so each source is recoloured once. A failed
                    // recolour is stored as null too, so it is not tried again.
                    if (m.mainTexture != null && !suited.TryGetValue(m.mainTexture, out tex))
                    {
                        tex = Suited(m.mainTexture);
                        suited[m.mainTexture] = tex;
                        if (tex != null) madeTextures.Add(tex);
                    }
                    if (tex != null)
                    {
                        m.mainTexture = tex;
                        // With the dyed texture in place, the tint goes to white so the colour
                        // comes from the texture alone.
                        if (m.HasProperty("_Color")) m.color = Color.white;
                    }
                    else if (m.HasProperty("_Color")) m.color = new Color(0.22f, 0.25f, 0.36f);
                }
            }
            suitedMs = suitSw.Elapsed.TotalMilliseconds;
            suitedSaid = string.Format("{0} made for {1} materials, {2} not shown left", suited.Count, dyed, notShown);

            Dress(kerbal);

            shell.SetActive(true);
            anchor = kerbal.transform;
            // The helmet and expression parameters exist only in some controllers, so which ones
            // are present is recorded once here and checked every frame.
            face = kerbal.GetComponentInChildren<Animator>(true);
            if (face != null)
                foreach (AnimatorControllerParameter p in face.parameters)
                {
                    if (p.nameHash == idExpression) hasExpression = true;
                    if (p.nameHash == idHelmet) hasHelmet = true;
                }
            Transform found = null;
            foreach (Transform t in kerbal.GetComponentsInChildren<Transform>(true))
            {
                string n = t.name.ToLowerInvariant();
                if (n.Contains("jaw"))
                {
                    // The low jaw is preferred where there is one.
                    if (found == null || (n.Contains("low") && !found.name.ToLowerInvariant().Contains("low"))) found = t;
                }
            }
            jaw = found;
            // The rest pose. Mouth always rotates from this, so the opening never accumulates
            // across frames.
            if (jaw != null) jawRest = jaw.localRotation;

            rig = new MouthRig(kerbal.transform);
            Debug.Log("[Kerbal News] " + rig.Said);

            // Taken after dressing and activation, so the suit's renderer is part of the box that
            // the set and the camera are measured from.
            anchorBounds = BoundsOf(kerbal);
        }

        /// <summary>
        /// The suit, built from the suit model and worn on the game's own skeleton in place of the bare body.
        /// </summary>
        void Dress(GameObject kerbal)
        {
            SkinnedMeshRenderer body = null;
            foreach (SkinnedMeshRenderer r in kerbal.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (r.name == "body01") body = r;
            // Without the game's body01 skinned renderer there are no bind poses to skin the suit
            // to, so the bare anchor stays.
            if (body == null || body.sharedMesh == null) return;

            // The suit model is skinned with the body's own bind poses. Its bone indices therefore
            // count into body.bones.
            Mesh mesh = MeshOf(suitModel, "Kerbal News: the anchor's suit", body.sharedMesh.bindposes);
            if (mesh == null) return;               // The bare body is far better than a black anchor.
            List<string> materials = suitModel.Materials;
            madeMeshes.Add(mesh);

            GameObject worn = new GameObject("Kerbal News: the anchor's suit") { layer = body.gameObject.layer };
            worn.transform.SetParent(body.transform.parent, false);
            worn.transform.localPosition = body.transform.localPosition;
            worn.transform.localRotation = body.transform.localRotation;
            worn.transform.localScale = body.transform.localScale;
            SkinnedMeshRenderer suitRenderer = worn.AddComponent<SkinnedMeshRenderer>();
            suitRenderer.sharedMesh = mesh;
            // Shares the body's bone array, so bone index k in the suit model drives the same
            // transform as in body01.
            suitRenderer.bones = body.bones;             // The same skeleton, so the suit moves with him.
            suitRenderer.rootBone = body.rootBone;
            // The suit's bounds come from its bind pose. Updating offscreen keeps it from being
            // culled while the posed body lies outside those bounds.
            suitRenderer.updateWhenOffscreen = true;
            suitRenderer.shadowCastingMode = ShadowCastingMode.On;
            suitRenderer.receiveShadows = true;

            Shader shader = Shader.Find("KSP/Diffuse") ?? Shader.Find("Diffuse");
            Material[] mats = new Material[materials.Count];
            for (int i = 0; i < mats.Length; i++)
            {
                mats[i] = new Material(shader) { name = "Kerbal News: suit, " + materials[i],
                                                 color = suitColours.TryGetValue(materials[i], out Color c) ? c : Color.grey };
                madeMaterials.Add(mats[i]);
            }
            suitRenderer.sharedMaterials = mats;
            // Done last, so the body stays visible if anything above returns early.
            body.enabled = false;                        // The suit is him now.
        }

        /// <summary>
        /// The microphone, built from its model, standing at its foot and turned toward the anchor's mouth, with the
        /// call letters on its four sides.
        /// </summary>
        bool Microphone(Vector3 foot, Vector3 mouth, float h)
        {
            Mesh mesh = MeshOf(micModel, "Kerbal News: the microphone", null);
            if (mesh == null) return false;
            List<string> materials = micModel.Materials;
            madeMeshes.Add(mesh);

            GameObject mic = new GameObject("Kerbal News: microphone");
            mic.transform.SetParent(root.transform, true);
            mic.layer = Layer;

            // Flattened to the ground plane, so the microphone turns only about the vertical.
            Vector3 toMouth = mouth - foot; toMouth.y = 0;
            // When the mouth stands straight above the foot there is no direction left, so it
            // faces back along the anchor's front instead.
            if (toMouth.sqrMagnitude < 1e-6f) toMouth = -Front;
            float scale = 0.8f * h;
            // Looks along -toMouth, that is, away from the mouth. The model's +Z is then its back,
            // and its front points at the anchor.
            mic.transform.SetPositionAndRotation(foot, Quaternion.LookRotation(-toMouth.normalized, Vector3.up));
            mic.transform.localScale = Vector3.one * scale;

            mic.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = mic.AddComponent<MeshRenderer>();
            r.shadowCastingMode = ShadowCastingMode.On;
            r.receiveShadows = true;

            Shader shader = Shader.Find("KSP/Specular") ?? Shader.Find("KSP/Diffuse") ?? Shader.Find("Diffuse");
            Material[] mats = new Material[materials.Count];
            for (int i = 0; i < mats.Length; i++)
            {
                mats[i] = new Material(shader) { name = "Kerbal News: microphone, " + materials[i],
                                                 color = micColours.TryGetValue(materials[i], out Color c) ? c : Color.grey };
                if (mats[i].HasProperty("_Shininess")) mats[i].SetFloat("_Shininess", materials[i] == "metal" ? 0.35f : 0.08f);
                madeMaterials.Add(mats[i]);
            }
            r.sharedMaterials = mats;

            // The call letters around the head, one on each of its four sides.
            for (int k = 0; k < 4; k++)
            {
                // Steps of 90°: k = 0..3 give the four faces of the head.
                Quaternion toward = Quaternion.Euler(0, 90 * k, 0);
                Vector3 normal = mic.transform.rotation * (toward * Vector3.forward);
                // Placed in the model's local units (0.074 up, 0.0205 out) and carried to world
                // space by the mic's transform, so the letters scale and turn with it.
                Words("KNN", mic.transform.TransformPoint(toward * new Vector3(0, 0.074f, 0.0205f)),
                      0.014f * scale, normal, new Color(0.95f, 0.75f, 0.2f));
            }
            return true;
        }

        /// <summary>A Unity mesh from a read model, with bind poses when the mesh is skinned.</summary>
        static Mesh MeshOf(Model model, string name, Matrix4x4[] bindposes)
        {
            if (model == null || model.Why != null) return null;
            Mesh mesh = new Mesh { name = name };
            // 16-bit indices reach only 65535 vertices, so larger models switch to 32-bit before
            // the vertices are set.
            if (model.Pos.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(model.Pos); mesh.SetNormals(model.Nor); mesh.SetUVs(0, model.Uv);
            // Weights only for the skinned suit. The microphone passes null and gets a plain mesh.
            if (bindposes != null) { mesh.boneWeights = model.Weights.ToArray(); mesh.bindposes = bindposes; }
            mesh.subMeshCount = model.Subs.Count;
            // One submesh per "submesh" header, in file order, which matches the order of
            // Materials.
            for (int i = 0; i < model.Subs.Count; i++) mesh.SetTriangles(model.Subs[i], i);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// The game's own pixels, recoloured to the suit's blue by their luminance. The texture is copied readable.
        /// </summary>
        static Texture2D Suited(Texture source)
        {
            if (source == null) return null;
            // Capped at 1024 a side, so a larger game texture is scaled down by the blit.
            int width = Mathf.Min(source.width, 1024), height = Mathf.Min(source.height, 1024);
            // Blitting through a render texture gives readable pixels even when the source texture
            // is not readable.
            RenderTexture blit = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
            RenderTexture prev = RenderTexture.active;
            try
            {
                Graphics.Blit(source, blit);
                RenderTexture.active = blit;
                Texture2D tex = new Texture2D(width, height, TextureFormat.RGBA32, true) { name = "Kerbal News: the anchor's suit" };
                tex.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                Color32[] px = tex.GetPixels32();
                for (int i = 0; i < px.Length; i++)
                {
                    // Luminance from weights 0.30/0.59/0.11. f then runs from 0.16 (black) to 0.76
                    // (white), so the darkest cloth still shows.
                    float lum = (0.3f * px[i].r + 0.59f * px[i].g + 0.11f * px[i].b) / 255f;
                    float f = 0.16f + 0.6f * lum;
                    // White gives (100,116,162), black gives (21,24,34). The byte cast truncates.
                    // Alpha is kept.
                    px[i] = new Color32((byte)(255f * f * 0.52f), (byte)(255f * f * 0.60f), (byte)(255f * f * 0.84f), px[i].a);
                }
                tex.SetPixels32(px);
                // Mip maps are rebuilt. Passing false leaves the texture readable.
                tex.Apply(true, false);
                return tex;
            }
            catch (Exception) { return null; }
            finally { RenderTexture.active = prev; RenderTexture.ReleaseTemporary(blit); }
        }

        static Bounds BoundsOf(GameObject g)
        {
            // With no renderers, a half-unit box at the object's position stands in, so the sizes
            // measured from it are never zero.
            bool any = false; Bounds b = new Bounds(g.transform.position, Vector3.one * 0.5f);
            foreach (Renderer r in g.GetComponentsInChildren<Renderer>(true))
            {
                if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
            }
            return b;
        }

        /// <summary>The set: a dark desk and a backdrop wall with the call letters, and a microphone on its stand.</summary>
        void MakeSet()
        {
            // Everything in the set is measured from the anchor: his middle and his height.
            Vector3 mouth = anchor != null ? anchorBounds.center : root.transform.position + Vector3.up * 0.5f;
            // Floored at 0.4, so a tiny or empty box cannot shrink the set to nothing.
            float h = anchor != null ? Mathf.Max(anchorBounds.size.y, 0.4f) : 1f;
            Vector3 front = Front;
            Vector3 right = Vector3.Cross(Vector3.up, front).normalized;
            Shader shader = Shader.Find("KSP/Diffuse") ?? Shader.Find("Diffuse");
            Shader glow = Shader.Find("KSP/Unlit") ?? Shader.Find("Unlit/Color") ?? shader;

            // The desk under him: a top and a front.
            float deskTop = mouth.y - 0.32f * h;
            // The desk's centre lies 0.30h below deskTop and it is 0.6h tall, so its top sits at
            // deskTop.
            Box("desk", mouth + front * 0.42f * h + Vector3.up * (deskTop - 0.30f * h - mouth.y),
                new Vector3(1.7f * h, 0.6f * h, 0.45f * h), front, shader, new Color(0.12f, 0.13f, 0.17f));
            Box("desk's front", mouth + front * 0.65f * h + Vector3.up * (deskTop - 0.30f * h - mouth.y),
                new Vector3(1.72f * h, 0.5f * h, 0.02f * h), front, glow, new Color(0.75f, 0.12f, 0.12f));

            // The microphone, standing on the desk beside him: the model where it reads, a stand and a ball where not.
            Vector3 micFoot = mouth + front * (0.36f * h) + right * (0.24f * h) + Vector3.up * (deskTop - mouth.y);
            Vector3 head = micFoot + Vector3.up * (0.2f * h) - front * (0.1f * h) - right * (0.06f * h);
            Stopwatch readSw = Stopwatch.StartNew();
            // The microphone turns toward the jaw when one was found, otherwise toward a point
            // 0.3h above the middle.
            if (!Microphone(micFoot, jaw != null ? jaw.position : mouth + Vector3.up * (0.3f * h), h))
            {
                Rod("microphone's stand", micFoot, head, 0.01f * h, shader, new Color(0.08f, 0.08f, 0.08f));
                Ball("microphone", head, 0.035f * h, shader, new Color(0.2f, 0.2f, 0.22f));
            }
            // Includes the fallback rod and ball, and the lettering on the mic. That lettering is
            // counted in wordsMs as well.
            micMs = readSw.Elapsed.TotalMilliseconds;

            // The backdrop behind all of it: a wall with a band and the call letters.
            Box("wall", mouth - front * 0.9f * h + Vector3.up * (0.4f * h),
                new Vector3(6f * h, 4f * h, 0.05f * h), front, glow, new Color(0.04f, 0.09f, 0.2f));
            // The band sits 0.04h in front of the wall, so the two surfaces do not fight in depth.
            Box("band", mouth - front * 0.86f * h + Vector3.up * (0.05f * h),
                new Vector3(6f * h, 0.06f * h, 0.02f * h), front, glow, new Color(0.85f, 0.6f, 0.1f));
            // The lettering sits at 0.84h, in front of both the wall (0.9) and the band (0.86).
            Words("KNN", mouth - front * 0.84f * h + right * (0.62f * h) + Vector3.up * (0.42f * h),
                  0.15f * h, front, new Color(0.95f, 0.75f, 0.2f));
            Words("KERBAL NEWS NETWORK", mouth - front * 0.84f * h + right * (0.62f * h) + Vector3.up * (0.26f * h),
                  0.035f * h, front, new Color(0.95f, 0.95f, 0.98f));
        }

        /// <summary>
        /// Sizes are in world units, because the cube is 1 a side and is parented with world
        /// placement kept.
        /// </summary>
        GameObject Box(string name, Vector3 at, Vector3 size, Vector3 front, Shader shader, Color colour)
        {
            GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Fit(g, name, shader, colour);
            g.transform.position = at;
            g.transform.rotation = Quaternion.LookRotation(front, Vector3.up);
            g.transform.localScale = size;
            return g;
        }

        void Rod(string name, Vector3 from, Vector3 to, float radius, Shader shader, Color colour)
        {
            GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Fit(g, name, shader, colour);
            g.transform.position = (from + to) * 0.5f;
            g.transform.up = (to - from).normalized;
            // Unity's cylinder is 2 units tall, so half the length as y scale spans from-to
            // exactly.
            g.transform.localScale = new Vector3(radius * 2, (to - from).magnitude * 0.5f, radius * 2);
        }

        void Ball(string name, Vector3 at, float radius, Shader shader, Color colour)
        {
            GameObject g = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Fit(g, name, shader, colour);
            g.transform.position = at;
            // The sphere primitive is 1 unit across, so twice the radius gives the diameter.
            g.transform.localScale = Vector3.one * radius * 2;
        }

        void Fit(GameObject g, string name, Shader shader, Color colour)
        {
            g.name = "Kerbal News: " + name;
            // DestroyImmediate removes the primitive's collider at once, so nothing in the far-off
            // set can be hit or collide.
            Collider c = g.GetComponent<Collider>(); if (c != null) UnityEngine.Object.DestroyImmediate(c);
            g.transform.SetParent(root.transform, true);
            g.layer = Layer;
            Renderer r = g.GetComponent<Renderer>();
            // Each primitive gets a new material. Reading r.material would also copy one per
            // renderer. Either way it is the renderer's own, destroyed with the set.
            if (shader != null) { r.material = new Material(shader) { color = colour }; }
            else r.material.color = colour;
            madeMaterials.Add(r.material);
        }

        void Words(string text, Vector3 at, float size, Vector3 front, Color colour)
        {
            Stopwatch sw = Stopwatch.StartNew();
            try { Lettering(text, at, size, front, colour); }
            finally
            {
                wordsMs += sw.Elapsed.TotalMilliseconds;
            }
        }

        void Lettering(string text, Vector3 at, float size, Vector3 front, Color colour)
        {
            GameObject g = new GameObject("Kerbal News: " + text);
            g.transform.SetParent(root.transform, true);
            g.layer = Layer;
            g.transform.position = at;
            // A TextMesh reads from its -Z side, so it is turned against front to face the way
            // front points.
            g.transform.rotation = Quaternion.LookRotation(-front, Vector3.up);
            TextMesh t = g.AddComponent<TextMesh>();
            Font font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            t.font = font;
            t.text = text;
            t.fontSize = 64;
            // Tied to fontSize 64: change one and the other must change with it to keep size in
            // world units.
            t.characterSize = size / 6.4f;
            t.anchor = TextAnchor.MiddleCenter;
            t.color = colour;
            MeshRenderer r = g.GetComponent<MeshRenderer>();
            // A TextMesh shows only with its font's material, so it is set whenever the font was
            // found.
            if (font != null) r.material = font.material;
        }

        void MakeLamps()
        {
            Vector3 front = Front;
            Vector3 right = Vector3.Cross(Vector3.up, front).normalized;
            // Directional lamps, so only their facing matters and their position does not. Only
            // the key light casts shadows.
            Lamp("key light", Quaternion.LookRotation(-(front + right * 0.6f + Vector3.up * 0.7f), Vector3.up), new Color(1f, 0.95f, 0.88f), 1.05f, true);
            Lamp("fill light", Quaternion.LookRotation(-(front - right * 0.8f + Vector3.up * 0.2f), Vector3.up), new Color(0.75f, 0.82f, 1f), 0.45f, false);
            Lamp("back light", Quaternion.LookRotation(-(-front + Vector3.up * 1.2f), Vector3.up), new Color(1f, 0.9f, 0.8f), 0.6f, false);
        }

        void Lamp(string name, Quaternion facing, Color colour, float strength, bool shadows)
        {
            GameObject g = new GameObject("Kerbal News: " + name);
            g.transform.SetParent(root.transform, false);
            g.transform.rotation = facing;
            Light l = g.AddComponent<Light>();
            l.type = LightType.Directional;
            l.color = colour;
            l.intensity = strength;
            // Lights the studio layer alone, so the lamps never brighten the game world.
            l.cullingMask = 1 << Layer;
            l.shadows = shadows ? LightShadows.Soft : LightShadows.None;
            lamps.Add(l);
        }

        void MakeCamera()
        {
            // 1280×720 with a 24-bit depth buffer. MSAA follows the game's quality setting, with 1
            // as the lowest.
            Picture = new RenderTexture(1280, 720, 24, RenderTextureFormat.ARGB32)
            {
                name = "Kerbal News: the newsroom",
                antiAliasing = Mathf.Max(1, QualitySettings.antiAliasing),
            };
            Picture.Create();

            GameObject g = new GameObject("Kerbal News: studio camera");
            g.transform.SetParent(root.transform, false);
            cam = g.AddComponent<Camera>();
            cam.cullingMask = 1 << Layer;                // Its own scene alone.
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.03f, 0.06f, 0.14f);
            cam.fieldOfView = 28f;                       // A medium close-up of a man at his desk.
            cam.nearClipPlane = 0.05f; cam.farClipPlane = 60f;
            // A low depth makes it render before the scene cameras, which draw to the screen.
            cam.depth = -50f;
            cam.renderingPath = RenderingPath.Forward;
            cam.allowHDR = false;
            cam.targetTexture = Picture;                 // It never draws to the screen, only into the Picture.
            // Off until Drawing turns it on. The Picture stays empty or stale until then.
            cam.enabled = false;
            // Needs the anchor and the set already in place: this is the first aim.
            Aim();
        }

        /// <summary>
        /// Where the studio camera stands, as a fraction between the close shot (0) and the wider one (1).
        /// </summary>
        public void Wider(float share)
        {
            share = Mathf.Clamp01(share);
            // Calls that repeat the same share do nothing, so callers may send it every frame.
            if (Mathf.Abs(share - wide) < 0.0001f) return;      // Only a change re-places.
            wide = share;
            Aim();
        }

        // ------------------------------------------------------------ SIDE BY SIDE ----

        /// <summary>
        /// Shifts the picture sideways, off-axis, by a fraction of the most it goes (0.42).
        /// </summary>
        public void Aside(float share)
        {
            // Before the camera exists nothing happens, and shift keeps its old value.
            if (cam == null) return;
            float want = 0.42f * Mathf.Clamp01(share);
            // shift starts at -1, so even a first call of 0 gets past this and resets the matrix.
            if (Mathf.Abs(want - shift) < 0.0001f) return;
            shift = want;
            // Rebuilds the default projection from fov, aspect and clips, so earlier shifts do not
            // stack.
            cam.ResetProjectionMatrix();                 // So the shift is built around the camera as it is now.
            // Zero leaves the plain projection that was just reset.
            if (want <= 0) return;
            Matrix4x4 m = cam.projectionMatrix;
            // m[0,2] moves the image sideways in clip space. At 0.42 the centre shifts by 0.21 of
            // the picture's width.
            m[0, 2] = want;                              // Off-axis only: focal, aspect and clips as built.
            cam.projectionMatrix = m;
        }

        /// <summary>
        /// Both are reset by Destroy. shift at -1 means nothing applied, and wide at 0 means the
        /// close shot.
        /// </summary>
        float shift = -1f;
        float wide = 0f;
        /// <summary>
        /// Close at 2.3h, wide at 2.3 × 1.2173913 = 2.8h: half a height further back.
        /// </summary>
        const float WholeFurther = 1.2173913f;           // How much further back the wide shot stands than the close one.

        /// <summary>Stands the camera in front of the anchor, further back the wider the shot, looking at his face.</summary>
        void Aim()
        {
            if (cam == null) return;
            Vector3 mouth = anchor != null ? anchorBounds.center : root.transform.position + Vector3.up * 0.5f;
            float h = anchor != null ? Mathf.Max(anchorBounds.size.y, 0.4f) : 1f;
            // viewYaw turns the camera about the anchor, with 0 straight along his front.
            Vector3 toward = Quaternion.AngleAxis(viewYaw, Vector3.up) * Front;
            Vector3 look = mouth + Vector3.up * (0.32f * h);
            cam.transform.position = look + toward * (viewDistance * Mathf.Lerp(1f, WholeFurther, wide) * h) + Vector3.up * (viewHeight * h);
            // Aims 0.22h below the look point, which itself is 0.32h above the middle, so the
            // camera looks slightly down toward the face.
            cam.transform.rotation = Quaternion.LookRotation(look - Vector3.up * (0.22f * h) - cam.transform.position, Vector3.up);
        }

        /// <summary>The expression the anchor eases toward, from -1 to 1.</summary>
        public void Mood(float want)
        {
            // Clamped here, so any value can be passed.
            moodWant = Mathf.Clamp(want, -1f, 1f);
        }

        /// <summary>
        /// The anchor's face for this frame: the mood eased in, the helmet kept off, and the mouth posed by the rig,
        /// or the jaw turned open where there is no rig.
        /// </summary>
        public void Mouth(float open, float bright)
        {
            // Unscaled time, so the easing runs the same under pause or time warp: at most 1.5 per
            // second, so -1 to 1 takes about 1.33 s.
            moodNow = Mathf.MoveTowards(moodNow, moodWant, 1.5f * Time.unscaledDeltaTime);
            if (face != null)
            {
                if (hasExpression) face.SetFloat(idExpression, moodNow);
                // Set every frame, so the controller cannot bring the helmet back.
                if (hasHelmet) face.SetBool(idHelmet, false);
            }
            if (rig != null && rig.Ready)
            {
                // A held pose wins over the arguments.
                if (heldOpen >= 0) rig.Pose(heldOpen, heldBright);
                else rig.Pose(open, bright);
                return;
            }
            if (jaw == null) return;
            // open is clamped to 0..1 and scaled to at most jawMost degrees: 0.5 turns the jaw 9°.
            jaw.localRotation = jawRest * Quaternion.AngleAxis(jawMost * Mathf.Clamp01(open), jawAxis);
        }

        /// <summary>Takes the studio's layer out of the game's sun, so it does not light this stage.</summary>
        public void KeepSunOff()
        {
            Light sun = Sun.Instance != null ? Sun.Instance.sunLight : null;
            // The sun is changed only when it still has the layer. Called at build time, so a sun
            // that exists later is not caught unless this is called again.
            if (sun != null && (sun.cullingMask & (1 << Layer)) != 0) sun.cullingMask &= ~(1 << Layer);
        }

        void BeforeDrawing(Camera c)
        {
            // onPreCull fires for every camera in the game, so only the studio camera swaps the
            // settings.
            if (c == null || c != cam) return;
            // Saved on each draw, so what is restored is whatever the game had just before.
            ambientWas = RenderSettings.ambientLight;
            ambientModeWas = RenderSettings.ambientMode;
            fogWas = RenderSettings.fog;
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.24f, 0.26f, 0.32f);
            RenderSettings.fog = false;
        }

        void AfterDrawing(Camera c)
        {
            // Restores what BeforeDrawing saved. The two handlers must stay paired to the same
            // camera.
            if (c == null || c != cam) return;
            RenderSettings.ambientMode = ambientModeWas;
            RenderSettings.ambientLight = ambientWas;
            RenderSettings.fog = fogWas;
        }

        static void SetLayer(Transform t)
        {
            t.gameObject.layer = Layer;
            // Recursive over the whole hierarchy, including inactive children.
            for (int i = 0; i < t.childCount; i++) SetLayer(t.GetChild(i));
        }

        static readonly Dictionary<string, Color> suitColours = new Dictionary<string, Color>
        {
            {"jacket", new Color(0.075f, 0.095f, 0.19f)}, {"shirt", new Color(0.92f, 0.93f, 0.95f)},
            {"tie", new Color(0.55f, 0.05f, 0.07f)}, {"lapel", new Color(0.05f, 0.06f, 0.12f)},
            {"shoe", new Color(0.03f, 0.03f, 0.035f)}, {"skin", new Color(0.52f, 0.72f, 0.22f)},
            {"button", new Color(0.02f, 0.02f, 0.03f)},
        };
        static readonly Dictionary<string, Color> micColours = new Dictionary<string, Color>
        {
            {"metal", new Color(0.55f, 0.56f, 0.58f)}, {"dark", new Color(0.05f, 0.05f, 0.055f)},
            {"foam", new Color(0.09f, 0.09f, 0.1f)}, {"grille", new Color(0.25f, 0.26f, 0.28f)},
            {"flag", new Color(0.06f, 0.09f, 0.22f)},
        };

        /// <summary>
        /// A model as a text file: a "vertices" count, "v" lines (position, normal, uv, then four bone indices and
        /// weights, the groups apart), and "submesh" headers (a count and a material name) each followed by "f" lines.
        /// </summary>
        private sealed class Model
        {
            /// <summary>
            /// Null when the read succeeded. A missing file returns a null Model instead, so
            /// callers check both.
            /// </summary>
            public string Why;
            public readonly List<Vector3> Pos = new List<Vector3>();
            public readonly List<Vector3> Nor = new List<Vector3>();
            public readonly List<Vector2> Uv = new List<Vector2>();
            public readonly List<BoneWeight> Weights = new List<BoneWeight>();
            public readonly List<List<int>> Subs = new List<List<int>>();
            public readonly List<string> Materials = new List<string>();

            public static Model Read(string path)
            {
                // A missing file gives null, which is different from a model holding Why.
                if (!File.Exists(path)) return null;
                Model model = new Model();
                List<int> sub = null;
                try
                {
                    byte[] bytes = File.ReadAllBytes(path);
                    // Each pass reads the first word of a line, handles it, and then skips to the
                    // line's end. The loop's i++ steps past the '\n'.
                    for (int i = 0; i < bytes.Length; i++)
                    {
                        int start = i;
                        while (i < bytes.Length && bytes[i] != ' ' && bytes[i] != '\n' && bytes[i] != '\r') i++;
                        int len = i - start;
                        if (len == 1 && bytes[start] == 'v')
                        {
                            // Each group of numbers is followed by Skip, which passes the
                            // separator word between groups.
                            float x = (float)Number(bytes, ref i), y = (float)Number(bytes, ref i), z = (float)Number(bytes, ref i);
                            Skip(bytes, ref i);
                            float nx = (float)Number(bytes, ref i), ny = (float)Number(bytes, ref i), nz = (float)Number(bytes, ref i);
                            Skip(bytes, ref i);
                            float u = (float)Number(bytes, ref i), v = (float)Number(bytes, ref i);
                            Skip(bytes, ref i);
                            model.Pos.Add(new Vector3(x, y, z));
                            model.Nor.Add(new Vector3(nx, ny, nz));
                            model.Uv.Add(new Vector2(u, v));
                            model.Weights.Add(new BoneWeight
                            {
                                boneIndex0 = (int)Number(bytes, ref i), weight0 = (float)Number(bytes, ref i),
                                boneIndex1 = (int)Number(bytes, ref i), weight1 = (float)Number(bytes, ref i),
                                boneIndex2 = (int)Number(bytes, ref i), weight2 = (float)Number(bytes, ref i),
                                boneIndex3 = (int)Number(bytes, ref i), weight3 = (float)Number(bytes, ref i),
                            });
                        }
                        else if (len == 1 && bytes[start] == 'f')
                        {
                            // Face lines before any submesh header are dropped.
                            if (sub != null)
                            {
                                sub.Add((int)Number(bytes, ref i));
                                sub.Add((int)Number(bytes, ref i));
                                sub.Add((int)Number(bytes, ref i));
                            }
                        }
                        else if (Is(bytes, start, len, "vertices"))
                        {
                            int count = Math.Max((int)Number(bytes, ref i), 0);
                            // The count only presizes the lists. The v lines decide how many
                            // vertices there are.
                            model.Pos.Capacity = model.Nor.Capacity = model.Uv.Capacity = model.Weights.Capacity = count;
                        }
                        else if (Is(bytes, start, len, "submesh"))
                        {
                            // One word after "submesh" is passed over before the count is read.
                            Skip(bytes, ref i);
                            int count = (int)Number(bytes, ref i);
                            while (i < bytes.Length && bytes[i] == ' ') i++;
                            int name = i;
                            while (i < bytes.Length && bytes[i] != ' ' && bytes[i] != '\n' && bytes[i] != '\r') i++;
                            // Sized for count triangles, three indices each. A negative count is
                            // treated as 0.
                            sub = new List<int>(Math.Max(count, 0) * 3);
                            model.Subs.Add(sub);
                            // With no name on the line the material is "-", which no colour table
                            // holds, so it falls back to grey.
                            model.Materials.Add(i > name ? Encoding.ASCII.GetString(bytes, name, i - name) : "-");
                        }
                        while (i < bytes.Length && bytes[i] != '\n') i++;
                    }
                }
                catch (Exception e) { model.Why = Path.GetFileName(path) + ": " + e.Message; }
                return model;
            }

            static bool Is(byte[] b, int at, int len, string word)
            {
                // Compares bytes with chars, so it suits ASCII words only.
                if (len != word.Length) return false;
                for (int k = 0; k < len; k++) if (b[at + k] != word[k]) return false;
                return true;
            }

            /// <summary>Past the spaces and the one word after them.</summary>
            static void Skip(byte[] b, ref int i)
            {
                while (i < b.Length && b[i] == ' ') i++;
                while (i < b.Length && b[i] != ' ' && b[i] != '\n' && b[i] != '\r') i++;
            }

            static double Number(byte[] b, ref int i)
            {
                while (i < b.Length && b[i] == ' ') i++;
                bool negative = false;
                if (i < b.Length && (b[i] == '-' || b[i] == '+')) { negative = b[i] == '-'; i++; }
                long digits = 0;
                int exponent = 0, significant = 0;
                bool point = false;
                for (; i < b.Length; i++)
                {
                    byte ch = b[i];
                    // Only the first point counts. A second one ends the number.
                    if (ch == '.' && !point) point = true;
                    else if (ch < '0' || ch > '9') break;
                    else if (significant < 18)
                    {
                        digits = digits * 10 + (ch - '0');
                        // Leading zeros do not use the 18-digit budget: "0.000123" keeps three
                        // significant digits.
                        if (digits > 0) significant++;
                        if (point) exponent--;
                    }
                    else if (!point) exponent++;
                }
                if (i < b.Length && (b[i] == 'e' || b[i] == 'E'))
                {
                    i++;
                    bool down = false;
                    if (i < b.Length && (b[i] == '-' || b[i] == '+')) { down = b[i] == '-'; i++; }
                    int e = 0;
                    while (i < b.Length && b[i] >= '0' && b[i] <= '9') { e = e * 10 + (b[i] - '0'); i++; }
                    exponent += down ? -e : e;
                }
                // "12.5" gives digits 125 with exponent -1, which is 12.5, and "3e2" gives 300.
                // Text with no digits gives 0.
                double value = exponent == 0 ? digits : exponent > 0 ? digits * Math.Pow(10, exponent) : digits / Math.Pow(10, -exponent);
                return negative ? -value : value;
            }
        }
    }
}
