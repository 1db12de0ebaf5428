/*
 * Base contract for grid view models, holding only a settable visibility flag.
 */
using GalaSoft.MvvmLight;

namespace MIRAController.ViewModels
{
    public interface IGridViewModel
    {
        bool IsVisible { get; set; }
    }
}
