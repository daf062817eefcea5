using System;

namespace vc.cppcli.attributes.i
{
    /// <summary>
    /// Declares that this particular assembly should insert inline namespace(s) in generated C++/CLI headers.  
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    class CppInlineNamespaceAttribute : Attribute
    {
        /// <summary>
        /// The argument is accepted but not stored, so the attribute carries no value at run time.
        /// </summary>
        public CppInlineNamespaceAttribute(string dottedName)
        {
        }
    }
}
