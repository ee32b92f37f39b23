using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace MidgardPlus.Content
{
    /// <summary>The tame drawn into the window's picture; dragging with the left button held turns it.</summary>
    internal partial class TamePreview
    {
        private readonly RawImage _image;
        private Character _tame;
        private float _yaw;
        private float _mouseX;

        public TamePreview(RawImage image) { _image = image; }

        /// <summary>Lets the picture go and hides the image.</summary>
        public void Drop()
        {
            _tame = null;
            if (_image == null) { return; }
            _image.texture = null;
            _image.enabled = false;
        }

        /// <summary>Draws the tame, facing the way it was last turned.</summary>
        public void Show(Character tame, int traits)
        {
            _tame = tame;
            Draw();
        }

        /// <summary>While the left button is held, the sideways drag turns the tame and it is drawn again.</summary>
        public void Tick()
        {
            float x = Input.mousePosition.x;
            float moved = x - _mouseX;
            _mouseX = x;
            if (_tame == null || !Input.GetMouseButton(0) || Mathf.Abs(moved) < 0.5f) { return; }
            _yaw -= moved * 0.5f;
            Draw();
        }

        private void Draw()
        {
            if (_tame == null || _image == null) { return; }
            Sprite sprite = RenderManager.Instance.Render(new RenderManager.RenderRequest(_tame.gameObject)
            {
                Rotation = Quaternion.Euler(0f, _yaw, 0f),
                Width = 288,
                Height = 368
            });
            if (sprite == null) { return; }
            _image.texture = sprite.texture;
            _image.enabled = true;
        }

        /// <summary>Each trait's colour, in the order of TameSkillsMath.TraitList: swift, tough, tireless, mighty.</summary>
        public static Color[] TraitColours =
        {
            new Color(0.45f, 0.85f, 1f), new Color(0.78f, 0.78f, 0.84f), new Color(0.55f, 0.95f, 0.45f), new Color(1f, 0.5f, 0.35f)
        };
    }
}
