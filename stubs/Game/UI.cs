// Stand-in for Unity's UI button: a component whose child holds its label.
using UnityEngine;

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
    }
}
