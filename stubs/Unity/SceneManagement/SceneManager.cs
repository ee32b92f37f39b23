// Stand-in for the Unity engine's UnityEngine.SceneManagement namespace: the scene manager; the stand-in has one scene (Scene, in GameObject.cs).
namespace UnityEngine.SceneManagement
{
    public static partial class SceneManager
    {
    }
}
