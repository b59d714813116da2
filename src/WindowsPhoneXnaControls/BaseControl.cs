/*
 * Base for touch controls that are drawn as XNA game components. Each control has a size and a
 * position relative to an optional parent, plus a transition state that slides it in or out over
 * time. The animated Show and Hide start a timed transition, Update advances its progress from the
 * game clock and ends it, and GetScreenPosition turns that progress into an offset added to the
 * chained parent positions. HandleGesture checks whether a tap falls inside that screen rectangle
 * and passes hits to the subclass's OnClick, whose true result marks the gesture as consumed.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Input;

namespace WindowsPhoneXnaControls
{
	public delegate void ControlEventHandler(BaseControl control, Vector2 p);

	public abstract class BaseControl : DrawableGameComponent
	{
		/// <summary>
		/// Shared by every control's Draw, so it must be assigned before any control is drawn, and
		/// SpriteBatch requires Begin to have been called first.
		/// </summary>
		public static SpriteBatch GlobalSpriteBatch;
		
		public int X { get; set; }
		public int Y { get; set; }
		public int Width { get; set; }
		public int Height { get; set; }
		public Vector2 Position
		{
			get { return new Vector2(X, Y); }
			set { X = (int)value.X; Y = (int)value.Y; }
		}
		public BaseControl ParentControl { get; set; }

		/// <summary>
		/// Transition data set by the animated Show and Hide: start time, length, easing curve,
		/// full offset in pixels, and the progress from 0 to 1 last computed by Update.
		/// </summary>
		protected TimeSpan m_transitionStart;
		protected TimeSpan m_transitionDuration;
		protected Curve m_transitionCurve;
		protected Vector2 m_transitionOffset;
		protected double m_transitionProgress;

				
		public enum TransitionStateTypes
		{
			Visible,
			Hidden,
			Showing,
			Hiding,
		}

		public enum TransitionTypes
		{
			None,
			Resize
		}

		/// <summary>
		/// Defaults to Visible, the enum's first member, so an animated Show on a new control only
		/// sets Visible and does not slide unless Hide was called first.
		/// </summary>
		public TransitionStateTypes TransitionState { get; set; }
		public TransitionTypes TransitionType { get; set; }

		// timestamp from last call to update. Used in event handlers where no gamestate timestamp is available, e.g. button press event handler
		protected TimeSpan m_lastUpdateGameTime = new TimeSpan(0, 0, 0);

		protected BaseControl(Game game, int x, int y, int w, int h, BaseControl parent)
			: base(game)
		{
			X = x;
			Y = y;
			Width = w;
			Height = h;
			ParentControl = parent;
		}

		public virtual bool HandleGesture(GestureSample gs, GameTime gt)
		{
			// Hidden controls and controls in the middle of a transition ignore all gestures.
			if (TransitionState != TransitionStateTypes.Visible)
				return false;
			if (gs.GestureType == GestureType.Tap)
			{
				Vector2 p = GetScreenPosition(gt);
				// The comparisons are strict, so a tap exactly on an edge misses: a control at
				// (10,10) that is 50 wide accepts X only between 10 and 60, exclusive.
				if (gs.Position.X > p.X && gs.Position.Y > p.Y && gs.Position.X < p.X + this.Width && gs.Position.Y < p.Y + this.Height)
				{
					return OnClick(gs.Position);
				}
			}
			return false;
		}

		protected override void OnVisibleChanged(object sender, EventArgs args)
		{
			base.OnVisibleChanged(sender, args);
		}
		
		public override void Update(GameTime gameTime)
		{
			m_lastUpdateGameTime = gameTime.TotalGameTime;
			if (this.TransitionState == TransitionStateTypes.Showing || this.TransitionState == TransitionStateTypes.Hiding)
			{
				// Example: start at 1.0 s, duration 200 ms and current time 1.1 s give progress
				// 0.5; once progress reaches 1 it is clamped and the state settles.
				m_transitionProgress = (gameTime.TotalGameTime - m_transitionStart).TotalMilliseconds / m_transitionDuration.TotalMilliseconds;
				if (m_transitionProgress >= 1)
				{
					m_transitionProgress = 1;
					if (this.TransitionState == TransitionStateTypes.Showing)
						this.TransitionState = TransitionStateTypes.Visible;
					else
					{
						this.TransitionState = TransitionStateTypes.Hidden;
						// Visible stays true during Hiding so the control keeps drawing until the
						// slide ends.
						this.Visible = false;
					}
				}
			}
			base.Update(gameTime);
		}

		protected abstract bool OnClick(Vector2 p);

		protected Vector2 GetScreenPosition(GameTime gt)
		{
			if (TransitionState == TransitionStateTypes.Showing)
			{
				// While showing, the offset shrinks from full to none as the curve goes from 0 to
				// 1; if the curve returns 0.25, three quarters of the offset remains.
				return this.Position + ((ParentControl == null) ? new Vector2(0, 0) : ParentControl.GetScreenPosition(gt)) + m_transitionOffset * (float)(1 - m_transitionCurve.Evaluate((float)m_transitionProgress));
			}
			else if (TransitionState == TransitionStateTypes.Hiding)
			{
				// While hiding, the same offset grows from none to full.
				return this.Position + ((ParentControl == null) ? new Vector2(0, 0) : ParentControl.GetScreenPosition(gt)) + m_transitionOffset * m_transitionCurve.Evaluate((float)m_transitionProgress);
			}
			// The recursion through ParentControl makes X and Y relative to the parent's
			// on-screen, possibly animated, position.
			return this.Position + ((ParentControl == null) ? new Vector2(0, 0) : ParentControl.GetScreenPosition(gt));
		}

		public void Show()
		{
			this.Visible = true;
			TransitionState = TransitionStateTypes.Visible;
		}

		public void Show(Vector2 startPos, Curve transitionCurve, TimeSpan gt, TimeSpan duration)
		{
			this.Visible = true;
			// Only a hidden or hiding control starts a new slide; one restarted from Hiding begins
			// again from the full start offset on the next Update.
			if (this.TransitionState == TransitionStateTypes.Hidden || this.TransitionState == TransitionStateTypes.Hiding)
			{
				m_transitionStart = gt;
				TransitionState = TransitionStateTypes.Showing;
				m_transitionDuration = duration;
				m_transitionCurve = transitionCurve;
				m_transitionOffset = startPos;
			}
		}

		public void Hide()
		{
			this.Visible = false;
			TransitionState = TransitionStateTypes.Hidden;
		}

		public void Hide(Vector2 endPos, Curve transitionCurve, TimeSpan gt, TimeSpan duration)
		{
			// A hidden or already hiding control is left unchanged.
			if (this.TransitionState == TransitionStateTypes.Showing || this.TransitionState == TransitionStateTypes.Visible)
			{
				this.Visible = true;
				m_transitionStart = gt;
				TransitionState = TransitionStateTypes.Hiding;
				m_transitionDuration = duration;
				m_transitionCurve = transitionCurve;
				m_transitionOffset = endPos;
			}
		}  
	}
}
