// Stand-in for the game's kerbal (AssetBase.GetPrefab("kerbalMale")): a blank placeholder, not the
// game's art. A box of a body skinned to a spine, a head with the jaw and lip bones where a mouth
// would have them, a helmet and visor, a grey body texture and an animator's two parameters, the
// helmet on.
using System.Linq;
using UnityEngine;

/// <summary>
/// Prefab builds the placeholder on first use and caches it in a static field. It then removes
/// every object rooted at it from Engine.Objects, so the frame loop neither lists it among Roots
/// nor steps its behaviours; later calls return the cached object. In the body, vertices above y
/// 0.5 are weighted wholly to the neck and the rest to the spine (the box spans y 0 to 0.65).
/// </summary>
static class Kerbal
{
    static GameObject prefab;

    // Made once, and kept out of the scene as a prefab is.
    public static GameObject Prefab
    {
        get
        {
            if (prefab != null) return prefab;
            prefab = Make();
            Engine.Objects.RemoveAll(g => g.transform.root == prefab.transform);
            return prefab;
        }
    }

    static GameObject Make()
    {
        var kerbal = new GameObject("kerbalMale");
        var face = kerbal.AddComponent<Animator>();
        face.parameters = new[]
        {
            new AnimatorControllerParameter { name = "Expression", type = AnimatorControllerParameterType.Float },
            new AnimatorControllerParameter { name = "hasHelmet", type = AnimatorControllerParameterType.Bool },
        };
        // Kerbals in flight wear their helmets.
        face.SetBool(Animator.StringToHash("hasHelmet"), true);
        kerbal.AddComponent<Collider>();
        kerbal.AddComponent<Rigidbody>();

        var spine = Bone("spine", kerbal.transform, 0f, 0.3f, 0f);
        var neck = Bone("neck", spine, 0f, 0.3f, 0f);
        var head = Bone("head", neck, 0f, 0.05f, 0f);
        var upper = Bone("bn_upperJaw01", head, 0f, 0.05f, 0.02f);
        Bone("bn_l_mouthUp_a01", upper, -0.02f, -0.02f, 0.08f);
        Bone("bn_r_mouthUp_a01", upper, 0.02f, -0.02f, 0.08f);
        Bone("bn_l_mouthCorner01", upper, -0.04f, -0.03f, 0.07f);
        Bone("bn_r_mouthCorner01", upper, 0.04f, -0.03f, 0.07f);
        var lower = Bone("bn_lowerJaw01", head, 0f, 0.03f, 0f);
        Bone("bn_l_mouthLow_a01", lower, -0.02f, -0.02f, 0.09f);
        Bone("bn_r_mouthLow_a01", lower, 0.02f, -0.02f, 0.09f);
        Bone("bn_l_mouthLowMid_a01", lower, 0f, -0.025f, 0.095f);

        var grey = new Texture2D(8, 8) { name = "grey" };
        grey.SetPixels32(Enumerable.Range(0, 64).Select(i => (byte)(i % 2 == 0 ? 200 : 90)).Select(v => new Color32(v, v, v, 255)).ToArray());
        var skin = new Texture2D(4, 4) { name = "skin" };

        var body = new GameObject("body01").AddComponent<SkinnedMeshRenderer>();
        body.transform.SetParent(kerbal.transform, false);
        var bones = new[] { spine, neck, head };
        body.bones = bones;
        body.rootBone = spine;
        body.sharedMesh = Box("body", 0.5f, 0.65f, 0.35f, new Vector3(0, 0.325f, 0));
        body.sharedMesh.boneWeights = body.sharedMesh.vertices.Select(v => new BoneWeight { boneIndex0 = v.y > 0.5f ? 1 : 0, weight0 = 1f }).ToArray();
        body.sharedMesh.bindposes = bones.Select(b => b.worldToLocalMatrix * body.transform.localToWorldMatrix).ToArray();
        body.sharedMaterials = new[] { Dressed("body", grey) };

        Shape("face", head, Box("face", 0.3f, 0.3f, 0.3f, new Vector3(0, 0.1f, 0.02f)), Dressed("head", skin));
        Shape("collar", neck, Box("collar", 0.3f, 0.05f, 0.3f, Vector3.zero), Dressed("collar", grey));
        Shape("helmet", head, Box("helmet", 0.45f, 0.45f, 0.45f, new Vector3(0, 0.1f, 0)), Dressed("helmet", grey));
        Shape("visor", head, Box("visor", 0.35f, 0.2f, 0.05f, new Vector3(0, 0.1f, 0.2f)), Dressed("visor", grey));
        var lamp = new GameObject("lamp").AddComponent<Light>();
        lamp.transform.SetParent(head, false);
        return kerbal;
    }

    static Transform Bone(string name, Transform parent, float x, float y, float z)
    {
        var bone = new GameObject(name).transform;
        bone.SetParent(parent, false);
        bone.localPosition = new Vector3(x, y, z);
        return bone;
    }

    static Material Dressed(string name, Texture picture)
    {
        return new Material(Shader.Find("KSP/Specular")) { name = name, mainTexture = picture };
    }

    static Mesh Box(string name, float width, float height, float depth, Vector3 centre)
    {
        var mesh = new Mesh { name = name };
        foreach (int x in new[] { -1, 1 })
            foreach (int y in new[] { -1, 1 })
                foreach (int z in new[] { -1, 1 }) mesh.vertices.Add(centre + new Vector3(x * width, y * height, z * depth) * 0.5f);
        mesh.RecalculateBounds();
        return mesh;
    }

    static void Shape(string name, Transform parent, Mesh mesh, Material material)
    {
        var g = new GameObject(name);
        g.transform.SetParent(parent, false);
        g.AddComponent<MeshFilter>().sharedMesh = mesh;
        g.AddComponent<MeshRenderer>().sharedMaterials = new[] { material };
    }
}
