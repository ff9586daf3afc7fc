// Stand-in for the host's ProxyDllTemplate.tpl: each call prints its name, the XAML file name and the version.
using System;

namespace Autodesk.SubassemblyComposer.CivilRuntime
{
    public class %SubassemblyClassName_Proxy%
    {
        private const string _names = " %XamlFileName_Proxy% %Version_Proxy%";

        public void Draw()
        {
            Console.WriteLine("Draw" + _names);
        }
        public void GetLogicalNames()
        {
            Console.WriteLine("GetLogicalNames" + _names);
        }
        public void GetInputParameters()
        {
            Console.WriteLine("GetInputParameters" + _names);
        }
        public void GetOutputParameters()
        {
            Console.WriteLine("GetOutputParameters" + _names);
        }
    }
}
