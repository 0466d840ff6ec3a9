#pragma warning disable 1591

namespace OBREVEL.Droid {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "13.1.0.5")]
    public partial class Resources {
        
        static Resources() {
            global::Android.Runtime.ResourceIdManager.UpdateIdValues();
        }
    }
}
