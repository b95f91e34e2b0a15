// Stand-in for the Office add-in's native help export: prints the topic it would show.
using System;

namespace Talrotro.Util
{
    public static class BofaddinImports
    {
        public static void OFCUI_ShowHelp(string topic)
        {
            Console.WriteLine("Help topic: " + topic);
        }
    }
}
