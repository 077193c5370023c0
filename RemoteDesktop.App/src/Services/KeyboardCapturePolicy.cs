/*
 * Pure boolean rules for keyboard routing: keys are captured only when capture is wanted and
 * neither chat focus nor an open popup claims them.
 */
namespace RemoteDesktop.App.Services;

public static class KeyboardCapturePolicy
{
    public static bool ShouldCapture(bool wantCapture, bool chatFocused, bool popupOpen)
        => wantCapture && !chatFocused && !popupOpen;

    public static bool LocalUiOwnsKeyboard(bool chatFocused, bool popupOpen) => chatFocused || popupOpen;

    public static bool EscapeClosesPopup(bool popupOpen, bool isEscape) => popupOpen && isEscape;
}
