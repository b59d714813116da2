/*
 * Image buttons that draw one of three textures, tinted by state, with optional text, and report
 * taps. A tap sets a selected flag that picks the selected texture and tint. Button's Update
 * clears that flag a few frames later, while ToggleButton keeps it until the next tap and flips it
 * each time. Textures and the font are loaded by asset name in LoadContent, and drawing goes
 * through the shared sprite batch at the control's animated screen position.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WindowsPhoneXnaControls
{
	public class Button : BaseControl
	{
		public Texture2D TextureEnabled { get; set; }
		public Texture2D TextureDisabled { get; set; }
		public Texture2D TextureSelected { get; set; }

		public bool CenterText { get; set; }
		public Vector2 TextOffset { get; set; }
		public SpriteFont TextFont { get; set; }
		public string TextFontName { get; set; }
		public Color TextColor { get; set; }

		public string Text { get; set; }

		public Color TintColorEnabled { get; set; }
		public Color TintColorDisabled { get; set; }
		public Color TintColorSelected { get; set; }

		protected bool m_isSelected = false;
		public event ControlEventHandler ButtonClicked;

		/// <summary>
		/// Asset names are kept until LoadContent loads them; MenuItem copies them from a template.
		/// </summary>
		protected string m_textureEnabled;
		protected string m_textureDisabled;
		protected string m_textureSelected;

		/// <summary>
		/// Counts the updates since the last tap while the button is selected.
		/// </summary>
		protected int m_selectedFrames;

		public Button(Game game, string textureEnabled, string textureDisabled, string textureSelected, int x, int y, int w, int h, BaseControl parent = null) :
			base(game, x, y, w, h, parent)
		{
			m_textureEnabled = textureEnabled;
			m_textureDisabled = textureDisabled;
			m_textureSelected = textureSelected;
			TintColorDisabled = TintColorEnabled = TintColorSelected = Color.White;
		}

		protected override void LoadContent()
		{
			base.LoadContent();
			TextureEnabled = Game.Content.Load<Texture2D>(m_textureEnabled);
			TextureDisabled = Game.Content.Load<Texture2D>(m_textureDisabled);
			TextureSelected = Game.Content.Load<Texture2D>(m_textureSelected);
			
			// A zero width or height means the button takes its size from the enabled texture.
			if(Width == 0 || Height == 0)
			{
				Width = TextureEnabled.Width;
				Height = TextureEnabled.Height;
			}
			if (!string.IsNullOrEmpty(TextFontName))
			{
				TextFont = Game.Content.Load<SpriteFont>(TextFontName);
			}
		}

		/// <summary>
		/// The disabled state wins over the selected state.
		/// </summary>
		private Texture2D GetTextureForCurrentState()
		{
			if(Enabled)
			{
				if (m_isSelected)
				{
					return TextureSelected;
				}
				return TextureEnabled;				
			}
			else
				return TextureDisabled;
		}

		private Color GetTintColorForCurrentState()
		{
			if (Enabled)
			{
				if (m_isSelected)
				{
					return TintColorSelected;
				}
				return TintColorEnabled;
			}
			else
				return TintColorDisabled;
		}

		public override void Draw(GameTime gameTime)
		{
			base.Draw(gameTime);
			Texture2D t = GetTextureForCurrentState();
			Color c = GetTintColorForCurrentState();
			Vector2 p = GetScreenPosition(gameTime);
			GlobalSpriteBatch.Draw(t, new Rectangle((int)p.X, (int)p.Y, this.Width, this.Height), c);
			if (TextFont != null && !string.IsNullOrEmpty(Text))
			{
				if (CenterText)
				{
					Vector2 textSize = TextFont.MeasureString(Text);				
					// This is recomputed on every draw and overwrites any TextOffset set by hand;
					// a 100x40 button with text measuring 60x20 gets an offset of (20,10).
					TextOffset = new Vector2(Width / 2 - textSize.X / 2, Height / 2 - textSize.Y / 2);
				}
				// Disabled text uses the disabled tint instead of TextColor.
				GlobalSpriteBatch.DrawString(TextFont, Text, p + TextOffset, this.Enabled ? TextColor : TintColorDisabled);
			}
		}

		public override void Update(GameTime gameTime)
		{
			base.Update(gameTime);
			if (m_isSelected)
			{
				m_selectedFrames++;
				// The highlight lasts six updates after a tap: the counter is 1 after the first
				// update, and the flag clears once it passes 5.
				if (m_selectedFrames > 5)
				{
					m_isSelected = false;
					m_selectedFrames = 0;
				}
			}
		}

		protected override bool OnClick(Vector2 p)
		{
			m_isSelected = true;
			m_selectedFrames = 0;
			if (ButtonClicked != null)
				ButtonClicked(this, p);
			// Returning true makes ControlManager stop offering the gesture to later controls.
			return true;
		}
	}


	public class ToggleButton : Button
	{
		public bool IsSelected
		{
			get { return m_isSelected; }
			set { m_isSelected = value; }
		}

		public event ControlEventHandler SelectionChanged;

		public ToggleButton(Game game, string textureEnabled, string textureDisabled, string textureSelected, int x, int y, int w, int h, BaseControl parent = null) :
			base(game, textureEnabled, textureDisabled, textureSelected, x, y, w, h, parent)
		{ }

		public override void Update(GameTime gameTime)
		{
			// Resetting the counter before Button.Update keeps it from passing 5, so the selected
			// state persists.
			m_selectedFrames = 0;
			base.Update(gameTime);
		}

		protected override bool OnClick(Vector2 p)
		{
			// This does not call Button.OnClick, so ButtonClicked is never raised; listeners use
			// SelectionChanged and read IsSelected.
			IsSelected ^= true;
			if (SelectionChanged != null)
				SelectionChanged(this, p);
			return true;
		}
	}


}
