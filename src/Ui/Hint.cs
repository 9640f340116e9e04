/*
 * Describes one hint as three bindable strings: title, text and icon. Each value lives in an
 * EZData Property, and its plain string accessor reads and writes through that property, so bound
 * UI sees changes made either way.
 */
using EZData;

namespace Ui {
  public class Hint : Context {
    private readonly Property<string> _privateTitleProperty = new Property<string> ();
    private readonly Property<string> _privateTextProperty = new Property<string> ();
    private readonly Property<string> _privateIconProperty = new Property<string> ();
    public Hint() { }

    /// <summary>
    /// Returned so UI bindings can attach to the property object itself; Title below is only a
    /// shortcut to its value.
    /// </summary>
    public Property<string> TitleProperty {
      get {
        return _privateTitleProperty;
      }
    }

    public string Title {
      get {
        return TitleProperty.GetValue ();
      }
      set {
        TitleProperty.SetValue (value);
      }
    }

    public Property<string> TextProperty {
      get {
        return _privateTextProperty;
      }
    }

    public string Text {
      get {
        return TextProperty.GetValue ();
      }
      set {
        TextProperty.SetValue (value);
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
  }
}
