/*
 * Builds and owns one on-screen copy of the game's fire status widget, given a new icon and tint.
 * Create clones the fire widget next to the original, locates the clone's icon and fill images by
 * their index in the source hierarchy, decodes the PNG into a texture and sprite, and starts the
 * copy hidden. SetPercent then drives visibility and fill each frame, and Dispose destroys the
 * clone, sprite and texture that Create made.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace NativeStatusUI
{
    internal sealed class StatusView : IDisposable
    {
        private readonly GameObject _root;
        private readonly CanvasGroup _group;
        private readonly Image _percent;
        private readonly Image _percentLerped;
        private readonly Sprite _sprite;
        private readonly Texture2D _texture;

        private StatusView(
            StatusDefinition definition,
            GameObject root,
            CanvasGroup group,
            Image percent,
            Image percentLerped,
            Sprite sprite,
            Texture2D texture)
        {
            Definition = definition;
            _root = root;
            _group = group;
            _percent = percent;
            _percentLerped = percentLerped;
            _sprite = sprite;
            _texture = texture;
            Rect = (RectTransform)root.transform;
        }

        internal StatusDefinition Definition { get; }
        internal RectTransform Rect { get; }

        internal static StatusView Create(
            StatusDefinition definition,
            CanvasGroup fireGroup,
            Image fireImage,
            Image firePercent,
            Image firePercentLerped)
        {
            // Cloned under the same parent, so its anchoredPosition shares the fire rect's space
            // that the host offsets from.
            var copy = Object.Instantiate(fireGroup.gameObject, fireGroup.transform.parent);
            copy.name = definition.Id;

            // Passing true includes inactive children; the clone has the same hierarchy, so both
            // arrays list images in the same order, which FindClone relies on.
            var sourceImages = fireGroup.GetComponentsInChildren<Image>(true);
            var cloneImages = copy.GetComponentsInChildren<Image>(true);
            var icon = FindClone(fireImage, sourceImages, cloneImages);
            var percent = FindClone(firePercent, sourceImages, cloneImages);
            var percentLerped = FindClone(firePercentLerped, sourceImages, cloneImages);

            // The 2x2 size is a placeholder; LoadImage resizes the texture to the PNG's
            // dimensions, and its true argument frees the CPU copy after upload.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
            {
                name = definition.Id,
                wrapMode = TextureWrapMode.Clamp
            };

            // On a bad PNG the clone and texture are destroyed before throwing, so no hidden stray
            // widget remains.
            if (!texture.LoadImage(definition.Png, true))
            {
                Object.Destroy(copy);
                Object.Destroy(texture);
                throw new InvalidOperationException($"Native status '{definition.Id}' does not contain a valid PNG.");
            }

            // The sprite covers the whole texture with a centred pivot at 100 pixels per unit.
            var sprite = Sprite.Create(
                texture,
                new Rect(0, 0, texture.width, texture.height),
                new Vector2(.5f, .5f),
                100f);

            icon.sprite = sprite;
            icon.material = fireImage.material;
            icon.color = definition.Color;
            icon.preserveAspect = true;
            percent.color = definition.Color;
            percentLerped.color = definition.Color;

            var group = copy.GetComponent<CanvasGroup>();
            group.alpha = 0f;
            return new(definition, copy, group, percent, percentLerped, sprite, texture);
        }

        internal bool SetPercent(float percent)
        {
            var visible = percent > 0f;
            // Visibility goes through alpha rather than deactivation; any percent of 0 or less
            // hides the view.
            _group.alpha = visible ? 1f : 0f;
            _percent.fillAmount = percent;
            _percentLerped.fillAmount = percent;
            return visible;
        }

        public void Dispose()
        {
            // The root may already be gone with its parent UI; Unity's bool check on an Object is
            // false once it is destroyed.
            if (_root)
                Object.Destroy(_root);
            Object.Destroy(_sprite);
            Object.Destroy(_texture);
        }

        private static Image FindClone(Image source, Image[] sourceImages, Image[] clonedImages)
        {
            // Throws if the source image is not under the fire group or the clone has fewer images
            // than the source.
            var index = Array.IndexOf(sourceImages, source);
            if (index < 0 || index >= clonedImages.Length)
                throw new InvalidOperationException("The native vitals UI hierarchy has changed.");
            return clonedImages[index];
        }
    }
}
