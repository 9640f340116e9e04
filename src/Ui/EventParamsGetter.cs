/*
 * Builds a string-to-string parameter map for a transition between two game states.
 */
using System.Collections.Generic;

namespace Ui
{
    public delegate Dictionary<string, string> EventParamsGetter(GameState from, GameState to);
}
