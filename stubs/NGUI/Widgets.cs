// Stands in for the NGUI widget library: the widget, label, panel, root, font, anchor, viewport and drag components the scripts use.
using UnityEngine;

// A drawable element; its colour carries its alpha.
public class UIWidget : MonoBehaviour
{
    public Color color = Color.white;

    public float alpha
    {
        get { return color.a; }
        set { color.a = value; }
    }
}

public class UILabel : UIWidget
{
    public string text = string.Empty;
}

public class UIPanel : MonoBehaviour
{
}

// The top of a UI tree. ScaleAdjust is the number of UI units per screen pixel: 1 when automatic (pixel-perfect),
// otherwise the manual height spread over the screen height.
public class UIRoot : MonoBehaviour
{
    public bool automatic = true;
    public int manualHeight = 720;

    public float ScaleAdjust
    {
        get { return automatic || Screen.height <= 0 ? 1f : (float)manualHeight / Screen.height; }
    }
}

public class UIFont : MonoBehaviour
{
}

public class UIAnchor : MonoBehaviour
{
}

// A camera viewport spanned by two corner objects.
public class UIViewport : MonoBehaviour
{
    public Transform topLeft;
    public Transform bottomRight;
}

public class UIDraggableCamera : MonoBehaviour
{
    public Vector2 currentMomentum;
}

public class UIDragObject : MonoBehaviour
{
}

public class SpringPosition : MonoBehaviour
{
}
