/*
 * Stand-in for the phone's Microsoft.Xna.Framework.GamerServices (the Guide), which MonoGame does
 * not have. Message boxes hand on to MonoGame's MessageBox, a real dialog that answers the index of
 * the button clicked (on DesktopGL it blocks until then). There is no marketplace here: the app is
 * always in trial mode and ShowMarketplace sells nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.Xna.Framework.GamerServices
{
    public enum MessageBoxIcon
    {
        None,
        Error,
        Warning,
        Alert
    }

    public static class Guide
    {
        public static bool SimulateTrialMode { get; set; }

        public static bool IsTrialMode
        {
            get { return true; }
        }

        public static bool IsVisible
        {
            get { return Microsoft.Xna.Framework.Input.MessageBox.IsVisible; }
        }

        public static IAsyncResult BeginShowMessageBox(string title, string text, IEnumerable<string> buttons, int focusButton, MessageBoxIcon icon, AsyncCallback callback, object state)
        {
            return Microsoft.Xna.Framework.Input.MessageBox.Show(title, text, buttons.ToArray());
        }

        public static int? EndShowMessageBox(IAsyncResult result)
        {
            return ((Task<int?>)result).Result;
        }

        public static void ShowMarketplace(PlayerIndex player)
        {
            Console.WriteLine("Marketplace: no purchase can be made here");
        }
    }
}
