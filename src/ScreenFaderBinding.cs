/*
 * A boolean binding on a screen's root: when the bound flag turns true the screen's widgets fade in
 * over `time` seconds, when false they fade out. Each widget keeps its own alpha as its full value.
 * OnFadeFinish(visible) is raised at the end of each fade; Visible is what the last one left.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ScreenFaderBinding : NguiBooleanBinding
{
    public float time = 0.3f;

    private readonly Dictionary<UIWidget, float> _alphas = new Dictionary<UIWidget, float>();
    private float _level;
    private bool _target;
    private bool _fading;

    public event Action<bool> OnFadeFinish;

    public bool Visible { get; private set; }

    public override void Start()
    {
        ApplyLevel();
        base.Start();
    }

    protected override void ApplyNewValue(bool newValue)
    {
        _target = newValue;
        _fading = true;
    }

    private void Update()
    {
        if (!_fading)
        {
            // Widgets made while the screen is hidden are kept hidden too.
            if (_level < 1f)
                ApplyLevel();
            return;
        }
        float target = _target ? 1f : 0f;
        _level = time > 0 ? Mathf.MoveTowards(_level, target, Time.deltaTime / time) : target;
        ApplyLevel();
        if (_level == target)
        {
            _fading = false;
            Visible = _target;
            if (OnFadeFinish != null)
                OnFadeFinish(Visible);
        }
    }

    private void ApplyLevel()
    {
        foreach (var widget in GetComponentsInChildren<UIWidget>(true))
        {
            float alpha;
            if (!_alphas.TryGetValue(widget, out alpha))
                _alphas[widget] = alpha = widget.alpha;
            widget.alpha = alpha * _level;
        }
    }
}
