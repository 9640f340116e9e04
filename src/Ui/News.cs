/*
 * Describes one news entry for the UI: an icon texture plus title and text strings. Each is kept
 * in a bindable Property, and a plain accessor goes through it. Unlike Hint, the icon here is a
 * Texture2D rather than a string.
 */
using EZData;
using UnityEngine;


namespace Ui {
  internal class News : Context {
    private readonly Property<Texture2D> _privateIconProperty = new Property<Texture2D> ();
    private readonly Property<string> _privateTitleProperty = new Property<string> ();
    private readonly Property<string> _privateTextProperty = new Property<string> ();
    public News() { }

    /// <summary>
    /// Holds the texture object for bindings; Icon reads and writes the same value.
    /// </summary>
    public Property<Texture2D> IconProperty {
      get {
        return _privateIconProperty;
      }
    }

    public Texture2D Icon {
      get {
        return IconProperty.GetValue ();
      }
      set {
        IconProperty.SetValue (value);
      }
    }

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
  }
}
