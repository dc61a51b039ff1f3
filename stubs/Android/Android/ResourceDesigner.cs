// Stand-in for the base class that the .NET for Android build generates for Resource.designer.cs.
namespace _Microsoft.Android.Resource.Designer
{
    public class Resource
    {
    }
}
