/// <summary>
/// Outcomes of passing an item: nothing, dodge, damage, miss, pickup or combo break.
/// </summary>
public enum ItemPassAction
{
	Nothing,
	Dodge,
	RegularDamage,
	Miss,
	RegularPickup,
	ComboBreak,
}
