namespace PELRIMEXUtility.Properties {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("PELRIMEXUtility.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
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
        ///   Looks up a localized string similar to The license has been installed successfully.
        /// </summary>
        internal static string I001InstallLicenseSuccess {
            get {
                return ResourceManager.GetString("I001InstallLicenseSuccess", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to PELRIMEX Utility.
        /// </summary>
        internal static string I002CommonTitle {
            get {
                return ResourceManager.GetString("I002CommonTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Are you sure you want to remove the license from this machine?.
        /// </summary>
        internal static string I003AskBeforeRemove {
            get {
                return ResourceManager.GetString("I003AskBeforeRemove", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The license has been removed successfully.
        /// </summary>
        internal static string I004RemoveLicenseSuccess {
            get {
                return ResourceManager.GetString("I004RemoveLicenseSuccess", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No license was found on this machine.
        /// </summary>
        internal static string I005LCNotFoundOnMachine {
            get {
                return ResourceManager.GetString("I005LCNotFoundOnMachine", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The license on this machine expires in {0} day(s).
        /// </summary>
        internal static string I008LCRemainOnMachine {
            get {
                return ResourceManager.GetString("I008LCRemainOnMachine", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The license in this file expires in {0} day(s).
        /// </summary>
        internal static string I012LCRemainFromFile {
            get {
                return ResourceManager.GetString("I012LCRemainFromFile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The trial license on this machine expires in {0} day(s).
        /// </summary>
        internal static string I014TrialLCRemainOnMachine {
            get {
                return ResourceManager.GetString("I014TrialLCRemainOnMachine", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The trial license in this file expires in {0} day(s).
        /// </summary>
        internal static string I015TrialLCRemainFromFile {
            get {
                return ResourceManager.GetString("I015TrialLCRemainFromFile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        internal static System.Drawing.Bitmap seldarenlogo2 {
            get {
                object obj = ResourceManager.GetObject("seldarenlogo2", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
    }
}
