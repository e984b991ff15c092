#pragma warning disable 1591

namespace GarsaNex {
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class MyResources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal MyResources() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("GarsaNex.MyResources", typeof(MyResources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Allow.
        /// </summary>
        internal static string AllowAccess {
            get {
                return ResourceManager.GetString("AllowAccess", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Allow.
        /// </summary>
        internal static string AllowAccess2 {
            get {
                return ResourceManager.GetString("AllowAccess2", resourceCulture);
            }
        }
         /// <summary>
        ///   Looks up a localized string similar to Back.
        /// </summary>
        internal static string Back {
            get {
                return ResourceManager.GetString("Back", resourceCulture);
            }
        }
        internal static string ERROR {
            get {
                return ResourceManager.GetString("ERROR", resourceCulture);
            }
        }
        
        internal static string Files {
            get {
                return ResourceManager.GetString("Files", resourceCulture);
            }
        }
        
        internal static string Folders {
            get {
                return ResourceManager.GetString("Folders", resourceCulture);
            }
        }
        
        internal static string Forward {
            get {
                return ResourceManager.GetString("Forward", resourceCulture);
            }
        }
        
        internal static string Lang {
            get {
                return ResourceManager.GetString("Lang", resourceCulture);
            }
        }
        
        internal static string NoScenes {
            get {
                return ResourceManager.GetString("NoScenes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to  Not a .scn file.
        /// </summary>
        internal static string NotAScn {
            get {
                return ResourceManager.GetString("NotAScn", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Remove access to LANRODEX folder (Android settings, Apps &amp; notifications,...).
        /// </summary>
        internal static string RemoveAccessTxt {
            get {
                return ResourceManager.GetString("RemoveAccessTxt", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select Game....
        /// </summary>
        internal static string SelectActors {
            get {
                return ResourceManager.GetString("SelectActors", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sorry, the number of pieces has exceeded the specified. Thank you for playing!.
        /// </summary>
        internal static string TooManyParts {
            get {
                return ResourceManager.GetString("TooManyParts", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to LANRODEX Folder access denied.  Try an app that downloads files to the LANRODEX internal folder..
        /// </summary>
        internal static string UseDownloadFolder {
            get {
                return ResourceManager.GetString("UseDownloadFolder", resourceCulture);
            }
        }
    }
}
#pragma warning restore 1591
