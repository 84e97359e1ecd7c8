// Stand-in for Telvonex.Axiom: the Forms namespace, which pages import; none of its components is called yet.
namespace Telvonex.Axiom.Components.Forms;

internal static class FormsNamespace
{
}
