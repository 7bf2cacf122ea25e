namespace Ixvanor.VideoPlayer.Localization {
    
    
    /// <summary>
    ///  A strongly typed resource class for looking up the player's messages (Strings.resx).
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Strings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Strings() {
        }
        
        /// <summary>
        ///  Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Ixvanor.VideoPlayer.Localization.Strings", typeof(Strings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///  Overrides the current thread's CurrentUICulture property for all resource lookups
        ///  using this strongly typed resource class.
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
        ///  Looks up a localized string similar to This media format is not supported: its video cannot be queued for playback.
        /// </summary>
        internal static string MediaFormatNotSupported {
            get {
                return ResourceManager.GetString("MediaFormatNotSupported", resourceCulture);
            }
        }
        
        /// <summary>
        ///  Looks up a localized string similar to The decoder's output format is not supported by the video renderer.
        /// </summary>
        internal static string FrameBufferFormatNotSupported {
            get {
                return ResourceManager.GetString("FrameBufferFormatNotSupported", resourceCulture);
            }
        }
        
        /// <summary>
        ///  Looks up a localized string similar to The current frame was not rendered and can be skipped.
        /// </summary>
        internal static string CurrentFrameCanBeSkipped {
            get {
                return ResourceManager.GetString("CurrentFrameCanBeSkipped", resourceCulture);
            }
        }
    }
}
