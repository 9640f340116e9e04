/*
 * Wraps one unlockable entry, a character, a ship or both, for UI binding. The kind is kept as an
 * int Property, and nothing in this class adds to Awards. Each constructor copies the Unlocked
 * flag once from its source.
 */
using EZData;

namespace Ui
{
    public class Unlock : Context
    {
        public Character Character { get; private set; }
        public Ship Ship { get; private set; }

        /// <summary>
        /// Named simply Property; it holds the UnlockType as an int, and Type casts both ways.
        /// </summary>
        private readonly Property<int> _privateProperty = new Property<int>();
        public Property<int> Property { get { return _privateProperty; } }
        public UnlockType Type
        {
            get { return (UnlockType)Property.GetValue(); }
            set { Property.SetValue((int)value); }
        }

        private readonly Collection<Award> _privateAwards = new Collection<Award>(false);
        public Collection<Award> Awards { get { return _privateAwards; } }
        
        private readonly Property<bool> _privateUnlockedProperty = new Property<bool>();
        public Property<bool> UnlockedProperty { get { return _privateUnlockedProperty; } }
        public bool Unlocked
        {
            get { return UnlockedProperty.GetValue(); }
            set { UnlockedProperty.SetValue(value); }
        }

        public Unlock(Character character, Ship ship)
        {
            Type = UnlockType.CharacterAndShip;
            Character = character;
            Ship = ship;
            // For a character and ship pair, only the character's flag decides Unlocked.
            Unlocked = Character.Unlocked;
        }

        public Unlock(Character character)
        {
            Type = UnlockType.Character;
            Character = character;
            Unlocked = Character.Unlocked;
        }

        /// <summary>
        /// Character stays null here, and Ship stays null in the character-only constructor, so
        /// Type tells which of them is set.
        /// </summary>
        public Unlock(Ship ship)
        {
            Type = UnlockType.Ship;
            Ship = ship;
            Unlocked = Ship.Unlocked;
        }
    }
}
