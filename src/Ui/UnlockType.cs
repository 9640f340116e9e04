/*
 * Kinds of unlockable content: character, character with ship, ship, ability or gear.
 */
namespace Ui
{
    public enum UnlockType
    {
        Character,
        CharacterAndShip,
        Ship,
        Ability,
        Gear,
    }
}
