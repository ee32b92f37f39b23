// Stand-in for Jotunn's Jotunn.Managers.RenderManager: renders a prefab to an icon; there is no renderer here,
// so the icon is a blank sprite of the size asked for.
using UnityEngine;

namespace Jotunn.Managers
{
    public partial class RenderManager
    {
        private static RenderManager _instance;
        public static RenderManager Instance => _instance ??= new RenderManager();

        public static readonly Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);

        public Sprite Render(RenderRequest request)
        {
            if (request?.Target == null) return null;
            Texture2D texture = new Texture2D(request.Width, request.Height);
            return Sprite.Create(texture, new Rect(0, 0, request.Width, request.Height), new Vector2(0.5f, 0.5f));
        }

        public partial class RenderRequest
        {
            public GameObject Target { get; }
            public Quaternion Rotation = Quaternion.identity;
            public int Width = 128;
            public int Height = 128;

            public RenderRequest(GameObject target) { Target = target; }
        }
    }
}
