/*
 * Lets a dialog view model ask to close, passing a result, or the type's default, to any
 * CloseRequested subscriber.
 */
using System;

namespace TallaVia.ViewModels.Base;

public class DialogViewModelBase<TResult> : ViewModelBase
{
    public event EventHandler<TResult> CloseRequested;

    protected void Close() => Close(default);

    protected void Close(TResult result) => CloseRequested?.Invoke(this, result);
}
