// Stands in for the EZData library's NGUI side: the root context, the bindings that follow a Path from it, and NguiUtils.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using EZData;
using UnityEngine;

// Holds the view model that the bindings below it read.
public class NguiRootContext : MonoBehaviour
{
    internal Context Context { get; private set; }

    internal event Action OnContextChange;

    public void SetContext(Context context)
    {
        Context = context;
        OnContextChange?.Invoke();
    }
}

// Follows Path ("A.B.C") from the nearest root context: each step reads member "<Step>Property" (a Property<T>),
// else "<Step>EzVariableContext" (a VariableContext<T>), else the plain member "<Step>". A change of a value met
// on the way binds again; a change of the last one hands the new value on.
public abstract class NguiBaseBinding : MonoBehaviour
{
    public string Path;

    private NguiRootContext _root;
    private readonly List<Action> _unwatch = new List<Action>();

    public virtual void Start()
    {
        _root = NguiUtils.GetComponentInParents<NguiRootContext>(gameObject);
        if (_root != null)
        {
            _root.OnContextChange += Bind;
        }
        Bind();
    }

    private void OnDestroy()
    {
        Unbind();
        if (_root != null)
        {
            _root.OnContextChange -= Bind;
        }
    }

    internal abstract void OnValue(object value);

    private void Unbind()
    {
        foreach (var unwatch in _unwatch)
        {
            unwatch();
        }
        _unwatch.Clear();
    }

    private void Bind()
    {
        Unbind();
        if (_root == null || _root.Context == null || string.IsNullOrEmpty(Path))
        {
            return;
        }

        object node = _root.Context;
        var steps = Path.Split('.');
        for (int i = 0; i < steps.Length && node != null; i++)
        {
            object member;
            if ((TryMember(node, steps[i] + "Property", out member) || TryMember(node, steps[i] + "EzVariableContext", out member))
                && member is IBindable source)
            {
                Action handler = i < steps.Length - 1 ? Bind : () => OnValue(source.Boxed);
                source.OnChange += handler;
                _unwatch.Add(() => source.OnChange -= handler);
                node = source.Boxed;
            }
            else if (TryMember(node, steps[i], out member))
            {
                node = member;
            }
            else
            {
                Debug.LogWarning(name + ": no member " + steps[i] + " in " + node.GetType().Name + " for path " + Path);
                return;
            }
        }
        OnValue(node);
    }

    private static bool TryMember(object node, string name, out object value)
    {
        var type = node.GetType();
        var property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
        var field = property == null ? type.GetField(name, BindingFlags.Public | BindingFlags.Instance) : null;
        value = property != null ? property.GetValue(node) : field?.GetValue(node);
        return property != null || field != null;
    }
}

// Hands the bound value on as a bool: false for null, 0 or an empty string.
public class NguiBooleanBinding : NguiBaseBinding
{
    internal override void OnValue(object value)
    {
        ApplyNewValue(value is string s ? s.Length > 0 : value is IConvertible ? NguiNumericBinding.ToDouble(value) != 0 : value != null);
    }

    protected virtual void ApplyNewValue(bool newValue)
    {
    }
}

// Hands the bound value on as a double.
public class NguiNumericBinding : NguiBaseBinding
{
    internal static double ToDouble(object value)
    {
        if (value is string s)
        {
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
        }
        return value is IConvertible c ? Convert.ToDouble(c, CultureInfo.InvariantCulture) : 0;
    }

    internal override void OnValue(object value)
    {
        ApplyNewValue(ToDouble(value));
    }

    protected virtual void ApplyNewValue(double newValue)
    {
    }
}

// Shows or hides the widgets of its object and its children after the bound flag.
public class NguiVisibilityBinding : NguiBooleanBinding
{
    protected override void ApplyNewValue(bool newValue)
    {
        SetSelfVisible(newValue);
    }

    public void SetSelfVisible(bool visible)
    {
        foreach (var widget in GetComponentsInChildren<UIWidget>(true))
        {
            widget.enabled = visible;
        }
    }
}

// Holds the bound collection for the list view built on it.
public class NguiItemsSourceBinding : NguiBaseBinding
{
    protected EZData.Collection _collection;

    internal override void OnValue(object value)
    {
        _collection = value as EZData.Collection;
    }
}

public static class NguiUtils
{
    // The first T on the object itself or on one of its parents.
    public static T GetComponentInParents<T>(GameObject gameObject) where T : Component
    {
        for (var t = gameObject.transform; t != null; t = t.parent)
        {
            var component = t.GetComponent<T>();
            if (component != null)
            {
                return component;
            }
        }
        return null;
    }

    // The first T on one of the object's parents, the object itself left out.
    public static T GetComponentInParentsExcluding<T>(GameObject gameObject) where T : Component
    {
        var parent = gameObject.transform.parent;
        return parent == null ? null : GetComponentInParents<T>(parent.gameObject);
    }

    // Calls the action on the object and on every object below it.
    public static void ForObjectsSubTree(GameObject gameObject, Action<GameObject> action)
    {
        action(gameObject);
        for (int i = 0; i < gameObject.transform.childCount; i++)
        {
            ForObjectsSubTree(gameObject.transform.GetChild(i).gameObject, action);
        }
    }
}
