// Stand-in for UnityEngine's AssetBundle. It reads the project's placeholder bundle, a text file with one
// asset or node a line ('#' starts a comment; numbers are invariant):
//   node PATH X Y Z [LAYER]            a GameObject at that local position (PATH is parent/child/...)
//   box PATH CX CY CZ SX SY SZ         a BoxCollider on that node
//   clip NAME LENGTH humanoid|generic  an AnimationClip
//   audio NAME                         an AudioClip (silent)
// A root node is a prefab: an asset that gets no messages until it is instantiated.
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        readonly List<Object> assets = new List<Object>();

        /// <summary>The bundle at that path, or null where there is no such file.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            var nodes = new Dictionary<string, GameObject>();
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Split('#')[0].Trim();
                if (line.Length == 0) continue;
                string[] p = line.Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries);
                switch (p[0])
                {
                    case "node":
                        int slash = p[1].LastIndexOf('/');
                        var go = new GameObject(p[1].Substring(slash + 1)) { asset = true };
                        if (slash >= 0) go.transform.SetParent(nodes[p[1].Substring(0, slash)].transform, false);
                        else bundle.assets.Add(go);
                        go.transform.localPosition = V(p, 2);
                        if (p.Length > 5) go.layer = LayerMask.NameToLayer(p[5]);
                        nodes[p[1]] = go;
                        break;
                    case "box":
                        var box = nodes[p[1]].AddComponent<BoxCollider>();
                        box.center = V(p, 2);
                        box.size = V(p, 5);
                        break;
                    case "clip":
                        bundle.assets.Add(new AnimationClip { name = p[1], length = F(p[2]), isHumanMotion = p[3] == "humanoid" });
                        break;
                    case "audio":
                        bundle.assets.Add(new AudioClip { name = p[1] });
                        break;
                }
            }
            return bundle;
        }

        public T[] LoadAllAssets<T>() where T : Object
        {
            var list = new List<T>();
            foreach (Object o in assets) if (o is T) list.Add((T)o);
            return list.ToArray();
        }

        public T LoadAsset<T>(string assetName) where T : Object
        {
            foreach (T o in LoadAllAssets<T>()) if (o.name == assetName) return o;
            return null;
        }

        static float F(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }
        static Vector3 V(string[] p, int i) { return new Vector3(F(p[i]), F(p[i + 1]), F(p[i + 2])); }
    }
}
