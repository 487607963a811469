// Stand-in for Squid, the GUI library that the program draws its panorama view with: no registry serves it,
// and PanoramaLayoutMediator.cs names its namespace but uses none of its types, so the namespace is all there is.
namespace Squid
{
}
