/// <summary>
/// Which way a binding syncs: both ways, model to view, or view to model.
/// </summary>
public enum NguiBindingDirection
{
    TwoWay,
    ModelToViewOnly,
    ViewToModelOnly,
}
