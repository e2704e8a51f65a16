// Stand-in for the .NET Framework's Microsoft.VisualBasic, which Debian's Mono does not ship:
// only the members that src/ calls, built where the OS is not Windows.
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace Microsoft.VisualBasic
{
    public enum MsgBoxStyle
    {
        YesNo = 4,
        Information = 64
    }

    public enum MsgBoxResult
    {
        Yes = 6,
        No = 7
    }

    public static class Interaction
    {
        /// <summary>
        /// Joins the already parsed arguments with spaces, so quotes are lost, unlike Visual
        /// Basic's Command, which returns the raw command-line text after the program name.
        /// </summary>
        public static string Command()
        {
            return String.Join(" ", Environment.GetCommandLineArgs().Skip(1));
        }

        public static MsgBoxResult MsgBox(object Prompt, MsgBoxStyle Buttons, object Title)
        {
            return (MsgBoxResult)MessageBox.Show(Convert.ToString(Prompt), Convert.ToString(Title), (MessageBoxButtons)((int)Buttons & 0xF), (MessageBoxIcon)((int)Buttons & 0x70));
        }
    }

    public static class Strings
    {
        public static int InStr(string String1, string String2)
        {
            return (String1 ?? "").IndexOf(String2 ?? "", StringComparison.Ordinal) + 1;
        }

        public static string[] Split(string Expression, string Delimiter)
        {
            return (Expression ?? "").Split(new[] { Delimiter }, StringSplitOptions.None);
        }
    }
}

namespace Microsoft.VisualBasic.CompilerServices
{
    public static class Conversions
    {
        public static bool ToBoolean(string Value)
        {
            bool result;
            if (Boolean.TryParse(Value, out result))
                return result;
            return Double.Parse(Value, CultureInfo.InvariantCulture) != 0;
        }
    }
}

namespace Microsoft.VisualBasic.ApplicationServices
{
    public class ApplicationBase
    {
    }
}
