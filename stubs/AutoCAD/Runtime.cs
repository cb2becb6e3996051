// Stands in for AutoCAD's Autodesk.AutoCAD.Runtime and Autodesk.AutoCAD.Colors: only the members TagSync calls.
namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class CommandClassAttribute(Type type) : Attribute
    {
        public Type Type { get; } = type;
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute(string globalName) : Attribute
    {
        public string GlobalName { get; } = globalName;
    }

    public sealed class RXClass(string dxfName)
    {
        public string DxfName { get; } = dxfName;
    }

    public class Exception(string message) : System.Exception(message);
}

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByAci = 195 }

    public sealed class Color
    {
        public short ColorIndex { get; private init; }
        /// <summary>
        /// The method argument is ignored here and only the index is kept; AutoCAD's Color also
        /// records the method.
        /// </summary>
        public static Color FromColorIndex(ColorMethod method, short index) => new() { ColorIndex = index };
    }
}
