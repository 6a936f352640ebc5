/*
 * Keeps a ripple shader's _AspectRatio property equal to the width-to-height ratio of its UI
 * element. On first use it clones the Graphic's material into an instance for this component and
 * assigns the clone back, so writing the ratio never alters the shared material. The clone is
 * destroyed along with the component. The ratio is written after setup and again whenever the
 * RectTransform's size changes.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SimpleGameFramework
{
    /// <summary>
    /// UI Image のアスペクト比に合わせて、Radial Ripple Shader の UV を補正します。
    /// このコンポーネントを使うマテリアルは、毎フレーム変化しない UI Image ごとのインスタンスを使ってください。
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Graphic))]
    public sealed class UIRadialRippleAspectController : MonoBehaviour
    {
        private const string AspectRatioProperty = "_AspectRatio";

        [SerializeField]
        private Graphic _targetGraphic;

        private Material _runtimeMaterial;

        private void Awake()
        {
            EnsureTargetGraphic();
            CreateRuntimeMaterial();
            // Awake and OnEnable both run the same three steps; the null check in
            // CreateRuntimeMaterial keeps the second call from cloning again.
            ApplyAspectRatio();
        }

        private void OnEnable()
        {
            if (!Application.isPlaying)
            {
                return;
            }

            EnsureTargetGraphic();
            CreateRuntimeMaterial();
            ApplyAspectRatio();
        }

        private void OnRectTransformDimensionsChange()
        {
            if (!Application.isPlaying)
            {
                return;
            }

            ApplyAspectRatio();
        }

        private void OnDestroy()
        {
            if (_runtimeMaterial != null)
            {
                Destroy(_runtimeMaterial);
            }
        }

        private void EnsureTargetGraphic()
        {
            if (_targetGraphic == null)
            {
                _targetGraphic = GetComponent<Graphic>();
            }
        }

        private void CreateRuntimeMaterial()
        {
            if (_runtimeMaterial != null || _targetGraphic == null)
            {
                return;
            }

            Material sharedMaterial = _targetGraphic.material;

            // Without the _AspectRatio property no clone is made, and ApplyAspectRatio then does
            // nothing because _runtimeMaterial stays null.
            if (sharedMaterial == null || !sharedMaterial.HasProperty(AspectRatioProperty))
            {
                Debug.LogWarning(
                    "UIRadialRippleAspectController requires a material using " +
                    "SimpleGameFramework/UI/Radial Ripple.",
                    this);
                return;
            }

            // A copy for each object, so several images that share one material can hold different
            // ratios.
            _runtimeMaterial = new Material(sharedMaterial)
            {
                name = sharedMaterial.name + " (Runtime Instance)"
            };

            _targetGraphic.material = _runtimeMaterial;
        }

        private void ApplyAspectRatio()
        {
            if (_runtimeMaterial == null)
            {
                return;
            }

            RectTransform rectTransform = transform as RectTransform;

            if (rectTransform == null)
            {
                return;
            }

            Rect rect = rectTransform.rect;

            // Height is clamped to avoid dividing by zero: a 200 by 100 rect gives 2, and a rect
            // with zero height gives its width divided by 0.0001.
            float height = Mathf.Max(Mathf.Abs(rect.height), 0.0001f);
            float aspectRatio = Mathf.Abs(rect.width) / height;

            _runtimeMaterial.SetFloat(AspectRatioProperty, aspectRatio);
        }
    }
}
