// Strongly typed access to the work area's string resources (Resources.resx).
namespace Sharp.TouchAndTray.WorkareaControls.Properties
{
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    resourceMan = new global::System.Resources.ResourceManager("Sharp.TouchAndTray.WorkareaControls.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static string Close
        {
            get
            {
                return ResourceManager.GetString("Close");
            }
        }

        internal static string FileName
        {
            get
            {
                return ResourceManager.GetString("FileName");
            }
        }

        internal static string HandWriteTitle
        {
            get
            {
                return ResourceManager.GetString("HandWriteTitle");
            }
        }

        internal static string MSG001
        {
            get
            {
                return ResourceManager.GetString("MSG001");
            }
        }

        internal static string MSG002
        {
            get
            {
                return ResourceManager.GetString("MSG002");
            }
        }

        internal static string PasswordEntry
        {
            get
            {
                return ResourceManager.GetString("PasswordEntry");
            }
        }

        internal static string Reload
        {
            get
            {
                return ResourceManager.GetString("Reload");
            }
        }

        internal static string Return
        {
            get
            {
                return ResourceManager.GetString("Return");
            }
        }

        internal static string SelectFile
        {
            get
            {
                return ResourceManager.GetString("SelectFile");
            }
        }
    }
}
