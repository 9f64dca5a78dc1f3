// Stand-in for Unity's UI (UnityEngine.UI): it renders to the console, a Text's new text as
// "<GameObject name>: <text>".
namespace UnityEngine.UI
{
    public class Slider : MonoBehaviour
    {
        private float _value;
        public float minValue;
        public float maxValue = 1;
        public RectTransform handleRect;
        public float value
        {
            get { return _value; }
            set { _value = System.Math.Clamp(value, minValue, maxValue); }
        }
    }

    public class Image : MonoBehaviour
    {
        public Color color = new Color(1, 1, 1, 1);
    }

    public class Text : MonoBehaviour
    {
        private string _text = "";
        public string text
        {
            get { return _text; }
            set
            {
                if (value == _text) return;
                _text = value;
                Debug.Log(gameObject.name + ": " + value);
            }
        }
    }
}
