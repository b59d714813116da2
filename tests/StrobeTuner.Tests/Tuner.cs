/*
 * Launches the tuner as a user does, one process a launch, with the microphone stand-in hearing a
 * tone that Tone writes, and uses it through the mouse and Escape (the touch-screen and Back-key
 * stand-ins) with xdotool. What it keeps is read from its isolated store under its own HOME, what
 * it draws from a picture of its window, and what it opens from its standard output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Xna.Framework;

namespace StrobeTuner.Tests
{
    class Tuner : IDisposable
    {
        private static readonly string s_program = Path.Combine(AppContext.BaseDirectory, "StrobeTuner.dll");
        private Process m_process;
        private StringBuilder m_output = new StringBuilder();
        public string Home { get; set; }
        /// <summary>
        /// The tuner's window as it is now: SDL may make it anew.
        /// </summary>
        public string Window
        {
            get { return FindWindow("StrobeTuner")[0]; }
        }

        /// <summary>
        /// Launches the tuner with what the launches before it in this HOME kept, a new install
        /// when home is null.
        /// </summary>
        public Tuner(string home = null)
        {
            Tone.Start();
            Home = home ?? Directory.CreateTempSubdirectory("strobetuner").FullName;
            ProcessStartInfo start = new ProcessStartInfo("dotnet", new[] { s_program }) { RedirectStandardOutput = true };
            start.Environment["HOME"] = Home;
            m_process = Process.Start(start);
            m_process.OutputDataReceived += (sender, e) => { lock (m_output) { m_output.AppendLine(e.Data); } };
            m_process.BeginOutputReadLine();
            string[] window;
            Stopwatch started = Stopwatch.StartNew();
            // the window opens at another size before the game sets its back buffer
            while ((window = FindWindow("StrobeTuner")) == null || window[1] != "480" || window[2] != "800")
            {
                if (started.Elapsed > TimeSpan.FromSeconds(30))
                {
                    throw new TimeoutException("the tuner's window did not open");
                }
                Thread.Sleep(100);
            }
            // and may make it anew once more as it starts
            Thread.Sleep(1500);
            string id = Window;
            Run("xdotool windowmove " + id + " 0 0 windowfocus " + id);
            Thread.Sleep(500);
        }

        /// <summary>
        /// A new install whose state.xml holds these attributes, written by a first launch.
        /// </summary>
        public static Tuner Installed(string state)
        {
            string home;
            using (Tuner first = new Tuner())
            {
                first.Quit();
                home = first.Home;
                first.Home = null;
            }
            File.WriteAllText(StateFile(home), "<?xml version=\"1.0\" encoding=\"utf-8\"?><StrobeTunerSettings " + state + " />");
            return new Tuner(home);
        }

        public void Dispose()
        {
            if (!m_process.HasExited)
            {
                m_process.Kill();
            }
            m_process.WaitForExit(5000);
            if (Home != null)
            {
                Directory.Delete(Home, true);
            }
        }

        public string Output
        {
            get { lock (m_output) { return m_output.ToString(); } }
        }

        public bool WaitForExit(int milliseconds)
        {
            return m_process.WaitForExit(milliseconds);
        }

        /// <summary>
        /// Quits through Back, as the user does, and waits for the tuner to end.
        /// </summary>
        public void Quit()
        {
            Back();
            if (!WaitForExit(5000))
            {
                throw new Exception("Back did not quit");
            }
        }

        /// <summary>
        /// The left button pressed at the first point, moved through the others and let go at the
        /// last, a few frames apart: the game reads the mouse once a frame, and its software
        /// rendering makes frames slow. While the button is down the tuner holds the pointer, which
        /// then moves only by relative steps.
        /// </summary>
        public void Touch(params Point[] path)
        {
            StringBuilder command = new StringBuilder("xdotool mousemove " + path[0].X + " " + path[0].Y + " sleep 0.2 mousedown 1 sleep 0.2");
            for (int i = 1; i < path.Length; i++)
            {
                command.Append(" mousemove_relative -- " + (path[i].X - path[i - 1].X) + " " + (path[i].Y - path[i - 1].Y) + " sleep 0.15");
            }
            Run(command + " mouseup 1");
            Thread.Sleep(600);
        }

        /// <summary>
        /// A quick vertical stroke, let go in the frame it moves in.
        /// </summary>
        public void Flick(int x, int y, int dy)
        {
            Run("xdotool mousemove " + x + " " + y + " sleep 0.2 mousedown 1 sleep 0.2 mousemove_relative -- 0 " + dy + " mouseup 1");
            Thread.Sleep(600);
        }

        public void Tap(int x, int y)
        {
            Touch(new Point(x, y));
        }

        public void Back()
        {
            // with no window manager the keys go to the window under the pointer
            Run("xdotool mousemove 475 5 windowfocus " + Window + " keydown Escape sleep 0.3 keyup Escape");
            Thread.Sleep(600);
        }

        /// <summary>
        /// The colours that the window shows now, row by row, from xwd's dump of it: a header
        /// whose size, colour count, bits per pixel and line length are big-endian words, the
        /// colour map, then the pixels, blue, green and red first on this server.
        /// </summary>
        public static Color[] Screen(string window, out int width)
        {
            byte[] dump = RunBytes("xwd -silent -id " + window);
            Func<int, int> word = offset => (dump[offset] << 24) | (dump[offset + 1] << 16) | (dump[offset + 2] << 8) | dump[offset + 3];
            width = word(16);
            int bytesPerPixel = word(44) / 8, bytesPerLine = word(48);
            int start = word(0) + 12 * word(76);
            Color[] pixels = new Color[width * word(20)];
            for (int i = 0; i < pixels.Length; i++)
            {
                int p = start + (i / width) * bytesPerLine + (i % width) * bytesPerPixel;
                pixels[i] = new Color(dump[p + 2], dump[p + 1], dump[p]);
            }
            return pixels;
        }

        public Color[] Screen()
        {
            return Screen(Window, out int width);
        }

        private static string StateFile(string home)
        {
            return Directory.GetFiles(home, "state.xml", SearchOption.AllDirectories).Single();
        }

        /// <summary>
        /// The attribute of state.xml as the tuner last wrote it.
        /// </summary>
        public string Saved(string attribute)
        {
            return WhenWritten(() => XElement.Load(StateFile(Home)).Attribute(attribute).Value);
        }

        /// <summary>
        /// The application setting as the tuner last wrote it.
        /// </summary>
        public string Setting(string key)
        {
            string file = Directory.GetFiles(Home, "ApplicationSettings.txt", SearchOption.AllDirectories).Single();
            return WhenWritten(() => File.ReadAllLines(file)).Select(line => line.Split('\t')).Single(words => words[0] == key)[2];
        }

        /// <summary>
        /// Reads a file of the tuner's once it is not writing it: it holds the file locked while it
        /// writes.
        /// </summary>
        private static T WhenWritten<T>(Func<T> read)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return read();
                }
                catch (IOException) when (attempt < 20)
                {
                    Thread.Sleep(50);
                }
            }
        }

        /// <summary>
        /// Clicks, as a user would, the given buttons of the message boxes with this title, one
        /// box after the other, each once it shows.
        /// </summary>
        public static Thread Answer(string title, params int[] buttons)
        {
            Thread thread = new Thread(() =>
            {
                foreach (int button in buttons)
                {
                    string[] window;
                    while ((window = FindWindow(title)) == null)
                    {
                        Thread.Sleep(100);
                    }
                    Thread.Sleep(300);
                    Click(window, button);
                    while (FindWindow(title) != null)
                    {
                        Thread.Sleep(100);
                    }
                }
            }) { IsBackground = true };
            thread.Start();
            return thread;
        }

        /// <summary>
        /// The id, width, height, x and y of the top-level window with this title, or null.
        /// </summary>
        private static string[] FindWindow(string title)
        {
            foreach (string line in Run("xwininfo -root -children").Split('\n'))
            {
                if (line.Contains("\"" + title + "\":"))
                {
                    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    return new[] { words[0] }.Concat(words[words.Length - 2].Split('x', '+')).ToArray();
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the dialog's buttons in a picture of it: the lowest row that is not background is
        /// the buttons' lower edge, and just above it each run of other pixels is one button.
        /// </summary>
        private static void Click(string[] window, int button)
        {
            Color[] dialog = Screen(window[0], out int width);
            Func<int, bool> background = i => Math.Abs(dialog[i].R - dialog[dialog.Length - 3 * width + 3].R) <= 8;
            int bottom = dialog.Length / width - 1;
            while (Enumerable.Range(bottom * width, width).All(background))
            {
                bottom--;
            }
            int row = (bottom - 2) * width, runs = 0;
            for (int x = 1; x < width; x++)
            {
                if (!background(row + x) && background(row + x - 1) && runs++ == button)
                {
                    int end = x;
                    while (!background(row + end))
                    {
                        end++;
                    }
                    Run("xdotool mousemove " + (int.Parse(window[3]) + (x + end) / 2) + " " + (int.Parse(window[4]) + bottom - 8) + " click 1");
                    return;
                }
            }
        }

        private static string Run(string command)
        {
            return Encoding.UTF8.GetString(RunBytes(command));
        }

        [DllImport("libc", EntryPoint = "system")]
        private static extern int System(string command);

        /// <summary>
        /// The command's output, through a file: a pipe would stay open in the message box, which
        /// SDL forks from the tuner. libc's system waits for the command itself, as Process, which
        /// waits for SIGCHLD, at times does not see the end of such a short command.
        /// </summary>
        private static byte[] RunBytes(string command)
        {
            string output = Path.GetTempFileName();
            System(command + " > " + output);
            byte[] bytes = File.ReadAllBytes(output);
            File.Delete(output);
            return bytes;
        }
    }

    /// <summary>
    /// Writes a sine of Frequency Hz (0 for silence) as raw S16_LE mono 16000 Hz into the FIFO that
    /// the microphone stand-in reads, for as long as the tests run.
    /// </summary>
    static class Tone
    {
        public static volatile int Frequency = 264;
        private static Thread s_writer;

        public static void Start()
        {
            if (s_writer != null)
            {
                return;
            }
            string path = Environment.GetEnvironmentVariable("STROBETUNER_TONE") ?? "/tmp/strobetuner-tone";
            if (!File.Exists(path))
            {
                Process.Start("mkfifo", new[] { path }).WaitForExit();
            }
            s_writer = new Thread(() => Write(path)) { IsBackground = true };
            s_writer.Start();
        }

        private static void Write(string path)
        {
            byte[] chunk = new byte[2 * Stubs.PhoneMicrophone.SampleRate / 100];
            double phase = 0;
            while (true)
            {
                try
                {
                    using (FileStream fifo = new FileStream(path, FileMode.Open, FileAccess.Write))
                    {
                        while (true)
                        {
                            for (int i = 0; i < chunk.Length; i += 2)
                            {
                                short sample = (short)(16000 * Math.Sin(phase));
                                phase += 2 * Math.PI * Frequency / Stubs.PhoneMicrophone.SampleRate;
                                chunk[i] = (byte)sample;
                                chunk[i + 1] = (byte)(sample >> 8);
                            }
                            fifo.Write(chunk, 0, chunk.Length);
                        }
                    }
                }
                catch (IOException)
                {
                    // the tuner closed the microphone: wait for the next one
                }
            }
        }
    }
}
