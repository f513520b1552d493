/*
 * Eight transition families, each numbered zero to seven in the order written.
 */
namespace PeltaTix.Views
{
    public enum TransitionFamily
    {
        Dissolve,
        Wipe,
        Slice,
        Iris,
        Motion,
        Scale,
        Rotate,
        Stylised
    }
}
