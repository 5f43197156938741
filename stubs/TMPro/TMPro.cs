// Stand-in for TextMeshPro: text components hold their text and settings; nothing is drawn.
using UnityEngine.UI;

namespace TMPro
{
	public enum TextAlignmentOptions { TopLeft, Left, MidlineLeft, Center, Right, MidlineRight }

	public enum TextOverflowModes { Overflow, Ellipsis }

	public enum FontStyles { Normal, Bold }

	public class TMP_Text : Graphic
	{
		public string text = "";
		public float fontSize;
		public TextAlignmentOptions alignment;
		public bool enableWordWrapping;
		public bool richText;
		public TextOverflowModes overflowMode;
		public FontStyles fontStyle;
	}

	public class TextMeshProUGUI : TMP_Text
	{
	}

	public class TMP_InputField : Selectable
	{
		public string text = "";
	}
}
