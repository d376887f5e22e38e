/*
 * Base for pages: gives access to the shared AppState.I as S, plus virtual title, subtitle, stream
 * list and show/hide hooks with empty defaults.
 */
using System.Windows.Controls;
using BelbeVio.Core;
using BelbeVio.State;

namespace BelbeVio.Pages;

public class PageBase : UserControl
{
    protected static AppState S => AppState.I;
    public virtual string Title => "";
    public virtual string Subtitle => "";
    public virtual StreamId[] Streams => Array.Empty<StreamId>();
    public virtual void OnShown() { }
    public virtual Task OnHiddenAsync() => Task.CompletedTask;
}
