// Stand-in for the CefSharp.Wpf package (CefSharp namespace): JavascriptObjectRepository, the .NET
// objects a browser offers to its page's script under a name. The page asks for a name it lacks through
// ResolveObject, and the handler registers the object. The stand-in browser runs no script, so no page
// ever asks; objects registered are kept all the same.
using System;
using System.Collections.Generic;

namespace CefSharp
{
    public class JavascriptObjectRepository
    {
        private readonly Dictionary<string, object> _objects = new Dictionary<string, object>();

#pragma warning disable 67 // raised only by a page's script, which the stand-in never runs
        public event EventHandler<JavascriptBindingEventArgs> ResolveObject;
#pragma warning restore 67

        /// <summary>Offers the object to script under the name; isAsync makes its methods answer with promises.</summary>
        public void Register(string name, object objectToBind, bool isAsync)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            if (objectToBind == null) throw new ArgumentNullException(nameof(objectToBind));
            lock (_objects)
            {
                _objects[name] = objectToBind;
            }
        }
    }

    public class JavascriptBindingEventArgs : EventArgs
    {
        internal JavascriptBindingEventArgs(JavascriptObjectRepository objectRepository, string objectName)
        {
            ObjectRepository = objectRepository;
            ObjectName = objectName;
        }

        public JavascriptObjectRepository ObjectRepository { get; }

        public string ObjectName { get; }
    }
}
