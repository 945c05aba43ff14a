// Stand-in for the game's text localizer, which writes a text's string-table entry into it every frame.
using TMPro;
using UnityEngine;

namespace Localization
{
    public class LocalizedText : MonoBehaviour
    {
        public uint TextId { get; set; }

        public void UpdateText()
        {
            TextMeshPro label = GetComponent<TextMeshPro>();
            if (enabled && label != null)
            {
                label.text = Text.Get(TextId);
            }
        }
    }
}
