/*
 * Declares a SpacePath subtype that adds no members of its own.
 */
using UnityEngine;

public class PlanetPath : SpacePath
{
}
