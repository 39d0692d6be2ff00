// Stand-in for TextMesh Pro's text component (the text it shows), written from src/'s calls.
using UnityEngine;

namespace TMPro
{
    public class TMP_Text : MonoBehaviour
    {
        [SerializeField] private string m_text = "";
        [SerializeField] private Color m_fontColor = Color.white;

        public string text { get => m_text; set => m_text = value ?? ""; }
        public Color color { get => m_fontColor; set => m_fontColor = value; }
    }
}
