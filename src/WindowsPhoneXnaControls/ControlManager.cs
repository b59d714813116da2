using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Input;

namespace WindowsPhoneXnaControls
{	
	public class ControlManager
	{
		private List<BaseControl> m_AllControls;
		private Game m_game;
		public ControlManager(Game g)
		{
			m_game = g;
			m_AllControls = new List<BaseControl>();
		}

		public void AddControl(BaseControl c)
		{
			m_AllControls.Add(c);
			m_game.Components.Add(c);
		}

		public bool HandleGesture(GestureSample gs, GameTime gt)
		{
			foreach (BaseControl control in m_AllControls)
			{
				if(control.Enabled == true && control.Visible == true)
					if (control.HandleGesture(gs, gt))
					{
						// one control handled the gesture so we don't want the gesture to be handled elsewhere
						return true;
					}
			}
			// no controls handled the gesture
			return false;
		}
	}
}
