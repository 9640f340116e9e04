/*
 * Inspector tables that pair each reference font with per-language replacement fonts and a default
 * replacement. They sit on an object that also carries Localization.
 */
using UnityEngine;

[System.Serializable]
public class FontLocalization
{
	public string Language;
	public UIFont Replacement;	
}

[System.Serializable]
public class ReferenceFont
{
	public UIFont Reference;
	public UIFont DefaultReplacement;
	public FontLocalization[] Localizations;
}

[RequireComponent(typeof(Localization))]
public class FontsLocalization : MonoBehaviour 
{
	public ReferenceFont[] Fonts;	
}
