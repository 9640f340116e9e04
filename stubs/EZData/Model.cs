// Stands in for the EZData data-binding library's view-model side: Context, Property<T>, VariableContext<T>, Collection<T>.
using System;
using System.Collections;
using System.Collections.Generic;

namespace EZData
{
    // Base of every view model; bindings reach its members by name.
    public class Context
    {
    }

    // What a binding can watch: a value and its change event.
    internal interface IBindable
    {
        event Action OnChange;
        object Boxed { get; }
    }

    // A value that tells its bindings when it changes.
    public class Property<T> : IBindable
    {
        private T _value;

        public event Action OnChange;

        object IBindable.Boxed => _value;

        public T GetValue()
        {
            return _value;
        }

        public void SetValue(T value)
        {
            if (EqualityComparer<T>.Default.Equals(_value, value))
            {
                return;
            }
            _value = value;
            OnChange?.Invoke();
        }
    }

    // A nested view model that can be swapped; bindings whose path goes through it follow the swap.
    public class VariableContext<T> : IBindable
    {
        private T _value;

        public event Action OnChange;

        public VariableContext(T value)
        {
            _value = value;
        }

        object IBindable.Boxed => _value;

        public T Value
        {
            get { return _value; }
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value))
                {
                    return;
                }
                _value = value;
                OnChange?.Invoke();
            }
        }
    }

    // An ordered list of view models with one optional selected item (index -1 when none).
    public abstract class Collection
    {
        private readonly bool _autoSelect;

        public event Action OnSelectionChange;
        public event Action<int, int> OnItemsReorder;
        public event Action<int> OnItemRemove;
        public event Action OnItemsClear;

        protected Collection(bool autoSelect)
        {
            _autoSelect = autoSelect;
            SelectedIndex = -1;
        }

        protected abstract IList List { get; }

        public int Count => List.Count;

        public int SelectedIndex { get; private set; }

        // An index past either end is clamped to the list; an empty list selects nothing.
        public void SelectItem(int index)
        {
            index = Count == 0 ? -1 : Math.Clamp(index, 0, Count - 1);
            if (index == SelectedIndex)
            {
                return;
            }
            SelectedIndex = index;
            OnSelectionChange?.Invoke();
        }

        protected void Added()
        {
            if (_autoSelect && Count == 1)
            {
                SelectItem(0);
            }
        }

        public void Remove(int index)
        {
            List.RemoveAt(index);
            OnItemRemove?.Invoke(index);
            if (index < SelectedIndex)
            {
                SelectedIndex--;
            }
            else if (index == SelectedIndex)
            {
                SelectedIndex = -1;
                OnSelectionChange?.Invoke();
            }
        }

        // Moves the item at 'from' to 'to'; the selection stays on the same item.
        public void MoveItem(int from, int to)
        {
            if (from == to)
            {
                return;
            }
            var item = List[from];
            List.RemoveAt(from);
            List.Insert(to, item);
            if (SelectedIndex == from)
            {
                SelectedIndex = to;
            }
            else if (from < SelectedIndex && SelectedIndex <= to)
            {
                SelectedIndex--;
            }
            else if (to <= SelectedIndex && SelectedIndex < from)
            {
                SelectedIndex++;
            }
            OnItemsReorder?.Invoke(from, to);
        }

        public void Clear()
        {
            var hadSelection = SelectedIndex >= 0;
            List.Clear();
            SelectedIndex = -1;
            OnItemsClear?.Invoke();
            if (hadSelection)
            {
                OnSelectionChange?.Invoke();
            }
        }
    }

    public class Collection<T> : Collection
    {
        private readonly List<T> _items = new List<T>();

        // autoSelect: the first item added to an empty collection becomes selected.
        public Collection(bool autoSelect) : base(autoSelect)
        {
        }

        protected override IList List => _items;

        public IEnumerable<T> Items => _items;

        public void Add(T item)
        {
            _items.Add(item);
            Added();
        }

        public T GetItem(int index)
        {
            return _items[index];
        }

        public T SelectedItem => SelectedIndex < 0 ? default(T) : _items[SelectedIndex];
    }
}
