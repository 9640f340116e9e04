/*
 * Describes one selectable ship for the UI: its name, whether it is unlocked, icon and model
 * names, and four numeric stats. Each value lives in a bindable EZData Property, and a plain
 * accessor goes through it, so UI bound to a property sees changes made through the accessor.
 */
using EZData;

namespace Ui {
  public class Ship : Context {
    private readonly Property<string> _privateNameProperty = new Property<string> ();
    /// <summary>
    /// The lock state is a plain flag; this class sets no rule about when it changes.
    /// </summary>
    private readonly Property<bool> _privateUnlockedProperty = new Property<bool> ();
    /// <summary>
    /// Icon and Model are kept as strings, not as loaded assets the way News.Icon keeps a texture.
    /// </summary>
    private readonly Property<string> _privateIconProperty = new Property<string> ();
    private readonly Property<string> _privateModelProperty = new Property<string> ();
    /// <summary>
    /// Four float stats. This class enforces no range or unit, so bindings show whatever the caller
    /// sets.
    /// </summary>
    private readonly Property<float> _privateHealthProperty = new Property<float> ();
    private readonly Property<float> _privateRegenerationProperty = new Property<float> ();
    private readonly Property<float> _privateEvasionProperty = new Property<float> ();
    private readonly Property<float> _privateReactionProperty = new Property<float> ();
    public Ship() { }

    /// <summary>
    /// Each ...Property getter returns the backing Property object for binding, and the matching
    /// plain property reads or writes its value; every member below follows the same pattern.
    /// </summary>
    public Property<string> NameProperty {
      get {
        return _privateNameProperty;
      }
    }

    public string Name {
      get {
        return NameProperty.GetValue ();
      }
      set {
        NameProperty.SetValue (value);
      }
    }

    public Property<bool> UnlockedProperty {
      get {
        return _privateUnlockedProperty;
      }
    }

    public bool Unlocked {
      get {
        return UnlockedProperty.GetValue ();
      }
      set {
        UnlockedProperty.SetValue (value);
      }
    }

    public Property<string> IconProperty {
      get {
        return _privateIconProperty;
      }
    }

    public string Icon {
      get {
        return IconProperty.GetValue ();
      }
      set {
        IconProperty.SetValue (value);
      }
    }

    public Property<string> ModelProperty {
      get {
        return _privateModelProperty;
      }
    }

    public string Model {
      get {
        return ModelProperty.GetValue ();
      }
      set {
        ModelProperty.SetValue (value);
      }
    }

    public Property<float> HealthProperty {
      get {
        return _privateHealthProperty;
      }
    }

    public float Health {
      get {
        return HealthProperty.GetValue ();
      }
      set {
        HealthProperty.SetValue (value);
      }
    }

    public Property<float> RegenerationProperty {
      get {
        return _privateRegenerationProperty;
      }
    }

    public float Regeneration {
      get {
        return RegenerationProperty.GetValue ();
      }
      set {
        RegenerationProperty.SetValue (value);
      }
    }

    public Property<float> EvasionProperty {
      get {
        return _privateEvasionProperty;
      }
    }

    public float Evasion {
      get {
        return EvasionProperty.GetValue ();
      }
      set {
        EvasionProperty.SetValue (value);
      }
    }

    public Property<float> ReactionProperty {
      get {
        return _privateReactionProperty;
      }
    }

    public float Reaction {
      get {
        return ReactionProperty.GetValue ();
      }
      set {
        ReactionProperty.SetValue (value);
      }
    }
  }
}
