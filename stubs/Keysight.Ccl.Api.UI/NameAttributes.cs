// Stand-in for the UI library's naming attributes: they give an enum member the name the GUI shows and the
// mnemonic SCPI uses. Here they only keep the name.
using System;

namespace Keysight.Ccl.Api.UI
{
    [AttributeUsage(AttributeTargets.Field)]
    public class GuiNameAttribute : Attribute
    {
        public GuiNameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class ScpiNameAttribute : Attribute
    {
        public ScpiNameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
