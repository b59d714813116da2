/*
 * Holds the tuner's user-facing text as static string fields, so any code can read or replace a
 * label by name. It covers the trial notice, button captions, tuning-mode names and help text.
 */
namespace StrobeTuner
{
    public class StrobeTunerStrings
    {
        // StrobeTuner strings
        public static string TrialMessageTitle = "StrobeTuner Trial";
        /// <summary>
        /// The {0} placeholder takes the launch count through a composite format call; the
        /// two-minute and 15-launch limits here are only wording.
        /// </summary>
        public static string TrialMessageText = "Thanks for trying StrobeTuner! The free trial times out after two minutes and can be launched up to 15 times.\r\n\r\nYou have launched StrobeTuner {0} times.\r\n\r\nPlease purchase the full version to remove these limits.";
        public static string OK = "OK";
        public static string Next = "Next";
        public static string Buy = "Buy";
        public static string Exit = "Exit";
        public static string Close = "Close";
        public static string Auto = "auto";
        public static string OctaveUp = "8va";
        public static string OctaveDown = "8vb";
        /// <summary>
        /// Short temperament labels; EqualLong and JustLong hold the spelled-out forms of the same
        /// two modes.
        /// </summary>
        public static string Equal = "equal";
        public static string Just = "just";
        public static string EqualLong = "equal temperament";
        public static string JustLong = "just intonation";
        public static string HelpMessageTitle = "StrobeTuner V1.1";
        /// <summary>
        /// An array with a single help text.
        /// </summary>
        public static string[] HelpMessageTexts = new string[] {
            "If you are sharp or flat, the blue strobe display will drift right or left and the bars below the strobe will indicate how far off you are.\r\n\r\nSee online help for detail:\r\nhttp://tuner-help.example\r\nTech support email:\r\nsupport@tuner-help.example"
        };
        public static string OnlineHelp = "Online Help";
        /// <summary>
        /// Address paired with the OnlineHelp caption.
        /// </summary>
        public static string OnlineHelpUrl = "http://tuner-help.example/help.html";
    }
}
