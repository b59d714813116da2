/*
 * Button that opens a drop-down menu and tracks which menu command was last chosen. The
 * constructor builds a Menu parented to the button and registers it with the ControlManager. Taps
 * toggle the menu, and choosing an item updates CurrentSelection and raises SelectionChanged when
 * the command differs.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Input;
using WindowsPhoneXnaControls;

namespace WindowsPhoneXnaControls
{	
	public class ComboButton : Button
	{		
		private Menu m_Menu;

		public Menu ComboMenu
		{
			get { return m_Menu; }			
		}

		public int CurrentSelection { get; set; }
		private ControlManager m_manager;

		public event ControlEventHandler SelectionChanged;
		
		public ComboButton(Game game, string textureEnabled, string textureDisabled, string textureSelected, Color menuBackgroundColor, string menuBackgroundTexture, MenuItem menuItemTemplate,
			int x, int y, int w, int h, BaseControl parent, ControlManager manager) :
			base(game, textureEnabled, textureDisabled, textureSelected, x, y, w, h, parent)
		{
			// -1 stands for no selection yet.
			CurrentSelection = -1;
			m_manager = manager;
			// With this button as parent, the menu's anchor point and items are placed relative to
			// the button's screen position.
			m_Menu = new Menu(game, menuBackgroundColor, menuBackgroundTexture, menuItemTemplate, this, manager);
			m_Menu.MenuItemSelected += new MenuItemEventHandler(m_Menu_MenuItemSelected);
			m_manager.AddControl(m_Menu);
		}

		void m_Menu_MenuItemSelected(MenuItem control, int commandId)
		{
			// Choosing the current command again raises nothing; the event carries a zero position
			// because no tap point reaches this handler.
			if (this.CurrentSelection != commandId)
			{
				this.CurrentSelection = commandId;
				if (this.SelectionChanged != null)
				{
					this.SelectionChanged(this, new Vector2(0, 0));
				}
				
			}
		}

		protected override bool OnClick(Vector2 p)
		{
			// No GameTime reaches OnClick, so the time of the last Update starts the menu's slide.
			if (m_Menu.Visible)
				m_Menu.HideMenu(m_lastUpdateGameTime);
			else
				m_Menu.ShowMenu(m_lastUpdateGameTime);
			// The base call still gives the pressed highlight and raises ButtonClicked.
			return base.OnClick(p);
		}

		public MenuItem AppendItem(int commandId, string text)
		{
			return m_Menu.AppendItem(commandId, text);
		}

		public override void Draw(GameTime gameTime)
		{
			base.Draw(gameTime);
		}
	}
}
