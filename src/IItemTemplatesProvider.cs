/*
 * Returns a GameObject template for a character and a float base color.
 */
using UnityEngine;

public interface IItemTemplatesProvider
{
    GameObject GetItemTemplate(char c, float baseColor);
}
