/*
 * Exposes the Android build-generated resource identifiers under the platform's own namespace.
 */
namespace Cytebex.Platform;

public class Resource : _Microsoft.Android.Resource.Designer.Resource
{
}
