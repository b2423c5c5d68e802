// Written by hand, not generated: the class behind Resources.resx, in the form
// PublicResXFileCodeGenerator writes: a public class with a public constructor, so that an
// ObjectDataProvider in XAML can create it (CultureResouorces.GetResourceInstance), a static
// Culture that CultureResouorces sets, and a property per string read through the ResourceManager
// in that Culture.

namespace Sharp.TouchAndTray.TrayControls.Properties {
    using System;


    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        public Resources() {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Sharp.TouchAndTray.TrayControls.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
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

        public static string LayoutDrawer {
            get {
                return ResourceManager.GetString("LayoutDrawer", resourceCulture);
            }
        }

        public static string MonitoredDrawer {
            get {
                return ResourceManager.GetString("MonitoredDrawer", resourceCulture);
            }
        }

        public static string TemporaryDrawer {
            get {
                return ResourceManager.GetString("TemporaryDrawer", resourceCulture);
            }
        }

        public static string UsbDrawer {
            get {
                return ResourceManager.GetString("UsbDrawer", resourceCulture);
            }
        }
    }
}
