/// <summary>
/// Names the two UI surfaces: the in-game HUD and the escape menu.
/// </summary>
public enum UiSurface { Hud, EscapeMenu }
