// Written by hand, not generated: the class behind Resources.resx, in the form
// PublicResXFileCodeGenerator writes: a public class with a public constructor, so that an
// ObjectDataProvider in XAML can create it (CultureResouorces.GetResourceInstance), and a static
// Culture that CultureResouorces sets. The .resx holds no string yet, so it has no property and no
// ResourceManager.

namespace Sharp.TouchAndTray.TrayControls.Properties {
    using System;


    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {

        private static global::System.Globalization.CultureInfo resourceCulture;

        public Resources() {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
    }
}
