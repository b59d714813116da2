/*
 * Stand-in for the phone's Microsoft.Phone.Tasks and Microsoft.Phone.Marketplace. There is no
 * browser here, so WebBrowserTask.Show writes the URL it opens to standard output.
 */
using System;

namespace Microsoft.Phone.Tasks
{
    public class WebBrowserTask
    {
        public string URL { get; set; }

        public void Show()
        {
            Console.WriteLine("WebBrowserTask: " + URL);
        }
    }
}

namespace Microsoft.Phone.Marketplace
{
}
