// Stand-in for the game's global state: game and focus state, the GUI crosshair layer and the player's HUD settings.
using System.Runtime.CompilerServices;

public enum eGameStateName
{
    Lobby,
    StopElevatorRide,
    InLevel,
}

public enum eFocusState
{
    FPS,
    FPS_Walk,
    FPS_ADS,
    PlayerOffline,
}

public enum eCM_MenuPage
{
    CM_LOADOUTPAGE,
}

public enum Crosshair
{
    OFF,
    CIRCLE,
    CROSS,
}

public static class GameStateManager
{
    public static eGameStateName CurrentStateName { get; set; }
}

public class FocusStateManager
{
    public static FocusStateManager Current { get; set; }

    public static eFocusState CurrentState { get; set; }

    public static eCM_MenuPage CurrentMenuPage { get; private set; }

    public eFocusState m_previousToggleState = eFocusState.FPS_Walk;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void EnterMenu(eCM_MenuPage page, bool instant)
    {
        if (CurrentState != eFocusState.PlayerOffline && Current != null)
        {
            Current.m_previousToggleState = CurrentState;
        }
        CurrentMenuPage = page;
        CurrentState = eFocusState.PlayerOffline;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ExitMenu()
    {
        CurrentState = Current != null ? Current.m_previousToggleState : eFocusState.FPS_Walk;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ToggleMenu()
    {
        if (CurrentState == eFocusState.PlayerOffline)
        {
            ExitMenu();
        }
        else
        {
            EnterMenu(CurrentMenuPage, false);
        }
    }
}

public class CrosshairGuiLayer
{
    private float alpha;

    public Crosshair m_currentCrosshair;

    // Shown when a crosshair other than OFF is up at an alpha above zero.
    public bool IsShowing => m_currentCrosshair != Crosshair.OFF && alpha > 0f;

    public void ShowCrosshair(Crosshair crosshair)
    {
        m_currentCrosshair = crosshair;
    }

    public float GetCrosshairAlpha() => alpha;

    public void SetCrosshairAlpha(float value)
    {
        alpha = value;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AfterCameraUpdate()
    {
        if (m_currentCrosshair == Crosshair.OFF)
        {
            alpha = 0f;
        }
    }
}

public class GuiManager
{
    public static GuiManager Current { get; set; }

    public static CrosshairGuiLayer CrosshairLayer { get; set; }
}

public static class CellSettingsApply
{
    // The player's crosshair opacity setting, 0 to 1.
    public static float CrosshairOpacity { get; set; } = 1f;

    public static float ApplyHUDCrosshairOpacity(float alpha) => alpha * CrosshairOpacity;
}
