// Small stand-in replacement for the UIExtenderEx library: the base class of view model mixins.
using TaleWorlds.Library;

namespace Bannerlord.UIExtenderEx.ViewModels
{
    public abstract class BaseViewModelMixin<TViewModel> where TViewModel : ViewModel
    {
        protected BaseViewModelMixin(TViewModel vm) { ViewModel = vm; }
        public TViewModel ViewModel { get; }
    }
}
