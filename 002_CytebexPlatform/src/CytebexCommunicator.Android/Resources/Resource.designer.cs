#pragma warning disable 1591

namespace Cytebex.Platform {
    
    
    /// <summary>
    ///  Helper class that provides strongly-typed access to compile-time resources. This class was automatically generated.
    /// </summary>
    public class Resource : global::_Microsoft.Android.Resource.Designer.Resource {
        
        public Resource() {
        }
    }
}
#pragma warning restore 1591
