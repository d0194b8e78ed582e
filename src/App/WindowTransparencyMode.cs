/*
 * Three choices of which windows a transparency setting applies to.
 */
namespace M_Transparent;

internal enum WindowTransparencyMode
{
    AllWindows = 0,
    ActiveWindow = 1,
    SelectedPrograms = 2
}
