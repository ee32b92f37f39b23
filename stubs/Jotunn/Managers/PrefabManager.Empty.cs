// Stand-in for Jotunn's PrefabManager making a new prefab: a networked (persistent) object under the name, kept
// inactive out of the world, with a blank mesh and a box when asked; and the crafting piece category's name.
using UnityEngine;

namespace Jotunn.Managers
{
    public partial class PrefabManager
    {
        public GameObject CreateEmptyPrefab(string name, bool addMesh = true)
        {
            GameObject blank = new GameObject(name);
            blank.SetActive(false);
            blank.AddComponent<ZNetView>().m_persistent = true;
            if (addMesh)
            {
                blank.AddComponent<MeshFilter>();
                blank.AddComponent<MeshRenderer>();
                blank.AddComponent<BoxCollider>();
            }
            GameObject prefab = CreateClonedPrefab(name, blank);
            Object.DestroyImmediate(blank);
            prefab.SetActive(true);
            return prefab;
        }
    }
}

namespace Jotunn.Configs
{
    public static partial class PieceCategories
    {
        public const string Crafting = "Crafting";
    }
}
