/*
 * Handler taking the from and to states of a game-state transition.
 */
namespace Ui
{
    public delegate void TransitionHandler(GameState from, GameState to);
}
