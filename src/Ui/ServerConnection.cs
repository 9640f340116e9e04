/*
 * Two bindable flags for server connection state: whether a connection attempt is running and
 * whether a connection exists. Each is stored in a Property behind a plain bool accessor.
 */
using EZData;

namespace Ui {
  public class ServerConnection : Context {
    private readonly Property<bool> _privateConnectionInProgressProperty = new Property<bool> ();
    private readonly Property<bool> _privateConnectedProperty = new Property<bool> ();
    public ServerConnection() { }

    /// <summary>
    /// The two flags are set separately, and nothing in this class keeps them from both being true
    /// at once.
    /// </summary>
    public Property<bool> ConnectionInProgressProperty {
      get {
        return _privateConnectionInProgressProperty;
      }
    }

    public bool ConnectionInProgress {
      get {
        return ConnectionInProgressProperty.GetValue ();
      }
      set {
        ConnectionInProgressProperty.SetValue (value);
      }
    }

    public Property<bool> ConnectedProperty {
      get {
        return _privateConnectedProperty;
      }
    }

    public bool Connected {
      get {
        return ConnectedProperty.GetValue ();
      }
      set {
        ConnectedProperty.SetValue (value);
      }
    }
  }
}
