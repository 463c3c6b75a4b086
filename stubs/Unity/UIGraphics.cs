// Stand-in for Unity's UI components (UnityEngine.UI.Graphic, Image, LayoutElement): nothing is drawn or
// laid out; they hold their values on their GameObject's RectTransform.
namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : MonoBehaviour
    {
        private const string DefaultShader = "UI/Default";
        private static Material _defaultMaterial;

        private Material _material;

        public RectTransform rectTransform => transform as RectTransform;

        public virtual Color color { get; set; } = Color.white;

        public virtual bool raycastTarget { get; set; } = true;

        /// <summary>The material given, or the shared default UI material while none is.</summary>
        public virtual Material material
        {
            get => _material != null ? _material : DefaultMaterial;
            set => _material = value;
        }

        private static Material DefaultMaterial
        {
            get
            {
                if (_defaultMaterial == null)
                {
                    _defaultMaterial = new Material(Shader.Find(DefaultShader)) { name = "Default UI Material" };
                }

                return _defaultMaterial;
            }
        }
    }

    public class Image : Graphic
    {
        private float _fillAmount = 1f;

        public Sprite sprite { get; set; }

        public bool preserveAspect { get; set; }

        /// <summary>Kept between 0 and 1, as in Unity.</summary>
        public float fillAmount
        {
            get => _fillAmount;
            set => _fillAmount = Mathf.Clamp01(value);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : MonoBehaviour
    {
        public virtual bool ignoreLayout { get; set; }
    }
}
