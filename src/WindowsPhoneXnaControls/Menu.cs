/*
 * Pop-up list of MenuItem buttons, laid out in a row or column around an anchor point and slid
 * into view. ShowMenu enables the menu, shows its items, recomputes the layout and starts a 200 ms
 * slide from one menu height below its final place. The items are children of the menu, so they
 * move with it. Tapping an item raises MenuItemSelected and closes the menu at once, and HideMenu
 * hides the menu and its items without animation. The menu and each item are registered as
 * separate controls with the ControlManager, and the menu itself never consumes a tap.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Input;

namespace WindowsPhoneXnaControls
{	
	public delegate void MenuItemEventHandler(MenuItem control, int commandId);
	
	public class Menu : BaseControl
	{
		private List<MenuItem> m_menuItems;
		public List<MenuItem> MenuItems{ get { return m_menuItems; } }
		private ControlManager m_manager;

		private MenuItem m_menuItemTemplate;

		private Texture2D m_menuBackgroundTexture;
		private string m_menuBackgroundTextureName;
		public Color MenuBackgroundColor { get; set; }

		public int MarginEdge { get; set; }
		public int MarginItem { get; set; }

		public Microsoft.Xna.Framework.Vector2 MenuAnchorPoint { get; set; }
		public Microsoft.Xna.Framework.Vector2 MenuDirection { get; set; }

		private Curve m_menuTransitionCurve;
		private Vector2 m_menuTransitionDirection;

		public int MinimumItemWidth { get; set; }
		public bool IsHorizontal { get; set; }

		public event MenuItemEventHandler MenuItemSelected;
		

		public Menu(Game game, Color menuBackgroundColor, string menuBackgroundTexture, MenuItem menuItemTemplate, BaseControl parent, ControlManager manager) :
			base(game, -1, -1, 0, 0, parent)
		{
			// A smooth curve from (0,0) to (1,1) eases the slide: Evaluate rises from 0 to 1 as
			// progress does.
			m_menuTransitionCurve = new Curve();
			m_menuTransitionCurve.Keys.Add(new CurveKey(0, 0));
			m_menuTransitionCurve.Keys.Add(new CurveKey(1, 1));
			m_menuTransitionCurve.ComputeTangents(CurveTangent.Smooth);
			// Multiplied by (Width, Height) in ShowMenu, this gives a vertical offset of one menu
			// height.
			m_menuTransitionDirection = new Vector2(0, 1);
			MenuAnchorPoint = new Vector2(0, 0);
			MenuDirection = new Vector2(1, 1);
			MarginEdge = 2;
			MarginItem = 2;
			m_menuItems = new List<MenuItem>();
			// The menu starts disabled and hidden, so ControlManager skips it until ShowMenu.
			Enabled = false;
			m_menuItemTemplate = menuItemTemplate;
			MenuBackgroundColor = menuBackgroundColor;
			m_manager = manager;
			m_menuBackgroundTextureName = menuBackgroundTexture;
			IsHorizontal = false;
			MinimumItemWidth = 0;
			Hide();
		}

		protected override void LoadContent()
		{			
			m_menuBackgroundTexture = Game.Content.Load<Texture2D>(m_menuBackgroundTextureName);
			base.LoadContent();
		}

		protected override bool OnClick(Vector2 p)
		{
			// clicking the menu will not do anything, items will be clicked only
			return false;
		}

		public override void Update(GameTime gameTime)
		{
			base.Update(gameTime);
		}

		public override void Draw(GameTime gameTime)
		{
			base.Draw(gameTime);
			Vector2 p = GetScreenPosition(gameTime);
			// Only the background is drawn here; each item draws itself as its own game component.
			GlobalSpriteBatch.Draw(m_menuBackgroundTexture, new Rectangle((int)p.X, (int)p.Y, this.Width, this.Height), MenuBackgroundColor);
		}

		public MenuItem AppendItem(int commandId, string text)
		{
			// Items copy the template's look and have this menu as parent, so their X and Y are
			// menu-local; a new item stays hidden until the next ShowMenu.
			MenuItem item = new MenuItem(Game, m_menuItemTemplate, this);
			item.CommandId = commandId;
			item.Text = text;
			m_manager.AddControl(item);
			m_menuItems.Add(item);
			item.ButtonClicked += new ControlEventHandler(menuItem_ButtonClicked);
			return item;
		}

		void menuItem_ButtonClicked(BaseControl control, Vector2 p)
		{
			MenuItem item = (MenuItem)control;
			if (MenuItemSelected != null)
				MenuItemSelected(item, item.CommandId);

			// Subscribers run before the menu closes.
			HideMenu(m_lastUpdateGameTime);			
		}

		public void HideMenu(TimeSpan currentGameTime)
		{			
			// The immediate Hide leaves the state Hidden, so the next ShowMenu always animates.
			Hide();
			this.Enabled = false;
			foreach (MenuItem item in m_menuItems)
			{
				item.Hide();
			}
		}

		public void ShowMenu(TimeSpan currentGameTime)
		{
			Enabled = true;
			foreach (MenuItem item in m_menuItems)
			{
				// Items become Visible at once and accept taps during the slide, at positions that
				// follow the menu's offset.
				item.Show();
			}
			// Layout must run before Show so the slide offset uses the new height.
			AdjustLayout();
			Show(new Vector2(this.Width, this.Height) * m_menuTransitionDirection, m_menuTransitionCurve, currentGameTime, new TimeSpan(0, 0, 0, 0, 200));
		}

		private void AdjustLayout()
		{
			// Along the stacking axis the edge margin is counted once here and once at the end;
			// across that axis it is counted twice here.
			this.Height = IsHorizontal ? MarginEdge * 2 : MarginEdge;
			this.Width = IsHorizontal ? MarginEdge : MarginEdge * 2;
			int maxItemWidth = 0;
			int maxItemHeight = 0;

			// Vertical example with both margins 2 and items of 50x20 and 70x20: the items land at
			// (2,2) and (2,24), the height grows to 2+22+22=46, and the width becomes 74.
			foreach (MenuItem menuItem in m_menuItems)
			{
				menuItem.FitSizeToText();
				// MinimumItemWidth applies after the item is sized to its text.
				menuItem.Width = Math.Max(MinimumItemWidth, menuItem.Width);
				if (IsHorizontal)
				{
					menuItem.X = this.Width;
					menuItem.Y = MarginEdge;
					this.Width += menuItem.Width;
					this.Width += MarginItem;
					this.Height = Math.Max(menuItem.Height + 2 * MarginEdge, this.Height);
					maxItemHeight = Math.Max(menuItem.Height, maxItemHeight);
				}
				else
				{
					menuItem.X = MarginEdge;
					menuItem.Y = this.Height;
					this.Height += menuItem.Height;
					this.Height += MarginItem;
					this.Width = Math.Max(menuItem.Width + 2 * MarginEdge, this.Width);
					maxItemWidth = Math.Max(menuItem.Width, maxItemWidth);
				}
			}

			if (IsHorizontal)
			{
				foreach(MenuItem menuItem in m_menuItems)
				{
					menuItem.Height = maxItemHeight;
				}

				// Horizontal example with the same items: X is 2 and 54, and the width is
				// 2+50+2+70+2=126; the Height subtraction cancels the end margin added below,
				// leaving 20 plus both edges.
				this.Width -= (m_menuItems.Count > 0) ? MarginItem : 0;
				this.Width += MarginEdge;
				this.Height -= MarginEdge;
			}
			else
			{
				// Every item gets the widest width, 70 in the vertical example.
				foreach (MenuItem menuItem in m_menuItems)
				{
					menuItem.Width = maxItemWidth;
				}

				// This drops the gap after the last item; with the end margin added below, the
				// vertical example ends at 46, and an empty menu ends at 4x4.
				this.Height -= (m_menuItems.Count > 0) ? MarginItem : 0;
			}

			this.Height += MarginEdge;
			// A negative direction puts the menu before the anchor, zero centres it, and a
			// positive one starts it at the anchor; for example, width 74, anchor X 100 and X
			// direction -1 give X 26, relative to the parent.
			if (MenuDirection.X < 0)
				X = (int)(MenuAnchorPoint.X - Width);
			else if (MenuDirection.X == 0)
				X = (int)(MenuAnchorPoint.X - Width / 2);
			else if (MenuDirection.X > 0)
				X = (int)(MenuAnchorPoint.X);
			if (MenuDirection.Y < 0)
				Y = (int)(MenuAnchorPoint.Y - Height);
			else if (MenuDirection.Y == 0)
				Y = (int)(MenuAnchorPoint.Y - Height/2);
			else if (MenuDirection.Y > 0)
				Y = (int)(MenuAnchorPoint.Y);
		}		
	}
}
