/*
 * A ColorGradient read from a texture: the first row of pixels, read once, spans 0 to 1. Values
 * past the ends are clamped, and NaN (a strobe divided by a zero maximum in silence) counts as 0.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace StrobeTuner
{
    class TextureGradient : ColorGradient
    {
        private Color[] m_colors;

        public TextureGradient(Texture2D texture)
        {
            m_colors = new Color[texture.Width];
            texture.GetData<Color>(0, new Rectangle(0, 0, texture.Width, 1), m_colors, 0, texture.Width);
        }

        public override Color GetColor(double value)
        {
            if (double.IsNaN(value))
            {
                value = 0;
            }
            value = Math.Min(1.0, Math.Max(0.0, value));
            return m_colors[(int)(value * (m_colors.Length - 1))];
        }
    }
}
