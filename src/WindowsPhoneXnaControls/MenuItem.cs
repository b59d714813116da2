/*
 * Menu entry button that carries a command number and sizes itself to its text. Items start
 * invisible. The template constructor copies a styled prototype's asset names, textures, font and
 * colors so a Menu can create matching items.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using WindowsPhoneXnaControls;

namespace WindowsPhoneXnaControls
{	
	public class MenuItem : Button
	{
		public int CommandId { get; set; }

		public MenuItem(Game game, string textureEnabled, string textureDisabled, string textureSelected, BaseControl parent = null) :
			base(game, textureEnabled, textureDisabled, textureSelected, 0, 0, 0, 0, parent)
		{
			this.Visible = false;
		}

		public MenuItem(Game game, MenuItem template, BaseControl parent = null) :
			base(game, template.m_textureEnabled, template.m_textureDisabled, template.m_textureSelected, 0, 0, 0, 0, parent)
		{
			this.Visible = false;
			CenterText = template.CenterText;
			TextColor = template.TextColor;
			// Copying the loaded font lets FitSizeToText measure before this item loads its own;
			// if TextFontName is set, LoadContent loads the font again.
			TextFont = template.TextFont;
			TextFontName = template.TextFontName;
			TextOffset = template.TextOffset;
			// Textures are copied too, although LoadContent reloads all three from the copied
			// names.
			TextureDisabled = template.TextureDisabled;
			TextureEnabled = template.TextureEnabled;
			TextureSelected = template.TextureSelected;
			TintColorDisabled = template.TintColorDisabled;
			TintColorEnabled = template.TintColorEnabled;
			TintColorSelected = template.TintColorSelected;
		}

		public void FitSizeToText()
		{
			// Without a font the size is left unchanged: it may still be the zero size from the
			// constructor or the texture size set by LoadContent.
			if (TextFont != null)
			{
				Vector2 sizeOfText = TextFont.MeasureString(this.Text);
				// No padding is added, since the Menu layout supplies the margins, and fractions
				// are truncated, so text 63.7 wide gives a width of 63.
				this.Width = (int)sizeOfText.X;
				this.Height = (int)sizeOfText.Y;
			}
		}
	}
}
