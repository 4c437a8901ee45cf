/*
 * Empty base deriving from ReactiveObject, so view models inheriting it get property-change
 * notification.
 */
using ReactiveUI;

namespace TallaVia.ViewModels.Base
{
    public class ViewModelBase: ReactiveObject
    {
        
    }
}
