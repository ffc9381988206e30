/*
 * Unity component that owns one StatusView per registered status and lays them out every frame.
 * Initialize records the native fire widget parts and measures the poison-to-fire offset to use as
 * the step between icons. Update hides expired views and places the visible ones one step apart,
 * beginning one step past the fire icon, so gaps close as statuses expire. On destroy it
 * unregisters itself from NativeStatus and destroys its views.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace NativeStatusUI
{
    internal sealed class NativeStatusHost : MonoBehaviour
    {
        private readonly List<StatusView> _views = new();
        private CanvasGroup _fireGroup;
        private Image _fireImage;
        private Image _firePercent;
        private Image _firePercentLerped;
        private RectTransform _fireRect;
        private Vector2 _spacing;

        internal void Initialize(
            CanvasGroup poisonGroup,
            CanvasGroup fireGroup,
            Image fireImage,
            Image firePercent,
            Image firePercentLerped)
        {
            _fireGroup = fireGroup;
            _fireImage = fireImage;
            _firePercent = firePercent;
            _firePercentLerped = firePercentLerped;

            var poisonRect = (RectTransform)poisonGroup.transform;
            _fireRect = (RectTransform)fireGroup.transform;
            // The poison icon's world position is brought into the fire icon's parent space, so
            // the result is the vector from poison to fire; custom icons continue along that same
            // direction.
            var nativeDelta = (Vector2)(_fireRect.localPosition -
                _fireRect.parent.InverseTransformPoint(poisonRect.position));
            _spacing = ResolveSpacing(nativeDelta, _fireRect.rect.size);
        }

        internal void Add(StatusDefinition definition)
        {
            _views.Add(StatusView.Create(
                definition,
                _fireGroup,
                _fireImage,
                _firePercent,
                _firePercentLerped));
        }

        private void Update()
        {
            var now = Time.time;
            var visibleCount = 0;

            foreach (var view in _views)
            {
                if (!view.SetPercent(NativeStatus.GetPercent(view.Definition, now)))
                    continue;

                visibleCount++;
                // The k-th visible view sits at fire + spacing * k; with spacing (80, 0) the
                // second visible view is at fire + (160, 0). Hidden views do not advance the
                // count.
                view.Rect.anchoredPosition = _fireRect.anchoredPosition + _spacing * visibleCount;
            }
        }

        private void OnDestroy()
        {
            NativeStatus.Detach(this);
            foreach (var view in _views)
                view.Dispose();
        }

        /// <summary>
        /// Fallback for when poison and fire coincide: a horizontal step of the icon width, at
        /// least 1 (width 0 gives (1, 0)).
        /// </summary>
        internal static Vector2 ResolveSpacing(Vector2 nativeDelta, Vector2 iconSize) =>
            nativeDelta.sqrMagnitude > Mathf.Epsilon
                ? nativeDelta
                : Vector2.right * Mathf.Max(1f, iconSize.x);
    }
}
