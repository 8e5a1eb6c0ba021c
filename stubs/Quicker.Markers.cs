/*
 * A plain stand-in for the host, not the host. The action imports Quicker.Domain and
 * Quicker.View.Controls but uses nothing from them; one empty type each lets the imports compile.
 */
namespace Quicker.Domain
{
    public static class DomainMarker { }
}

namespace Quicker.View.Controls
{
    public static class ControlsMarker { }
}
