// Stand-in for Windows' UIAutomationClient.dll, for machines without Windows UI Automation and
// without other programs' windows. It holds only the members SmartTargetResolver calls, in the real
// assembly's shapes, and serves the desktop described in the text file that the environment variable
// RABBITPICKER_DESKTOP names: one element a line, handle|pid|left|top|right|bottom|type|name in
// screen coordinates, each window's elements in tree pre-order, front-most window first, the first
// line of a handle being that window's own element. No variable or no file: no elements.
using System.Globalization;
using System.IO;
using System.Reflection;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Windows.Automation
{
    public sealed class AutomationElement
    {
        private static readonly string[][] desktop = ReadDesktop();
        private readonly int line;

        private AutomationElement(int line)
        {
            this.line = line;
        }

        public struct AutomationElementInformation
        {
            internal int Line;

            public int NativeWindowHandle
            {
                get { return IsWindow(Line) ? Number(Line, 0) : 0; }
            }

            public int ProcessId
            {
                get { return Number(Line, 1); }
            }

            public Rect BoundingRectangle
            {
                get { return Bounds(Line); }
            }

            public string LocalizedControlType
            {
                get { return desktop[Line][6]; }
            }

            public string Name
            {
                get { return desktop[Line][7]; }
            }
        }

        public AutomationElementInformation Current
        {
            get { return new AutomationElementInformation { Line = line }; }
        }

        public static AutomationElement FromPoint(Point pt)
        {
            for (int window = 0; window < desktop.Length; window++)
            {
                if (!IsWindow(window) || !Bounds(window).Contains(pt)) continue;
                for (int i = desktop.Length - 1; i >= window; i--)
                {
                    if (desktop[i][0] == desktop[window][0] && Bounds(i).Contains(pt)) return new AutomationElement(i);
                }
            }
            return null;
        }

        internal AutomationElement Parent()
        {
            for (int i = line - 1; i >= 0; i--)
            {
                if (desktop[i][0] == desktop[line][0] && Bounds(i).Contains(Bounds(line))) return new AutomationElement(i);
            }
            return null;
        }

        private static string[][] ReadDesktop()
        {
            string path = Environment.GetEnvironmentVariable("RABBITPICKER_DESKTOP");
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return new string[0][];
            return Array.ConvertAll(File.ReadAllLines(path), text => text.Split(new[] { '|' }, 8));
        }

        private static bool IsWindow(int line)
        {
            return Array.FindIndex(desktop, part => part[0] == desktop[line][0]) == line;
        }

        private static int Number(int line, int field)
        {
            return int.Parse(desktop[line][field], CultureInfo.InvariantCulture);
        }

        private static Rect Bounds(int line)
        {
            return new Rect(new Point(Number(line, 2), Number(line, 3)), new Point(Number(line, 4), Number(line, 5)));
        }
    }

    public sealed class TreeWalker
    {
        public static readonly TreeWalker ControlViewWalker = new TreeWalker();

        public AutomationElement GetParent(AutomationElement element)
        {
            return element.Parent();
        }
    }
}
