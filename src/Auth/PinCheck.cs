namespace RemoteDesktop.Core.Auth;

/// <summary>
/// With no pin, a null key still yields NoPin, not Missing.
/// </summary>
public enum PinCheck
{
    NoPin,              // pin yok
    Match,              // eşleşti
    Changed,            // değişti
    Missing,            // pin var, ama sunulan anahtar yok
    StoreUnavailable    // the pin store is unreadable; NOT a Changed
}
