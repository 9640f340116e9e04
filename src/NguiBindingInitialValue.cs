/// <summary>
/// Whether a binding starts from the model's value or from the view's value.
/// </summary>
public enum NguiBindingInitialValue
{
    TakeFromModel,
    TakeFromView,
}
