/*
 * Holds a list of hints and one bindable hint slot. PickRandomHint fills that slot from the list,
 * while the next and previous methods move the list's own selection by one.
 */
using EZData;

namespace Ui {
  public class Help : Context {
    private readonly Collection<Hint> _privateHints = new Collection<Hint>(true);
    public readonly VariableContext<Hint> RandomHintEzVariableContext = new VariableContext<Hint>(null);
    public Help() { }

    public Collection<Hint> Hints {
      get {
        return _privateHints;
      }
    }

    public Hint RandomHint {
      get {
      return RandomHintEzVariableContext.Value;
      }
      set {
      RandomHintEzVariableContext.Value = value;
      }
    }
    public void PickRandomHint() {
      if (Hints.Count == 0) {
        RandomHint = null;
        return;
      }
      // Next(Count) returns 0 to Count-1, so with three hints the index is 0, 1 or 2. The empty
      // check above keeps GetItem from being called on an empty list.
      System.Random rnd = new System.Random();
      RandomHint = Hints.GetItem (rnd.Next(Hints.Count));
    }

    public void SelectNextHint() {
      Hints.SelectItem(Hints.SelectedIndex + 1);
    }

    public void SelectPrevHint() {
      Hints.SelectItem(Hints.SelectedIndex - 1);
    }
  }
}
