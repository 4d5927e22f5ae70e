// Stand-in for TextMesh Pro's text component: it keeps its text and draws nothing.
using UnityEngine;

namespace TMPro
{
    public class TMP_Text : MonoBehaviour
    {
        public string text { get; set; }
    }
}
