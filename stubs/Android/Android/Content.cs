// Stand-in for Android.Content (Android): the application context.
namespace Android.Content
{
    public class Context
    {
    }
}
