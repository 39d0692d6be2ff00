// Stand-in for TextMesh Pro's text component (the text it shows), written from src/'s calls.
using UnityEngine;

namespace TMPro
{
    public class TMP_Text : MonoBehaviour
    {
        private string m_text = "";

        public string text { get => m_text; set => m_text = value ?? ""; }
    }
}
