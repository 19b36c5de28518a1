// Stand-in for Google.Cloud.Firestore (the package is not served here): src/StgItemSMS.cs only names the
// namespace, and a namespace is seen by other assemblies through a type in it.
namespace Google.Cloud.Firestore
{
    internal static class Namespace
    {
    }
}
