/*
 * Each frame decides whether ads may show, based on the current game state and the screen size
 * scaled by the UI root's ScaleAdjust. It then pushes the answer to both the ads engine and the
 * view model. Start must have run first, since it fills the per-state size table and fetches both
 * targets from core.
 */
using System.Collections.Generic;
using Ui;
using UnityEngine;

public class AdsVisibilityDetector : MonoBehaviour
{
	public Core core;
	public UIRoot scaleAdjustProvider;

	#region Private fields

	private IAdsEngine _adsEngine;
	private Game _game;
	private Dictionary<GameState, AdConstraints> _adConstraints = new Dictionary<GameState, AdConstraints>();

	#endregion

	#region Unity callbacks

	private void Start()
	{
		_adsEngine = core.Ads;
		_game = core.ViewModel;

		// States missing from this table never show ads. A limit of 0 means no limit, so (0, 0)
		// allows ads at any size and (0, 700) needs a scaled height of at least 700.
		_adConstraints.Add(GameState.Credits, new AdConstraints(0, 0));
		_adConstraints.Add(GameState.ControlsSelection, new AdConstraints(0, 0));
		_adConstraints.Add(GameState.Settings, new AdConstraints(0, 700));
		_adConstraints.Add(GameState.News, new AdConstraints(0, 0));
		_adConstraints.Add(GameState.Help, new AdConstraints(0, 0));
		_adConstraints.Add(GameState.SongSourceSelection, new AdConstraints(0, 0));
		_adConstraints.Add(GameState.EmbeddedSongSelection, new AdConstraints(0, 0));
		_adConstraints.Add(GameState.GameCenter, new AdConstraints(0, 0));
		_adConstraints.Add(GameState.DifficultySelection, new AdConstraints(0, 0));
		_adConstraints.Add(GameState.ShipSelection, new AdConstraints(0, 700));
		_adConstraints.Add(GameState.Win, new AdConstraints(0, 0));
		_adConstraints.Add(GameState.Lose, new AdConstraints(0, 0));
		_adConstraints.Add(GameState.Pause, new AdConstraints(0, 0));
		_adConstraints.Add(GameState.TrackGeneration, new AdConstraints(0, 0));
	}

	#endregion

	#region Class functionality

	private bool IsAdsVisible(int width, int height)
	{
		if(_adConstraints == null || !_adConstraints.ContainsKey(_game.GameState)) {
			return false;
		}

		return _adConstraints[_game.GameState].IsSatisfied(width, height);
	}

	private void Update()
	{
		var scale = scaleAdjustProvider == null ? 1f : scaleAdjustProvider.ScaleAdjust;

		// Example: a 1280 by 640 screen with ScaleAdjust 1.2 becomes 1536 by 768, which meets a
		// 700 height limit.
		var w = (int)(Screen.width * scale); 
		var h = (int)(Screen.height * scale);

		var visible = IsAdsVisible(w, h);
	
		if(_adsEngine != null) {
			_adsEngine.Visible = visible ;
		}		

		_game.AdsVisible = visible;
	}

	#endregion
	
	#region Additional inner classes	
	private class AdConstraints
	{
		private int _minWidth;
		private int _minHeight;

		public AdConstraints(int minWidth, int minHeight)
		{
			_minWidth = minWidth;
			_minHeight = minHeight;
		}

		/// <summary>
		/// Width and height are checked separately, and a limit of 0 or less skips that axis.
		/// </summary>
		public virtual bool IsSatisfied(int width, int height)
		{
			if(_minWidth > 0 && width < _minWidth) {
				return false;
			}
			
			if(_minHeight > 0 && height < _minHeight) {
				return false;
			}
			
			return true;
		}
	}
	#endregion
}
