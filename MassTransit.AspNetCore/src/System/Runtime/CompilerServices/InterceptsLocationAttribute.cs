using System.CodeDom.Compiler;

namespace System.Runtime.CompilerServices
{
    [GeneratedCodeAttribute("Microsoft.AspNetCore.OpenApi.SourceGenerators, Version=10.0.0.0, Culture=neutral, PublicKeyToken=adb9793829ddae60", "10.0.0.0")]
    [AttributeUsageAttribute(AttributeTargets.Method, AllowMultiple = true)]
    internal sealed class InterceptsLocationAttribute(int version, string data) : Attribute
    {
    }
}
